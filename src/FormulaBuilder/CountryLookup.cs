/*
 * A country picker dialog that fills a tree from XML reference data taken from the first item of
 * the menu manager's country options. In single-select mode, picking or double-clicking a Country
 * node records its symbol and template type, and a double-click also closes the dialog with OK. In
 * multi-select mode the tree shows checkboxes: checking a node checks its whole subtree, OK is
 * enabled while any item is checked, and a layout choice is offered. The constructor wires the
 * handlers, Load fills the layout list, and Shown builds the tree and runs any initial search.
 * Every close gathers the checked values into SelectedSymbolList.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml.XPath;
using FENDALIO.UsageTracking;

namespace LanbeLio.OfficeFormulas.FormulaBuilder
{
    using LanbeLio.Client;
    using LanbeLio.Client.Menus;
    using LanbeLio.Client.Regional;
    using LanbeLio.OfficeFormula.UI.Windows.Forms;

    /// <summary>
    /// CountryLookup is the dialog which allows the user to search
    /// for a Country.  
    /// </summary>
    public class CountryLookup : BaseTreeLookupForm<CountryTreeItem>
    {
        #region Members
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Fixed at construction; chooses between the single-select path (AfterSelect and
        /// double-click) and the checkbox path (AfterCheck).
        /// </summary>
        private bool _multiSelectMode;
        /// <summary>
        /// Set only by a successful SetCurrentSelection, so it stays null until a Country node has
        /// been picked.
        /// </summary>
        private string _countrySymbol;
        private int _templateTypeID;
        #endregion

        #region Constructors
        /// <summary>
        /// The search string goes to the base form; if it leaves searchBox non-empty, Shown runs
        /// that search once the tree is populated.
        /// </summary>
        public CountryLookup(bool multiSelectMode, string searchString) : base(searchString)
        {
            UsageTrackingToken = UsageTracking.EnableUsageTracking("CountryIDLookup", "CIQFORMULABUILDER", true);

            FormTitle = LocalString.Get("Excel_CountryLookup_CountryLookup");

            _multiSelectMode = multiSelectMode;
            searchTreeView.CheckBoxes = multiSelectMode;

            this.Load += CountryLookup_Load;
            this.Shown += new EventHandler(CountryLookup_Shown);
            this.FormClosing += new FormClosingEventHandler(CountryLookup_FormClosing);
            // Pressing Escape clicks cancelButton, so the dialog closes the same way as the Cancel
            // button.
            this.CancelButton = this.cancelButton;

            searchTreeView.AfterSelect += new TreeViewEventHandler(searchTreeView_AfterSelect);
            searchTreeView.MouseDoubleClick += new MouseEventHandler(searchTreeView_MouseDoubleClick);
            searchTreeView.AfterCheck += new TreeViewEventHandler(searchTreeView_AfterCheck);
        }
        #endregion

        #region Layout Area
        /// <summary>
        /// OutputLayout casts SelectedIndex to ArrayLayout, so the order of these two items must
        /// follow that enum: index 0 is apply-down-column and index 1 is apply-across-row.
        /// </summary>
        void CountryLookup_Load(object sender, EventArgs e)
        {
            if (_multiSelectMode)
            {
                identifierLayout.Visible = true;
                identifierLayout.Items.Add(LocalString.Get("Excel_General_ApplyDownColumn"));
                identifierLayout.Items.Add(LocalString.Get("Excel_General_ApplyAcrossRow"));
                identifierLayout.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The tree is built on Shown rather than in Load, so the window is already visible while
        /// the reference XML is parsed.
        /// </summary>
        void CountryLookup_Shown(object sender, EventArgs e)
        {
            // Paints the form before the blocking tree population begins.
            this.Update();
            searchTreeView.RootNode = new TreeNode("Region / Country", 0, 0);
            // The search runs only after population, because before that there are no items to
            // match.
            PopulateTree();

            if (!string.IsNullOrEmpty(searchBox.Text))
            {
                DoSearch();
            }
        }

        /// <summary>
        /// If no menu items come back, the tree is left with only its root node.
        /// </summary>
        private void PopulateTree()
        {
            MenuItemCollection lst = MenuManager.Default.GetItemsForControl(ControlId.FormulaCountryOptions);
            if (lst != null)
            {
                string refData = lst[0].Value;
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.LoadXml(refData);

                XPathNavigator nav = doc.CreateNavigator();
                // Starting from the document root, this moves to the first element in document
                // order, which is the document element. Any XML declaration or leading comments
                // are skipped.
                nav.MoveToFollowing(XPathNodeType.Element);

                // A navigator created from an XmlDocument implements IHasXmlNode, so the cast
                // yields the XmlNode the tree is built from.
                searchTreeView.TreeRefData = ((System.Xml.IHasXmlNode)nav).GetNode();
                searchTreeView.RefreshTree();
            }
        }
        #endregion

        #region User Interaction
        /// <summary>
        /// A double-click on a region or other non-Country node fails SetCurrentSelection and
        /// leaves the dialog open.
        /// </summary>
        void searchTreeView_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (!_multiSelectMode && SetCurrentSelection())
            {
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        void searchTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (!_multiSelectMode)
            {
                OkButton.Enabled = false;
                // OK stays disabled unless the newly selected node is a searchable Country.
                OkButton.Enabled = SetCurrentSelection();
            }
        }

        /// <summary>
        /// Returns false in multi-select mode, when no node is selected, when the Tag is not a
        /// CountryTreeItem, or when the item is not a Country element. On false, the previously
        /// stored symbol and template are kept, not cleared.
        /// </summary>
        private bool SetCurrentSelection()
        {
            bool retVal = false;

            if (!_multiSelectMode)
            {
                if (searchTreeView.SelectedNode != null)
                {
                    CountryTreeItem currentCountry = searchTreeView.SelectedNode.Tag as CountryTreeItem;
                    if (currentCountry != null && currentCountry.IsSearchable())
                    {
                        _countrySymbol = currentCountry.Value;
                        _templateTypeID = currentCountry.TemplateTypeId;
                        retVal = true;
                    }
                }
            }

            return retVal;
        }
        #endregion

        #region User Interaction
        void searchTreeView_AfterCheck(object sender, TreeViewEventArgs tveg)
        {
            if (_multiSelectMode)
            {
                // WinForms reports TreeViewAction.Unknown when Checked is set in code, so the
                // assignments in CheckAllChildNodes do not start another cascade; only user clicks
                // do.
                if (tveg.Action != TreeViewAction.Unknown)
                {
                    TreeNode currentTreeNode = tveg.Node;
                    if (currentTreeNode.Nodes.Count > 0)
                    {
                        CheckAllChildNodes(currentTreeNode, currentTreeNode.Checked);
                    }

                    ToggleOkButtonInMultiSelectMode();
                }
            }
        }

        /// <summary>
        /// Recursively checks each child node in treeNode
        /// </summary>
        /// <param name="treeNode"></param>
        private void CheckAllChildNodes(TreeNode treeNode, bool nodeChecked)
        {
            foreach (TreeNode childTreeNode in treeNode.Nodes)
            {
                childTreeNode.Checked = nodeChecked;
                if (childTreeNode.Nodes.Count > 0)
                {
                    CheckAllChildNodes(childTreeNode, nodeChecked);
                }
            }
        }

        /// <summary>
        /// Toggles the enabled property of the ok button based
        /// on whether any countries are checked or not, when the 
        /// Country Lookup is in multi select mode
        /// </summary>
        private void ToggleOkButtonInMultiSelectMode()
        {
            if (_multiSelectMode)
            {
                // Rechecked after every user check change, including the cascade, so unchecking
                // the last checked item disables OK again.
                OkButton.Enabled = searchTreeView.searchList.Any(c => c.TreeRef.Checked);
            }
        }
        #endregion

    #region Miscellaneous
        private void CountryLookup_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Runs on every close, whatever the DialogResult, and overwrites any earlier value.
            SelectedSymbolList = searchTreeView.searchList.FindAll(c => c.TreeRef.Checked).ConvertAll(c => c.Value).ToArray();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Properties
        // expose the template type of the selected Country to the outside world
        public int SelectedTemplate
        {
            get { return _templateTypeID; }
        }

        // expose the symbol of the selected Country to the outside world
        public string SelectedSymbol
        {
            get { return _countrySymbol; }
        }

        public string[] SelectedSymbolList
        {
            get;
            set;
        }

        public ArrayLayout OutputLayout
        {
            // In multi-select mode Load sets index 0, so the default is the apply-down-column
            // layout.
            get { return (ArrayLayout)identifierLayout.SelectedIndex; }
        }
        #endregion
    }
}
