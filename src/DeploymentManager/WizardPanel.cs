/*
 * Provides the wizard's start panel, which searches for products in the background and then offers
 * install and remove links. On load, a worker thread builds the installable, installed and
 * upgradable product lists, while a 10 ms UI timer steps a looping progress bar. When the search
 * ends, the worker marshals to the UI thread to show both links, enabling each only if its lists
 * are non-empty. The timer stops itself once the worker is no longer alive. The lists and the
 * auto-loader flag are exposed through properties.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.ServiceProcess;
using System.Management;
using System.Threading;
using System.Windows.Forms;

namespace Talrelor.DeploymentManager
{
    /// <summary>
    /// WizardPanel: start panel of the wizard, offering install and remove links
    /// </summary>
    public class WizardPanel : DesignablePanel
    {
        private string description;
        delegate void SearchCompletedCallbackDelegate();
        private SearchCompletedCallbackDelegate searchCompletedCallbackDelegate;
        /// <summary>
        /// Timer_Tick reads worker.IsAlive on every tick, so the thread must be assigned before the
        /// timer starts, as Wizard_Load does.
        /// </summary>
        private Thread worker = null;
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so its handler can touch controls
        /// directly.
        /// </summary>
        private System.Windows.Forms.Timer clock;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ProgressBar progressBarLoad;
        private System.Windows.Forms.Panel pnlBody;
        private System.Windows.Forms.Panel pnlLeft;
        private System.Windows.Forms.Label lblWelcomeMsg;
        private System.Windows.Forms.Label lblStatusMsg;
        private System.Windows.Forms.Label lblWelcome;
        protected System.Windows.Forms.LinkLabel linkLabelInstall;
        protected System.Windows.Forms.LinkLabel linkLabelRemove;
        private System.Windows.Forms.Panel pnlRight;
        private System.Windows.Forms.Panel pnllImage;
        /// <summary>
        /// The three lists stay null until InitializeInstallerList fills them on the worker thread.
        /// </summary>
        private System.Collections.ArrayList upgradableProductList;
        private System.Collections.ArrayList removableProductList;
        private System.Collections.ArrayList installableProductList;
        private bool launchAutoLoader;

        /// <summary>
        /// Next and Finish are forced off whatever the arguments say, so this panel moves on only
        /// through its links; Previous and Cancel follow the arguments.
        /// </summary>
        public WizardPanel(string description, bool prev, bool next, bool finish, bool cancel)
        {
            this.prev = prev;
            this.next = false;
            this.finish = false;
            this.cancel = cancel;
            this.description = description;

            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            InitializeComponent(true);
        }

        /// <summary>
        /// Both links are hidden until the search ends, and the timer is created stopped; only
        /// Wizard_Load starts it.
        /// </summary>
        private void InitializeComponent(bool init)
        {
            
            this.SuspendLayout();
            this.Name = this.description;
            this.Load += new EventHandler(this.Wizard_Load);
            this.LinkInstall = true;
            this.linkLabelInstall.Visible = false;
            this.linkLabelRemove.Visible = false;

            clock = new System.Windows.Forms.Timer();
            clock.Interval = 10;
            clock.Stop();
            clock.Tick += new System.EventHandler(this.Timer_Tick);
            searchCompletedCallbackDelegate = new SearchCompletedCallbackDelegate(SearchCompletedCallBackProc);
            updateProgressBarDelegate = new UpdateProgressBarDelegate(UpdateProgressBarProc);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Synchronized locks on the panel instance, so overlapping calls on the same panel run one
        /// after another.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void InitializeInstallerList()
        {
            InitializeResources.SetCulture();
            //for getting the Products to install
            InstallerList installerList = new InstallerList();
            // Installable products are searched in the process working directory, so the result
            // depends on where the program was started.
            string path = System.Environment.CurrentDirectory;
            installableProductList = installerList.GetInstallableProducts(path);
            //for getting the Products to remove
            removableProductList = InstallerList.GetInstalledProducts();
            upgradableProductList = installerList.GetUpgradableProductList();
            launchAutoLoader = installerList.LaunchAutoLoader;
            // The callback runs only after all four values are assigned, so the UI never sees a
            // partly filled set.
            SearchCompleteCallBack();
        }

        private void Wizard_Load(object sender, System.EventArgs e)
        {
            try
            {
                // If creating or starting the thread throws, the exception is dropped, the timer
                // never starts and both links stay hidden.
                worker = new Thread(new ThreadStart(this.InitializeInstallerList));
                worker.IsBackground = true;
                worker.Start();
                clock.Start();
            }
            catch (Exception)
            {
            }
        }

        private void ShowOptions()
        {
            this.NavigateNext = false;
        }

        private void SearchCompleteCallBack()
        {
            // Asked of the panel: the hidden links may have no window yet, and then they would be
            // shown from the worker thread.
            if (this.InvokeRequired)
            {
                // The wizard may have been closed during the search; then there is nothing to show.
                try
                {
                    // Invoke blocks the worker until the UI thread has run the callback.
                    this.Invoke(searchCompletedCallbackDelegate);
                }
                catch (InvalidOperationException)
                {
                }
            }
            else
            {
                this.SearchCompletedCallBackProc();
            }
        }

        private void SearchCompletedCallBackProc()
        {
            try
            {
                // Install is enabled when anything can be installed or upgraded; for example, 0
                // installable and 2 upgradable still enables it. Otherwise the link is shown
                // disabled, and only Enabled differs between the branches.
                if ((installableProductList.Count > 0) || (upgradableProductList.Count > 0))
                {
                    linkLabelInstall.Visible = true;
                    linkLabelInstall.Enabled = true;
                }
                else
                {
                    linkLabelInstall.Visible = true;
                    linkLabelInstall.Enabled = false;
                }

                if (removableProductList.Count > 0)
                {
                    linkLabelRemove.Visible = true;
                    linkLabelRemove.Enabled = true;
                }
                else
                {
                    linkLabelRemove.Visible = true;
                    linkLabelRemove.Enabled = false;
                }
                progressBarLoad.Visible = false;
                lblStatusMsg.Text = Talrelor.DeploymentManager.Properties.Resources.LoadingCompleted;

            }
            catch (Exception)
            {
            }
        }

        private void Timer_Tick(object sender, EventArgs eArgs)
        {
            this.UpdateProgressBar();
            // The worker waits inside Invoke until the callback has run, so IsAlive normally turns
            // false only after the links are set; this branch then hides the progress bar and the
            // status label.
            if (!worker.IsAlive)
            {
                clock.Stop();
                progressBarLoad.Visible = false;
                lblStatusMsg.Text = Talrelor.DeploymentManager.Properties.Resources.LoadingCompleted;
                lblStatusMsg.Visible = false;
            }
        }

        delegate void UpdateProgressBarDelegate();
        private UpdateProgressBarDelegate updateProgressBarDelegate;
        private void UpdateProgressBar()
        {
            // The timer calls this on the UI thread, so the direct branch is the usual one.
            if (this.progressBarLoad.InvokeRequired)
                progressBarLoad.Invoke(updateProgressBarDelegate);
            else
            {
                this.UpdateProgressBarProc();
            }
        }

        private void UpdateProgressBarProc()
        {
            try
            {
                lblStatusMsg.Text = Talrelor.DeploymentManager.Properties.Resources.LoadingStatusMessage;
                progressBarLoad.Step = 1;
                progressBarLoad.PerformStep();
            
                // The bar restarts at Minimum instead of stopping; if Minimum is 0 and Maximum is
                // 100, it refills about every 100 ticks.
                if (progressBarLoad.Value >= progressBarLoad.Maximum)
                {
                    progressBarLoad.Value = progressBarLoad.Minimum;
                }
            }
            catch(Exception)
            {
            }
        }

        [Browsable(false)]
        public virtual Control NavigateLinkLabelInstall
        {
            get { return this.linkLabelInstall; }
        }


        [Browsable(false)]
        public virtual Control NavigateLinkLabelRemove
        {
            get { return this.linkLabelRemove; }
        }

        [Browsable(true)]
        [Category("Wizard"), Description("Sets the control where all panels will be displayed")]
        public virtual Control NavigateLinkLabelInstallControl
        {
            get { return this.linkLabelInstall; }
            set
            {
                // The cast throws InvalidCastException when the assigned control is not a
                // LinkLabel.
                this.linkLabelInstall = (LinkLabel)value;
            }
        }

        [Browsable(true)]
        [Category("Wizard"), Description("Sets the control where all panels will be displayed")]
        public virtual Control NavigateLinkLabelRemoveControl
        {
            get { return this.linkLabelRemove; }
            set
            {
                this.linkLabelRemove = (LinkLabel)value;
            }
        }

        public System.Collections.ArrayList UpgradableProductList
        {
            get { return upgradableProductList; }
            set { upgradableProductList = value; }
        }

        public System.Collections.ArrayList RemovableProductList
        {
            get { return removableProductList; }
        }

        public System.Collections.ArrayList InstallableProductList
        {
            get { return installableProductList; }
        }

        public bool LaunchAutoLoader
        {
            get { return launchAutoLoader; }
            set { launchAutoLoader = value; }
        }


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

        #region Component Designer generated code
        /// <summary>
        /// pnlLogo is inherited from the base panel; the two SetChildIndex calls leave pnlBody at
        /// index 0 and pnlLogo at index 1, which fixes their z-order.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WizardPanel));
            this.lblWelcome = new System.Windows.Forms.Label();
            this.pnlBody = new System.Windows.Forms.Panel();
            this.pnlRight = new System.Windows.Forms.Panel();
            this.pnllImage = new System.Windows.Forms.Panel();
            this.pnlLeft = new System.Windows.Forms.Panel();
            this.linkLabelRemove = new System.Windows.Forms.LinkLabel();
            this.linkLabelInstall = new System.Windows.Forms.LinkLabel();
            this.lblStatusMsg = new System.Windows.Forms.Label();
            this.progressBarLoad = new System.Windows.Forms.ProgressBar();
            this.lblWelcomeMsg = new System.Windows.Forms.Label();
            this.pnlBody.SuspendLayout();
            this.pnlRight.SuspendLayout();
            this.pnlLeft.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlLogo
            // 
            resources.ApplyResources(this.pnlLogo, "pnlLogo");
            // 
            // lblWelcome
            // 
            resources.ApplyResources(this.lblWelcome, "lblWelcome");
            this.lblWelcome.Name = "lblWelcome";
            // 
            // pnlBody
            // 
            resources.ApplyResources(this.pnlBody, "pnlBody");
            this.pnlBody.BackColor = System.Drawing.Color.MidnightBlue;
            this.pnlBody.Controls.Add(this.pnlRight);
            this.pnlBody.Controls.Add(this.pnlLeft);
            this.pnlBody.Name = "pnlBody";
            // 
            // pnlRight
            // 
            resources.ApplyResources(this.pnlRight, "pnlRight");
            this.pnlRight.BackColor = System.Drawing.Color.AliceBlue;
            this.pnlRight.Controls.Add(this.pnllImage);
            this.pnlRight.Name = "pnlRight";
            // 
            // pnllImage
            // 
            resources.ApplyResources(this.pnllImage, "pnllImage");
            this.pnllImage.BackgroundImage = global::Talrelor.DeploymentManager.Properties.Resources.uplc;
            this.pnllImage.Name = "pnllImage";
            // 
            // pnlLeft
            // 
            resources.ApplyResources(this.pnlLeft, "pnlLeft");
            this.pnlLeft.BackColor = System.Drawing.Color.Snow;
            this.pnlLeft.Controls.Add(this.linkLabelRemove);
            this.pnlLeft.Controls.Add(this.linkLabelInstall);
            this.pnlLeft.Controls.Add(this.lblStatusMsg);
            this.pnlLeft.Controls.Add(this.progressBarLoad);
            this.pnlLeft.Controls.Add(this.lblWelcomeMsg);
            this.pnlLeft.Controls.Add(this.lblWelcome);
            this.pnlLeft.Name = "pnlLeft";
            // 
            // linkLabelRemove
            // 
            resources.ApplyResources(this.linkLabelRemove, "linkLabelRemove");
            this.linkLabelRemove.Name = "linkLabelRemove";
            this.linkLabelRemove.TabStop = true;
            // 
            // linkLabelInstall
            // 
            resources.ApplyResources(this.linkLabelInstall, "linkLabelInstall");
            this.linkLabelInstall.Name = "linkLabelInstall";
            this.linkLabelInstall.TabStop = true;
            // 
            // lblStatusMsg
            // 
            resources.ApplyResources(this.lblStatusMsg, "lblStatusMsg");
            this.lblStatusMsg.Name = "lblStatusMsg";
            // 
            // progressBarLoad
            // 
            resources.ApplyResources(this.progressBarLoad, "progressBarLoad");
            this.progressBarLoad.Name = "progressBarLoad";
            this.progressBarLoad.Step = 1;
            // 
            // lblWelcomeMsg
            // 
            resources.ApplyResources(this.lblWelcomeMsg, "lblWelcomeMsg");
            this.lblWelcomeMsg.Name = "lblWelcomeMsg";
            // 
            // WizardPanel
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pnlBody);
            this.Name = "WizardPanel";
            this.Controls.SetChildIndex(this.pnlLogo, 0);
            this.Controls.SetChildIndex(this.pnlBody, 0);
            this.pnlBody.ResumeLayout(false);
            this.pnlRight.ResumeLayout(false);
            this.pnlLeft.ResumeLayout(false);
            this.pnlLeft.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
