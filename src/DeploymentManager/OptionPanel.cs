/*
 * The constructor copies the button flags into DesignablePanel's fields and adds a checkbox
 * ListView that fills the panel. Each time the page is shown, InitComponent rebuilds the columns,
 * rows and three lists from WizardController according to InstallAction and RemoveAction. The
 * ItemChecked handler writes each tick back to Product.Selected and updates Next. The lists are
 * replaced on every InitComponent, so a reference taken earlier keeps the previous contents.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Talrelor.DeploymentManager.Properties;

namespace Talrelor.DeploymentManager
{
	/// <summary>
	/// OptionPanel: second page of the wizard. For the action chosen on the start page it lists
	/// the products to install and to upgrade, or the products to remove; ticking a row selects
	/// the product.
	/// </summary>
	public class OptionPanel : DesignablePanel
	{
		private string description;
		private ArrayList installableList = new ArrayList();
		private ArrayList upgradableList = new ArrayList();
		private ArrayList removableList = new ArrayList();
		private ListView listViewProducts;

		public OptionPanel(string description, bool prev, bool next, bool finish, bool cancel)
		{
			this.prev = prev;
			this.next = next;
			this.finish = finish;
			this.cancel = cancel;
			this.description = description;

			this.listViewProducts = new ListView();
			this.listViewProducts.Name = "listViewProducts";
			this.listViewProducts.Dock = DockStyle.Fill;
			this.listViewProducts.CheckBoxes = true;
			this.listViewProducts.FullRowSelect = true;
			this.listViewProducts.View = View.Details;
			this.listViewProducts.ItemChecked += new ItemCheckedEventHandler(this.listViewProducts_ItemChecked);
			this.Controls.Add(this.listViewProducts);
			// Docking lays out controls from the back of the z-order, so moving the list to the
			// front lets the top logo strip claim its height first and the list fill what remains.
			this.Controls.SetChildIndex(this.listViewProducts, 0);
			this.Name = description;
		}

		/// <summary>
		/// Lists the start page's products for the chosen action each time the page is shown.
		/// Next stays disabled until a product is ticked.
		/// </summary>
		public override void InitComponent()
		{
			installableList = new ArrayList();
			upgradableList = new ArrayList();
			removableList = new ArrayList();

			listViewProducts.BeginUpdate();
			listViewProducts.Items.Clear();
			listViewProducts.Columns.Clear();
			listViewProducts.Columns.Add(Resources.ColumnHeaderProduct, 250);
			if (InstallAction)
			{
				// Install mode shows product, medium version and installed version; remove mode
				// shows product and the installed version to remove.
				listViewProducts.Columns.Add(Resources.ColumnHeaderVersion, 100);
				listViewProducts.Columns.Add(Resources.ColumnHeaderInstalledVersion, 110);
				AddProducts(WizardControllerRef.GetInstallableProductList(), installableList, true);
				AddProducts(WizardControllerRef.GetUpgradableProductList(), upgradableList, true);
			}
			if (RemoveAction)
			{
				listViewProducts.Columns.Add(Resources.ColumnHeaderVersionToRemove, 110);
				AddProducts(WizardControllerRef.GetRemovableProductList(), removableList, false);
			}
			listViewProducts.EndUpdate();

			WizardControllerRef.EnableNavigateNext(AnySelected());
		}

		private void AddProducts(ArrayList products, ArrayList list, bool install)
		{
			if (products == null)
				return;

			foreach (Product product in products)
			{
				list.Add(product);
				ListViewItem item = new ListViewItem(product.ProductDisplayName);
				if (install)
				{
					// The medium's version comes first only for install rows, matching the extra
					// column they have.
					item.SubItems.Add(product.ProductVersion);
				}
				item.SubItems.Add(product.ProductInstalledVersion);
				item.Tag = product;
				// Ticks follow Product.Selected, so choices survive leaving and returning to the
				// page.
				item.Checked = product.Selected;
				listViewProducts.Items.Add(item);
			}
		}

		private void listViewProducts_ItemChecked(object sender, ItemCheckedEventArgs e)
		{
			((Product)e.Item.Tag).Selected = e.Item.Checked;
			// The controller may not be set yet when a tick event arrives, so Next is updated only
			// once it is.
			if (WizardControllerRef != null)
			{
				WizardControllerRef.EnableNavigateNext(AnySelected());
			}
		}

		private bool AnySelected()
		{
			foreach (ListViewItem item in listViewProducts.Items)
			{
				if (item.Checked)
					return true;
			}
			return false;
		}

		public ArrayList InstallableList
		{
			get { return installableList; }
		}

		public ArrayList UpgradableList
		{
			get { return upgradableList; }
		}

		public ArrayList RemovableList
		{
			get { return removableList; }
		}
	}
}
