using System.Windows.Forms;
using FENDALIO.ExcelWrappers;

namespace LanbeLio.OfficeFormulas.FormulaBuilder
{
    using LanbeLio.Client.Regional;
    using LanbeLio.Excel.Addin;
    using LanbeLio.OfficeFormula.UI.Windows.Forms;
    using LanbeLio.OfficeFormulas.MetricLookup;
    using FENDALIO.Interfaces;
    using FENDALIO.Logging;
    using FENDALIO.Notification.ToastNotification;

    /// <summary>
    /// A static manager class that shows the metric lookup dialog
    /// and writes the selected metric into the active cell.
    /// </summary>
    public static class MetricLookupManager
    {
        #region ShowForm
        public static DialogResult ShowForm()
        {
            return ShowForm(null);
        }

        public static DialogResult ShowForm(string initialSearchText)
        {
            DialogResult dialogResult = DialogResult.None;

            try
            {
                // Does nothing while another add-in form is active, returning None.
                if (!BaseOfficeWinForm.CheckActiveForm())
                {
                    // Don't allow anytime lookup when we are in excel's edit mode. Attempting an edit within excel while a 
                    // Lookup is already open means weird timing errors with Excel edit mode.  Also we should never be able
                    // to add a type right in the middle of somebody editing a formula.
                    if (LanbeLio.Excel.Addin.Default.ExcelInfo.isExcelEditMode())
                    {
                        ToastNotificationManager.Instance.Show(LocalString.Get("Excel_ShortcutKeys_EditModeWarning"), ToastNotificationType.Error);
                        return dialogResult;
                    }

                    //Show a warning message if no workbook is open.
                    if (false == LanbeLio.Excel.Addin.Default.GlobalApplicationWapper_DoNotDispose.HasActiveWorkbook())
                    {
                        ToastNotificationManager.Instance.Show(LocalString.Get("Excel_FormulaLookup_NoOpenWorksheet"), ToastNotificationType.Error);
                        return dialogResult;
                    }

                    MetricLookupView metricLookupForm = new MetricLookupView(initialSearchText);
                    // The offsets place the dialog relative to Excel's window.
                    dialogResult = metricLookupForm.ShowOfficeDialog(0, -175);
                    
                    Cell currentCell;

                    //if the user enter a new formula in metric Lookup, get an the current Active Cell each time
                    //Set the selected formula in the Active Cell
                    if (dialogResult == DialogResult.OK)
                    {
                        // The active cell is read only after the dialog closes, because the user
                        // may have moved it while it was open.
                        using (currentCell = LanbeLio.Excel.Addin.Default.GlobalApplicationWapper_DoNotDispose.GetActiveCell())
                        {
                            // Writes the metric as a string-literal formula, so a value "ABC"
                            // becomes ="ABC"; a quote inside the value is not escaped.
                            currentCell.SetFormula("=\"" + metricLookupForm.SelectedResult.Value + "\"", true);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors are logged, not rethrown, so the caller gets the result reached before
                // the failure.
                Logger.Default.Error(ex);
            }

            return dialogResult;
        }
        #endregion
    }
}
