using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FENDALIO.ExcelWrappers;
using System.Text.RegularExpressions;
using LanbeLio.Excel.Addin;
using LanbeLio.OfficeFormula.UI.Windows.Forms;

namespace LanbeLio.OfficeFormulas.Screening
{
    public class ScreenFormula
    {
        private ArrayLayout myDirection;
        private NumResultsParameter myNumberOfResults;
        private ScreenIdParameter myScreenId;
        private bool myFullResults;
        private bool myShowPrompts;
        // The cells followed so far, for the id and the count alike, so a chain of references
        // that leads back to a cell already followed ends there.
        private readonly HashSet<string> myFollowedCells = new HashSet<string>();
        // A cell address, with or without $ marks, at the end of the text.
        private const string CellAddressPattern = @"[A-Za-z]\$?[1-9][0-9]*$";

        public ScreenFormula(string inFormula)
            : this(inFormula, true)
        { }

        public ScreenFormula(string inFormula, bool showPrompts)
        {
            myShowPrompts = showPrompts;
            if (CheckFormula(inFormula))
            {
                // Parameters span the first "(" to the first ")", so a parameter that itself
                // contains parentheses is cut short; splitting on every comma means a quoted
                // argument containing a comma also splits. Spaces around a parameter are dropped.
                int startParams = inFormula.IndexOf("(") + 1;
                int endParams = inFormula.IndexOf(")");
                string[] parameters = inFormula.Substring(startParams, endParams - startParams).Split(',').Select(p => p.Trim()).ToArray();

                // Fewer than three parameters leaves every field at its default and shows a
                // warning instead of throwing.
                if (parameters.Length < 3)
                {
                    ShowMsg("This screen formula does not have the correct number of parameters.");
                    return;
                }

                GetScreenId(parameters[0]);
                myDirection = GetLayout(parameters[1]);
                GetNumResults(parameters[2]);

                if (parameters.Length > 3)
                {
                    myFullResults = GetFullResults(parameters[3]);
                }
                else
                {
                    myFullResults = false;
                }
            }
        }
        public ScreenFormula()
        { }

        public string WriteFormula()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("=CIQSCREEN(");
            // A cell reference takes precedence over the numeric id so rewriting keeps the link to
            // the cell.
            if (!string.IsNullOrEmpty(myScreenId.CellReference))
            {
                sb.Append(myScreenId.CellReference);
            }
            else
            {
                sb.Append("\"IQS").Append(myScreenId.Value).Append(@"""");
            }
            if (myDirection == ArrayLayout.Down)
            {
                sb.Append(@",""D""");
            }
            else if (myDirection == ArrayLayout.Across)
            {
                sb.Append(@",""A""");
            }
            // Display gives a cell reference first, then the IQ_ALL_RESULTS token, otherwise the
            // number.
            sb.Append(",").Append(myNumberOfResults.Display);
            if (myFullResults)
            { sb.Append(@",""IQ_IDS_WITH_CRITERIA"""); }
            sb.Append(")");
            return sb.ToString();
        }
        private struct NumResultsParameter
        {
            public int Value;
            public string CellReference;
            public bool AllResults;

            public string Display
            {
                get
                {
                    if (!string.IsNullOrEmpty(CellReference))
                    {
                        return CellReference;
                    }
                    if (AllResults)
                    {
                        return @"""IQ_ALL_RESULTS""";
                    }
                    else
                    {
                        return Value.ToString();
                    }
                }
            }
        }
        private struct ScreenIdParameter
        {
            public int Value;
            public string CellReference;
        }
        public int ScreenId
        {
            get { return myScreenId.Value; }
            set { myScreenId.Value = value; }
        }
        public ArrayLayout Layout
        {
            get { return myDirection; }
            set { myDirection = value; }
        }
        public int NumberOfResults
        {
            get
            {
                // -1 signals "all results" to callers.
                if (myNumberOfResults.AllResults)
                {
                    return -1;
                }
                return myNumberOfResults.Value;
            }
            set
            {
                // Zero or negative switches to all results and leaves the old Value in place; a
                // stored CellReference still wins in Display.
                if (value > 0)
                {
                    myNumberOfResults.Value = value;
                    myNumberOfResults.AllResults = false;
                }
                else
                {
                    myNumberOfResults.AllResults = true;
                }
            }
        }
        public bool FullResults
        {
            get { return myFullResults; }
            set { myFullResults = value; }
        }

        private void GetScreenId(string inScreenId)
        {
            inScreenId = inScreenId.Replace(@"""", "").TrimStart('=');

            // A cell address without the "IQS" prefix is taken as a cell reference; the cell's
            // formula text is parsed again by recursion, up to a cell already followed. The
            // formula's own reference is the one kept for WriteFormula.
            if (!inScreenId.ToLower().StartsWith("iqs") && Regex.IsMatch(inScreenId, CellAddressPattern) && myFollowedCells.Add(inScreenId))
            {
                myScreenId.CellReference = myScreenId.CellReference ?? inScreenId;
                using (Worksheet wks = LanbeLio.Excel.Addin.Default.GlobalApplicationWapper_DoNotDispose.GetActiveWorksheet())
                {
                    GetScreenId(wks.GetRange(inScreenId).Formula.ToString());
                }
            }
            else
            {
                int i;
                // "IQS123456" yields 123456; anything else, a cell already followed included,
                // stores -1 as the id.
                if (inScreenId.ToLower().StartsWith("iqs") && int.TryParse(inScreenId.Substring(3), out i))
                {
                    myScreenId.Value = i;
                }
                else
                {
                    ShowMsg("Please add the correct prefix, \"IQS\", before the Screen ID.  Example: IQS123456");
                    myScreenId.Value = -1;
                }
            }
        }
        private void GetNumResults(string inNumResults)
        {
            inNumResults = inNumResults.TrimStart('=');
            if (!string.IsNullOrEmpty(inNumResults) && inNumResults.ToUpper().Trim(new char[] { '"' }) == "IQ_ALL_RESULTS")
            {
                myNumberOfResults.AllResults = true;
            }
            else if (Regex.IsMatch(inNumResults, CellAddressPattern) && myFollowedCells.Add(inNumResults))
            {
                myNumberOfResults.CellReference = myNumberOfResults.CellReference ?? inNumResults;
                using (Worksheet wks = LanbeLio.Excel.Addin.Default.GlobalApplicationWapper_DoNotDispose.GetActiveWorksheet())
                {
                    // The referenced cell's formula is parsed with the same rules, so a cell
                    // holding IQ_ALL_RESULTS or another reference is followed too; the formula's
                    // own reference is the one kept.
                    GetNumResults(wks.GetRange(inNumResults).Formula.ToString());
                }
            }
            else
            {
                inNumResults = inNumResults.Replace(@"""", "");
                // Text that is neither a number nor matched above, a blank cell's empty formula
                // and a cell already followed are shown as a prompt and leave the count at 0.
                int i;
                if (int.TryParse(inNumResults, out i))
                {
                    myNumberOfResults.Value = i;
                }
                else
                {
                    ShowMsg("Please enter the number of results as a number or \"IQ_ALL_RESULTS\".  Example: 25");
                }
            }
        }
        private ArrayLayout GetLayout(string inLayout)
        {
            inLayout = inLayout.Replace(@"""", "");

            switch (inLayout.ToLower())
            {
                case "d":
                    return ArrayLayout.Down;
                case "a":
                    return ArrayLayout.Across;

                // Any value other than "d" or "a", including an empty one, falls back to Down.
                default:
                    return ArrayLayout.Down;
            }
        }
        private bool CheckFormula(string inFormula)
        {
            // Matching is case-insensitive and accepts the fully qualified function name; the
            // trailing ")" check only tests the final character.
            if (!string.IsNullOrEmpty(inFormula) &&
                (inFormula.ToLower().StartsWith("=ciqscreen(") || inFormula.ToLower().StartsWith("=ciqfunctions.udf.ciqscreen(")) && inFormula.ToLower().EndsWith(")"))
            {
                return true;
            }
            ShowMsg("The cell is either empty or does not contain a CIQSCREEN formula");
            return false;
        }
        private bool GetFullResults(string inFullResults)
        {
            if (!string.IsNullOrEmpty(inFullResults) && inFullResults.ToUpper().Trim(new char[] { '"' }) == "IQ_IDS_WITH_CRITERIA")
            {
                return true;
            }

            return false;
        }
        private void ShowMsg(string msg)
        {
            // Prompts can be suppressed so parsing runs silently, for example during batch
            // processing.
            if (myShowPrompts)
            {
                OfficeMessageBox.Show(msg, "LanbeLio Screens");
            }
        }
    }
}
