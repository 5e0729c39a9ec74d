/*
 * A modal dialog that lists the metrics matching the search box, runs the search again on every
 * change to its text, and gives the chosen metric through SelectedResult. OK is enabled only while
 * a row is selected. Double-clicking a row or pressing OK closes the dialog with DialogResult.OK,
 * and Cancel closes it with Cancel. The rows come from MetricSearchDataManager.Default, which
 * reads its metric file on first use, so the first search can wait on that read.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LanbeLio.OfficeFormulas.MetricLookup
{
    using LanbeLio.OfficeFormula.UI.Windows.Forms;
    using LanbeLio.OfficeFormulas.Builder.Metrics;

    /// <summary>
    /// The metric lookup dialog: a search box over the matching metrics, OK and Cancel.
    /// </summary>
    public class MetricLookupView : BaseOfficeWinForm
    {
        #region Controls
        protected internal TextBox searchBox = new TextBox();
        protected internal ListBox resultList = new ListBox();
        protected internal Button OkButton = new Button();
        protected internal Button cancelButton = new Button();
        #endregion

        #region Constructors
        public MetricLookupView(string searchText)
        {
            Text = "Metric Lookup";
            ClientSize = new Size(360, 320);
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            resultList.Dock = DockStyle.Fill;
            resultList.IntegralHeight = false;
            // Keeps OK in step with the selection, so the Enter key, through AcceptButton, cannot
            // accept while nothing is chosen.
            resultList.SelectedIndexChanged += (sender, e) => OkButton.Enabled = resultList.SelectedItem != null;
            resultList.DoubleClick += (sender, e) =>
            {
                if (resultList.SelectedItem != null)
                {
                    // Setting DialogResult on a modal form closes it, so a double-click acts like
                    // OK.
                    DialogResult = DialogResult.OK;
                }
            };

            searchBox.Dock = DockStyle.Top;
            // The text is set before the TextChanged handler is attached, so this line starts no
            // search; the explicit DoSearch call at the end does that.
            searchBox.Text = searchText;
            searchBox.TextChanged += (sender, e) => DoSearch();

            OkButton.Text = "OK";
            OkButton.DialogResult = DialogResult.OK;
            cancelButton.Text = "Cancel";
            cancelButton.DialogResult = DialogResult.Cancel;

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.Height = 34;
            buttons.Controls.AddRange(new Control[] { cancelButton, OkButton });

            // The Fill list is added first so that it is docked last, after the top and bottom
            // controls have taken their edges; it then fills the space that is left.
            Controls.AddRange(new Control[] { resultList, searchBox, buttons });
            AcceptButton = OkButton;
            CancelButton = cancelButton;
            // Fills the list before the dialog is shown and selects the first row; an empty search
            // text lists every metric.
            DoSearch();
        }
        #endregion

        public MetricSearchResult SelectedResult
        {
            // Null while no row is selected.
            get { return resultList.SelectedItem as MetricSearchResult; }
        }

        /// <summary>
        /// Lists the metrics that match the search box's text and selects the first.
        /// </summary>
        private void DoSearch()
        {
            // Repainting is suspended while the list is cleared and refilled.
            resultList.BeginUpdate();
            resultList.Items.Clear();
            resultList.Items.AddRange(MetricSearchDataManager.Default.Search(searchBox.Text).ToArray());
            resultList.EndUpdate();
            if (resultList.Items.Count > 0)
            {
                resultList.SelectedIndex = 0;
            }
            // Sets OK for both outcomes, including an empty result, where nothing is selected and
            // OK stays disabled.
            OkButton.Enabled = resultList.SelectedItem != null;
        }
    }
}
