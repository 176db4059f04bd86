/*
 * Lists the products chosen in the wizard and runs their setup or uninstall commands one at a
 * time, restyling each row as it goes. InitComponent first adds one row per selected product,
 * grouped as install, upgrade and remove. It then starts a background thread that walks the same
 * lists in the same order. The worker touches the UI only through Invoke-based helpers that
 * restyle a row by its position. A one-second timer on the UI thread cycles the progress bar,
 * blinks the stop button and enables Finish once the thread ends. The stop request, error flag and
 * section count are fields shared by both threads.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.CompilerServices;

namespace Talrelor.DeploymentManager
{
	/// <summary>
	/// Wizard page that both shows and runs the chosen deployment; it is driven through
	/// InitComponent and reports back through WizardControllerRef.
	/// </summary>
	public class SummaryPanel : DesignablePanel
	{
		private ArrayList installableList;
		private ArrayList removableList;
		private ArrayList upgradableList;
		/// <summary>
		/// Exit code of the last process the worker started; 0 and 3010 are treated as success.
		/// </summary>
		private int errorCode = -1;
		/// <summary>
		/// Size of the whole product list for the section the worker is in, unselected products
		/// included. The timer reads it to decide whether a failure should hide the progress bar
		/// and stop button.
		/// </summary>
		private int count = 0;
		/// <summary>
		/// Background thread running ExecuteCommandProc; the timer polls IsAlive to learn when the
		/// run is over.
		/// </summary>
		private System.Threading.Thread worker = null;
		/// <summary>
		/// These three delegates are created once in InitializeComponent(bool) and passed to
		/// Control.Invoke so the worker thread can run the matching Proc method on the UI thread.
		/// </summary>
		private UpdateProgressBarDelegate updateProgressBarDelegate = null;
		private ShowProcessingListDelegate showProcessingListDelegate = null;
		private DisableStopButtonDelegate disableStopButtonDelegate = null;

		private string description;
		private System.Windows.Forms.Timer clock;
		/// <summary>
		/// Scratch reference reused for each row while the list is built; it holds nothing once
		/// building ends.
		/// </summary>
		private ListViewItem listViewItemInstallers = null;
		private ImageList imageList;
		private ListViewGroup listViewGroupInstall;
		private ListViewGroup listViewGroupUpgrade;
		private ListViewGroup listViewGroupRemove;
		/// <summary>
		/// Set by the UI thread when Stop is clicked. The worker only reads it after a product's
		/// process has finished, so the running setup is never interrupted.
		/// </summary>
		private bool stopButtonPressed = false;
		/// <summary>
		/// Enabled state the timer flips each tick after Stop is pressed, which makes the button
		/// blink.
		/// </summary>
		private bool stopOnOff = false;
		/// <summary>
		/// Set by the worker when a product fails and cleared again after that product's row is
		/// drawn. While it is set, ShowProcessingListProc shows the failed icon.
		/// </summary>
		private bool error = false;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Panel panelBody;
		private System.Windows.Forms.Panel panelRight;
		private System.Windows.Forms.Panel panelLeft;
		private System.Windows.Forms.ProgressBar progressBarStatus;
		private System.Windows.Forms.Label labelAction;
		private System.Windows.Forms.ListView listViewProducts;
		private System.Windows.Forms.ColumnHeader columnHeaderProduct;
		private PanelEx panelExTrans;
		private Button buttonStop;

		#region Constructor, Destructor
		/// <summary>
		/// Flags are stored before the designer code runs. The designer InitializeComponent must
		/// run before InitializeComponent(true), which uses panelExTrans and buttonStop and would
		/// meet null controls otherwise.
		/// </summary>
		public SummaryPanel(string description, bool prev, bool next, bool finish, bool cancel)
		{
			this.prev = prev;
			this.next = next;
			this.finish = finish;
			this.cancel = cancel;
			this.description = description;

			InitializeComponent();

			InitializeComponent(true);
		}
		#endregion

		#region Initialization
		/// <summary>
		/// Runtime setup that follows the designer code. The timer is created stopped with a 1000
		/// ms interval and is only started by ExecuteSelection, so ticks begin after the worker
		/// exists.
		/// </summary>
		private void InitializeComponent(bool init)
		{
			showProcessingListDelegate = new ShowProcessingListDelegate(ShowProcessingListProc);
			updateProgressBarDelegate = new UpdateProgressBarDelegate(UpdateProgressBarProc);
			disableStopButtonDelegate = new DisableStopButtonDelegate(DisableStopButtonProc);

			imageList = new System.Windows.Forms.ImageList();
			this.Name = description;

			panelExTrans.BackColor = Color.Transparent;
			panelExTrans.BringToFront();

			buttonStop.Image = Talrelor.DeploymentManager.Properties.Resources.Stop.ToBitmap();

			clock = new System.Windows.Forms.Timer();
			clock.Interval = 1000;
			clock.Stop();
			clock.Tick += new EventHandler(Timer_Tick);

			this.Invalidated += new InvalidateEventHandler(SummaryPanel_Invalidated);
			this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
		}

		/// <summary>
		/// Only raises flags; the worker sees the request once its current product is done.
		/// </summary>
		private void buttonStop_Click(object sender, System.EventArgs e)
		{
			stopButtonPressed = true;
			stopOnOff = true;
		}


		private void SummaryPanel_Invalidated(object sender, System.Windows.Forms.InvalidateEventArgs e)
		{

		}
		/// <summary>
		/// Rows must exist before the worker starts, because the worker addresses them by index.
		/// </summary>
		public override void InitComponent()
		{
			InitializeSelectionList();
			ExecuteSelection();
		}

		/// <summary>
		/// Builds one row per selected product, in the order the worker will later process them.
		/// Any exception ends list building with the rows added so far.
		/// </summary>
		private void InitializeSelectionList()
		{
			try
			{

				// For an install action, both the install and the upgrade groups are added, even
				// when one of them ends up empty.
				if (WizardControllerRef.IsInstallAction())
				{
					installableList = WizardControllerRef.GetSelectedInstallableProductList();

					listViewGroupInstall = new System.Windows.Forms.ListViewGroup("Install", System.Windows.Forms.HorizontalAlignment.Left);
					// The header text is a format string filled with the number of selected
					// installable products.
					listViewGroupInstall.Header = String.Format(Talrelor.DeploymentManager.Properties.Resources.GroupInstallHeader, WizardControllerRef.GetNumberOfSelectedInstallableProducts());
					listViewGroupInstall.Name = "InstallGroup";

					listViewGroupUpgrade = new System.Windows.Forms.ListViewGroup("Upgrade", System.Windows.Forms.HorizontalAlignment.Left);
					listViewGroupUpgrade.Header = String.Format(Talrelor.DeploymentManager.Properties.Resources.GroupUpgradeHeader, WizardControllerRef.GetNumberOfSelectedUpgradableProducts());
					listViewGroupUpgrade.Name = "UpgradeGroup";

					
					listViewProducts.Groups.AddRange(new System.Windows.Forms.ListViewGroup[] {listViewGroupInstall,listViewGroupUpgrade });

					if (installableList != null)
					{
						Bitmap tinyBullet = Talrelor.DeploymentManager.Properties.Resources.tiny_bullet;
						// The bitmaps are appended in a fixed order, and rows pick their icon by
						// casting a ProcessingType value to an image index. Changing this order
						// changes which icon each state shows.
						imageList.Images.Add(tinyBullet);
						Bitmap arrow = Talrelor.DeploymentManager.Properties.Resources.rt_arrow;
						imageList.Images.Add(arrow);
						Bitmap checkmark = Talrelor.DeploymentManager.Properties.Resources.checkmark_2;
						imageList.Images.Add(checkmark);
						Bitmap failicon = Talrelor.DeploymentManager.Properties.Resources.xmark;
						imageList.Images.Add(failicon);

						listViewProducts.SmallImageList = imageList;
						listViewProducts.GridLines = true;

						foreach (Product product in installableList)
						{
							if (product.Selected)
							{
								// A new row starts with the PENDING image; its text is the display
								// name with a leading space.
								listViewItemInstallers = new ListViewItem(" " + product.ProductDisplayName, (int)ProcessingType.PENDING);
								// defaut item color. Set forecolor to SystemColors.ActiveBorder so that item will be darker than usual when it's in processing
								listViewItemInstallers.ForeColor = SystemColors.ActiveBorder;
								listViewItemInstallers.BackColor = Color.Snow;
								listViewItemInstallers.Group = listViewGroupInstall;
								listViewProducts.Items.Add(listViewItemInstallers);
							}

						}

					}

					// The upgrade bitmaps are appended after any added above, so the image list
					// grows by four for each non-null list.
					upgradableList = WizardControllerRef.GetSelectedUpgradableProductList();
					if (upgradableList != null)
					{
						Bitmap tinyBullet = Talrelor.DeploymentManager.Properties.Resources.tiny_bullet;
						imageList.Images.Add(tinyBullet);
						Bitmap arrow = Talrelor.DeploymentManager.Properties.Resources.rt_arrow;
						imageList.Images.Add(arrow);
						Bitmap checkmark = Talrelor.DeploymentManager.Properties.Resources.checkmark_2;
						imageList.Images.Add(checkmark);
						Bitmap failicon = Talrelor.DeploymentManager.Properties.Resources.xmark;
						imageList.Images.Add(failicon);

						listViewProducts.SmallImageList = imageList;
						listViewProducts.GridLines = true;

						foreach (Product product in upgradableList)
						{
							if (product.Selected)
							{
								// Upgrade rows set no colours of their own here.
								listViewItemInstallers = new ListViewItem(" " + product.ProductDisplayName, (int)ProcessingType.PENDING);
								listViewItemInstallers.Group = listViewGroupUpgrade;
								listViewProducts.Items.Add(listViewItemInstallers);
							}

						}

					}
				}

				if (WizardControllerRef.IsRemoveAction())
				{

					// The remove group and its rows are created only when the controller returns a
					// list.
					removableList = WizardControllerRef.GetSelectedRemovableProductList();

					if (removableList != null)
					{

						listViewGroupRemove = new System.Windows.Forms.ListViewGroup("Remove", System.Windows.Forms.HorizontalAlignment.Left);
						// Unlike the install and upgrade headers, this header has no product
						// count.
						listViewGroupRemove.Header = Talrelor.DeploymentManager.Properties.Resources.GroupRemoveHeader;
						listViewGroupRemove.Name = "RemoveGroup";

						listViewProducts.Groups.Add(listViewGroupRemove);

						Bitmap tinyBullet = Talrelor.DeploymentManager.Properties.Resources.tiny_bullet;
						imageList.Images.Add(tinyBullet);
						Bitmap arrow = Talrelor.DeploymentManager.Properties.Resources.rt_arrow;
						imageList.Images.Add(arrow);
						Bitmap checkmark = Talrelor.DeploymentManager.Properties.Resources.checkmark_2;
						imageList.Images.Add(checkmark);
						Bitmap failicon = Talrelor.DeploymentManager.Properties.Resources.xmark;
						imageList.Images.Add(failicon);

						listViewProducts.SmallImageList = imageList;
						listViewProducts.GridLines = true;

						foreach (Product product in removableList)
						{
							if (product.Selected)
							{
								listViewItemInstallers = new ListViewItem(" " + product.ProductDisplayName, (int)ProcessingType.PENDING);
								// defaut item color. Set forecolor to SystemColors.ActiveBorder so that item will be darker than usual when it's in processing
								listViewItemInstallers.ForeColor = SystemColors.ActiveBorder;
								listViewItemInstallers.BackColor = Color.Snow;
								listViewItemInstallers.Group = listViewGroupRemove;
								listViewProducts.Items.Add(listViewItemInstallers);
							}

						}

					}
				}

			}
			catch (System.Exception ex)
			{
			}
		}

		private void ExecuteSelection()
		{
			try
			{
				// A background thread does not keep the process alive on exit.
				worker = new Thread(new ThreadStart(ExecuteCommandProc));
				worker.IsBackground = true; // mark it as an backgrouund thread
				worker.Start();

				// The clock starts after the worker, so Timer_Tick always finds worker set.
				clock.Start();
			} 
			catch (System.Exception ex)
			{

			}
		}

		/// <summary>
		/// Synchronized locks on this instance for the whole run, so a second call waits until the
		/// first has returned.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		private void ExecuteCommandProc()
		{
			String logDateFormat = "yyyy/MM/dd hh:mm:ss tt";
			System.DateTime startDate = System.DateTime.Now;

			String logMessage = String.Format(Talrelor.DeploymentManager.Properties.Resources.LogAppStarted, Talrelor.DeploymentManager.Properties.Resources.AppName, startDate.ToString(logDateFormat));

			FileUtil.WriteToLog(logMessage);
			string messageOnError;
			// Counts rows across the install, upgrade and remove loops, in the order they were added.
			int index = 0;
			// The worker fetches the lists again instead of reusing the ones shown. Row indices
			// line up only if the controller returns the same products, order and Selected flags.
			if(WizardControllerRef.IsInstallAction())
			{
				installableList = WizardControllerRef.GetSelectedInstallableProductList();
				// count is the list's full size, not the number selected. For example, a list of 3
				// products with 1 selected gives count 3, so the stop button stays enabled.
				count = installableList != null ? installableList.Count : 0;
				if (count == 1) 
				{
					// With a single product, Stop could only act after that product had finished,
					// so the button is disabled up front.
					DisableStopButton(false);
				}
				if (installableList != null)
				{
					foreach(Product installer in installableList)
					{
						if(installer.Selected)
						{
							try
							{
								ShowProcessingList(index, false);
								// default: successful installation
								logMessage = "";
								logMessage = String.Format(Talrelor.DeploymentManager.Properties.Resources.LogInstallingProduct, installer.ProductDisplayName, installer.ProductVersion);
								logMessage += Talrelor.DeploymentManager.Properties.Resources.LogOK;
								// Blocks until the setup process returns its exit code.
								errorCode = ProcessUtil.CreateProcess(installer.SetupPath, installer.Args);
								if (errorCode != 0 && errorCode != 3010)
								{
									// Read logs from setup's directory
									Utilities.GetSetupExitCodeAndMessage(installer.ProductName, out messageOnError);
									logMessage = "";
									logMessage = String.Format(Talrelor.DeploymentManager.Properties.Resources.LogInstallingProduct, installer.ProductDisplayName, installer.ProductVersion);
									logMessage = logMessage + Talrelor.DeploymentManager.Properties.Resources.LogFailed + String.Format(Talrelor.DeploymentManager.Properties.Resources.ErrorCode, errorCode);
									error = true;
									MessageBox.Show(logMessage, Talrelor.DeploymentManager.Properties.Resources.TalrelorICS, MessageBoxButtons.OK);

									if (count == 1)
									{
										// With a single product there is nothing left to stop, so
										// a failure enables Finish at once.
										DisableStopButton(true);
									}
								}

								FileUtil.WriteToLog(logMessage);
								// error is still set here on failure, so the row gets the failed
								// icon rather than the checkmark.
								ShowProcessingList(index, true);
								if(stopButtonPressed)
								{
									MessageBox.Show(String.Format(Talrelor.DeploymentManager.Properties.Resources.ActionStopped, Talrelor.DeploymentManager.Properties.Resources.InstallationUpgrade));
									// Returning skips every remaining product in all sections.
									// error is not cleared on this path.
									return;
								}
								error = false;
							}
							catch (System.Exception ex)
							{
							}
							finally
							{
								// Runs even when an exception is swallowed, so the next product
								// still lines up with its row.
								index++;
							}
						}				
					}
				}

				upgradableList = WizardControllerRef.GetSelectedUpgradableProductList();
				count = upgradableList != null ? upgradableList.Count : 0;
				if (count == 1) 
				{
					DisableStopButton(false);
				}
				if(upgradableList != null)
				{
					foreach(Product upgrader in upgradableList)
					{
						if(upgrader.Selected)
						{
							try
							{
								ShowProcessingList(index, false);
								// default: successful 
								logMessage = "";
								logMessage = String.Format(Talrelor.DeploymentManager.Properties.Resources.LogUpgradingProduct, upgrader.ProductDisplayName, upgrader.ProductInstalledVersion, upgrader.ProductVersion);
								logMessage += Talrelor.DeploymentManager.Properties.Resources.LogOK;

								// Reset so that a product with no installed copy goes straight to
								// setup.
								errorCode = 0;
								// The match uses the full removable list, not the selected one, to
								// find the installed copy by ProductCode. If several match, only
								// the last exit code is kept.
								removableList = WizardControllerRef.GetRemovableProductList();
								if (removableList != null)
								{
									foreach (Product remover in removableList)
									{
										if (upgrader.ProductCode == remover.ProductCode)
										{
											errorCode = ProcessUtil.CreateProcess(remover.UninstallCommand, remover.Args);
										}
									}
								}
								// The setup runs when the matching uninstall above succeeded (0, or
								// 3010 for success with a reboot required), or when none matches.
								if (errorCode == 0 || errorCode == 3010)
								{
									errorCode = ProcessUtil.CreateProcess(upgrader.SetupPath, upgrader.Args);
								}
								if (errorCode != 0 && errorCode != 3010)
								{
									logMessage = "";
									logMessage = String.Format(Talrelor.DeploymentManager.Properties.Resources.LogUpgradingProduct, upgrader.ProductDisplayName, upgrader.ProductInstalledVersion, upgrader.ProductVersion);
									logMessage = logMessage + Talrelor.DeploymentManager.Properties.Resources.LogFailed + " " + String.Format(Talrelor.DeploymentManager.Properties.Resources.ErrorCode, errorCode);
									error = true;
									MessageBox.Show(logMessage, Talrelor.DeploymentManager.Properties.Resources.TalrelorICS, MessageBoxButtons.OK);
								}

								FileUtil.WriteToLog(logMessage);
								
								ShowProcessingList(index, true);
								if(stopButtonPressed)
								{
									MessageBox.Show(String.Format(Talrelor.DeploymentManager.Properties.Resources.ActionStopped, Talrelor.DeploymentManager.Properties.Resources.InstallationUpgrade));
									return;
								}
								error = false;
							}
							catch (System.Exception ex)
							{
							}
							finally
							{
								index++;
							}
						}
					}
				}
			}

			if(WizardControllerRef.IsRemoveAction())
			{
				// The remove rows come after all install and upgrade rows, so index continues from
				// where those loops left it.
				removableList = WizardControllerRef.GetSelectedRemovableProductList();
				count = removableList != null ? removableList.Count : 0;
				if (count == 1) 
				{
					DisableStopButton(false);
				}
				if (removableList != null)
				{
					foreach(Product remover in removableList)
					{
						if(remover.Selected)
						{
							try
							{
								ShowProcessingList(index, false);
								// default: successful 
								logMessage = "";
								logMessage = String.Format(Talrelor.DeploymentManager.Properties.Resources.LogRemovingProduct, remover.ProductDisplayName, remover.ProductInstalledVersion);
								logMessage += Talrelor.DeploymentManager.Properties.Resources.LogOK;
								// Runs the product's uninstall command and waits for its exit
								// code.
								errorCode = ProcessUtil.CreateProcess(remover.UninstallCommand, remover.Args);
								if (errorCode != 0 && errorCode != 3010)
								{
									logMessage = "";
									logMessage = String.Format(Talrelor.DeploymentManager.Properties.Resources.LogRemovingProduct, remover.ProductDisplayName, remover.ProductInstalledVersion);
									logMessage = logMessage + Talrelor.DeploymentManager.Properties.Resources.LogFailed + " " + String.Format(Talrelor.DeploymentManager.Properties.Resources.ErrorCode, errorCode);
									error = true;
									MessageBox.Show(logMessage, Talrelor.DeploymentManager.Properties.Resources.TalrelorICS, MessageBoxButtons.OK);
								}

								FileUtil.WriteToLog(logMessage);
								ShowProcessingList(index, true);
								if(stopButtonPressed)
								{
									MessageBox.Show(String.Format(Talrelor.DeploymentManager.Properties.Resources.ActionStopped, Talrelor.DeploymentManager.Properties.Resources.Removal));
									return;
								}
								error = false;
							}
							catch (System.Exception ex)
							{
							}
							finally
							{
								index++;
							}
						}
					}
				}
			}
		}
		
		#endregion



		#region Update progress bar
		/// <summary>
		/// Runs on the UI thread once a second while the clock is running.
		/// </summary>
		private void Timer_Tick(object sender, EventArgs eArgs)
		{
			// Uses the count of the section the worker is currently in, not a total across
			// sections.
			if (error && count == 1)
			{
				progressBarStatus.Visible = false;
				buttonStop.Visible = false;
			}
			UpdateProgressBar();
			if(stopButtonPressed)
			{
				// stopOnOff starts true from the click, so the first tick disables the button and
				// each later tick flips it back.
				stopOnOff = !stopOnOff;
				buttonStop.Enabled = stopOnOff;
			}
			// Once the thread has ended, the page tears down its progress UI and lets the wizard
			// finish.
			if(!worker.IsAlive)
			{
				clock.Stop();
				progressBarStatus.Visible = false;
				buttonStop.Visible = false;
				WizardControllerRef.EnableFinishButton();
				if(WizardControllerRef.IsRemoveAction())
					labelAction.Text = Talrelor.DeploymentManager.Properties.Resources.Removed;
				// Checked after removal, so if both actions are reported, the Installed text is
				// the one left.
				if(WizardControllerRef.IsInstallAction())
					labelAction.Text = Talrelor.DeploymentManager.Properties.Resources.Installed;
			}
		}
		/// <summary>
		/// Normally called from the timer on the UI thread; the Invoke branch covers calls from
		/// other threads.
		/// </summary>
		private void UpdateProgressBar()
		{
			if (progressBarStatus.InvokeRequired) 
			{
				progressBarStatus.Invoke(this.updateProgressBarDelegate, new object[] {});
			} 
			else 
			{
				UpdateProgressBarProc();
			}
		}

		/// <summary>
		/// This shows activity, not real progress. With a Minimum of 0 and a Maximum of 10, the
		/// tenth step reaches 10 and the bar resets to 0.
		/// </summary>
		private void UpdateProgressBarProc()
		{
			try 
			{
				progressBarStatus.Step = 1;
				progressBarStatus.PerformStep(); 
				if(progressBarStatus.Value >= progressBarStatus.Maximum)
					progressBarStatus.Value = progressBarStatus.Minimum;
			}
			catch (System.Exception ex)
			{
			}
		}

		/// <summary>
		/// true enables the wizard's Finish button, and false disables Stop. It is called from the
		/// worker, so Invoke blocks the worker until the UI thread has run it.
		/// </summary>
		private void DisableStopButton(bool finish)
		{
			try
			{
				if (buttonStop.InvokeRequired)
				{
					buttonStop.Invoke(this.disableStopButtonDelegate, new object[] { finish });
				}
				else
				{
					DisableStopButtonProc(finish);
				}
			}
			catch (System.Exception ex)
			{
			}
		}

		private void DisableStopButtonProc(bool finish)
		{
			if (finish)
			{
				WizardControllerRef.EnableFinishButton();
			}
			else
			{
				buttonStop.Enabled = false;
			}
		}
		/// <summary>
		/// Invoke is synchronous, so the worker waits until the row has been restyled before it
		/// starts the product's process.
		/// </summary>
		private void ShowProcessingList(int index, bool completed)
		{
			if (listViewProducts.InvokeRequired) 
			{
				listViewProducts.Invoke(this.showProcessingListDelegate, new object[] { index, completed });
			} 
			else 
			{
				ShowProcessingListProc(index, completed);
			}
		}
		/// <summary>
		/// Marks one list row by its position in the list view. Rows were added in the order the
		/// worker walks the products (install, then upgrade, then remove, selected ones only), so
		/// index must be counted the same way. completed false shows the row as processing (bold,
		/// arrow). completed true shows it as completed (regular, checkmark). A set error flag overrides
		/// either with the failed icon.
		/// </summary>
		private void ShowProcessingListProc(int index, bool completed)
		{
			try 
			{
				// The label is rewritten on every call. Install is checked last, so its text wins
				// when both actions are reported.
				if (WizardControllerRef.IsRemoveAction())
				{
					labelAction.Text = Talrelor.DeploymentManager.Properties.Resources.Removing;
				}

				if(WizardControllerRef.IsInstallAction())
				{
					labelAction.Text = Talrelor.DeploymentManager.Properties.Resources.Installing;
				}

				if (completed) 
				{
					// A new Font is built from the list's family and size, changing only the
					// style.
					listViewProducts.Items[index].ForeColor = SystemColors.InfoText;
					listViewProducts.Items[index].Font = new Font(this.listViewProducts.Font.FontFamily.Name, this.listViewProducts.Font.Size, FontStyle.Regular);
					listViewProducts.Items[index].ImageIndex = (int)ProcessingType.COMPLETED;
				} 
				else 
				{
					listViewProducts.Items[index].ImageIndex = (int)ProcessingType.PROCESSING;
					listViewProducts.Items[index].Font = new Font(this.listViewProducts.Font.FontFamily.Name, this.listViewProducts.Font.Size, FontStyle.Bold);
					listViewProducts.Items[index].ForeColor = SystemColors.InfoText;
				}
				// Checked after both branches so that a failure overrides the processing or
				// completed look.
				if(error)
				{
					listViewProducts.Items[index].ForeColor = SystemColors.InfoText;
					listViewProducts.Items[index].Font = new Font(this.listViewProducts.Font.FontFamily.Name, this.listViewProducts.Font.Size, FontStyle.Regular);
					listViewProducts.Items[index].ImageIndex = (int)ProcessingType.FAILED;
				}

				// Forces an immediate repaint, so the change shows while the worker goes on to the
				// next product.
				listViewProducts.Refresh();
				listViewProducts.Update();
				this.Update();
			}
			catch (System.Exception ex)
			{
			}
		}

		#endregion

		#region Disposal

		/// <summary>
		/// Disposes the designer container when called from Dispose(), then lets the base panel
		/// release its own resources.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Component
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SummaryPanel));
			this.panelBody = new System.Windows.Forms.Panel();
			this.panelRight = new System.Windows.Forms.Panel();
			this.panelLeft = new System.Windows.Forms.Panel();
			this.buttonStop = new System.Windows.Forms.Button();
			this.panelExTrans = new Talrelor.DeploymentManager.PanelEx();
			this.listViewProducts = new System.Windows.Forms.ListView();
			this.columnHeaderProduct = new System.Windows.Forms.ColumnHeader();
			this.progressBarStatus = new System.Windows.Forms.ProgressBar();
			this.labelAction = new System.Windows.Forms.Label();
			this.panelBody.SuspendLayout();
			this.panelLeft.SuspendLayout();
			this.SuspendLayout();
			// 
			// pnlLogo
			// 
			resources.ApplyResources(this.pnlLogo, "pnlLogo");
			// 
			// panelBody
			// 
			resources.ApplyResources(this.panelBody, "panelBody");
			this.panelBody.BackColor = System.Drawing.Color.MidnightBlue;
			this.panelBody.Controls.Add(this.panelRight);
			this.panelBody.Controls.Add(this.panelLeft);
			this.panelBody.Name = "panelBody";
			// 
			// panelRight
			// 
			resources.ApplyResources(this.panelRight, "panelRight");
			this.panelRight.BackColor = System.Drawing.Color.AliceBlue;
			this.panelRight.Name = "panelRight";
			// 
			// panelLeft
			// 
			resources.ApplyResources(this.panelLeft, "panelLeft");
			this.panelLeft.BackColor = System.Drawing.Color.Snow;
			this.panelLeft.Controls.Add(this.buttonStop);
			this.panelLeft.Controls.Add(this.panelExTrans);
			this.panelLeft.Controls.Add(this.listViewProducts);
			this.panelLeft.Controls.Add(this.progressBarStatus);
			this.panelLeft.Controls.Add(this.labelAction);
			this.panelLeft.Name = "panelLeft";
			// 
			// buttonStop
			// 
			resources.ApplyResources(this.buttonStop, "buttonStop");
			this.buttonStop.Name = "buttonStop";
			this.buttonStop.UseVisualStyleBackColor = true;
			// 
			// panelExTrans
			// 
			resources.ApplyResources(this.panelExTrans, "panelExTrans");
			this.panelExTrans.Name = "panelExTrans";
			// 
			// listViewProducts
			// 
			this.listViewProducts.BackColor = System.Drawing.Color.Snow;
			this.listViewProducts.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.listViewProducts.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderProduct});
			this.listViewProducts.ForeColor = System.Drawing.SystemColors.ActiveBorder;
			this.listViewProducts.GridLines = true;
			this.listViewProducts.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			resources.ApplyResources(this.listViewProducts, "listViewProducts");
			this.listViewProducts.MultiSelect = false;
			this.listViewProducts.Name = "listViewProducts";
			this.listViewProducts.UseCompatibleStateImageBehavior = false;
			this.listViewProducts.View = System.Windows.Forms.View.Details;
			// 
			// columnHeaderProduct
			// 
			resources.ApplyResources(this.columnHeaderProduct, "columnHeaderProduct");
			// 
			// progressBarStatus
			// 
			resources.ApplyResources(this.progressBarStatus, "progressBarStatus");
			this.progressBarStatus.Name = "progressBarStatus";
			this.progressBarStatus.Step = 1;
			// 
			// labelAction
			// 
			resources.ApplyResources(this.labelAction, "labelAction");
			this.labelAction.BackColor = System.Drawing.Color.Snow;
			this.labelAction.ForeColor = System.Drawing.SystemColors.InfoText;
			this.labelAction.Name = "labelAction";
			// 
			// $this
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.panelBody);
			this.Name = "SummaryPanel";
			this.Controls.SetChildIndex(this.pnlLogo, 0);
			this.Controls.SetChildIndex(this.panelBody, 0);
			this.panelBody.ResumeLayout(false);
			this.panelLeft.ResumeLayout(false);
			this.panelLeft.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		#region Delegate
		/// <summary>
		/// Its signature matches ShowProcessingListProc, and the arguments are passed as an object
		/// array to Invoke.
		/// </summary>
		private delegate void ShowProcessingListDelegate(int index, bool completed);
		private delegate void UpdateProgressBarDelegate();
		/// <summary>
		/// Carries the same finish flag that DisableStopButtonProc branches on.
		/// </summary>
		private delegate void DisableStopButtonDelegate(bool finish);
		#endregion

	}
}
