/*
 * A generic base for lookup dialogs that shows a search box over a SearchTreeView of T items and
 * filters the tree again on every change to the text. DoSearch does nothing until the tree's
 * RootNode has been set, and this class never sets RootNode, the tree data or the title. OK starts
 * disabled and the layout combo hidden, and nothing here enables OK or shows the combo. A
 * usage-tracking token, if one is assigned, is disposed when the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using FENDALIO.UsageTracking;

namespace LanbeLio.OfficeFormula.UI.Windows.Forms
{
    /// <summary>
    /// A lookup dialog: a search box over a tree of items, an optional layout list, OK and Cancel.
    /// </summary>
    public class BaseTreeLookupForm<T> : BaseOfficeWinForm where T : ISearchableTreeItem<XmlNode>, new()
    {
        #region Controls
        protected internal TextBox searchBox = new TextBox();
        protected internal SearchTreeView<T> searchTreeView = new SearchTreeView<T>();
        protected internal ComboBox identifierLayout = new ComboBox();
        protected internal Button OkButton = new Button();
        protected internal Button cancelButton = new Button();
        #endregion

        #region Constructors
        public BaseTreeLookupForm(string searchString)
        {
            ClientSize = new Size(360, 440);
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            searchTreeView.Dock = DockStyle.Fill;
            searchTreeView.HideSelection = false;

            searchBox.Dock = DockStyle.Top;
            // The initial text is set before the TextChanged handler is attached, so it does not
            // trigger a search here.
            searchBox.Text = searchString;
            // Each change rebuilds the whole tree through SearchTreeView.Search.
            searchBox.TextChanged += (sender, e) => DoSearch();

            identifierLayout.DropDownStyle = ComboBoxStyle.DropDownList;
            identifierLayout.Width = 150;
            identifierLayout.Visible = false;

            OkButton.Text = "OK";
            OkButton.DialogResult = DialogResult.OK;
            OkButton.Enabled = false;
            cancelButton.Text = "Cancel";
            cancelButton.DialogResult = DialogResult.Cancel;

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.Height = 34;
            // The right-to-left flow puts Cancel at the far right, OK to its left and the layout
            // combo leftmost.
            buttons.Controls.AddRange(new Control[] { cancelButton, OkButton, identifierLayout });

            // The Fill tree is added first so that it is docked last and takes whatever space the
            // top search box and the bottom button panel leave.
            Controls.AddRange(new Control[] { searchTreeView, searchBox, buttons });
            AcceptButton = OkButton;
            // The null-conditional call covers forms that never set a token.
            FormClosed += (sender, e) => UsageTrackingToken?.Dispose();
        }
        #endregion

        #region Properties
        public string FormTitle
        {
            get { return Text; }
            set { Text = value; }
        }

        protected UsageTrackingToken UsageTrackingToken { get; set; }
        #endregion

        /// <summary>
        /// Shows the items that match the search box's text.
        /// </summary>
        protected void DoSearch()
        {
            // SearchTreeView.Search clears and re-adds RootNode, so searching waits until a root
            // has been set.
            if (searchTreeView.RootNode != null)
            {
                searchTreeView.Search(searchBox.Text);
            }
        }
    }
}
