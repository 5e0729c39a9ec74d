/*
 * Covers the rules the add-in's jobs depend on. These are how the non-public CheckEstimateSettings
 * settles the estimates vendor from a generated menu file, and how country tree items display,
 * match and allow selection. It also covers how the country dialog enables OK and collects symbols
 * in single and multi selection, when the metric lookup declines to open, and how ScreenFormula
 * resolves id, layout and count through cell references. Protected and private members are reached
 * by reflection to act as the host or the mouse would. Shared state that a test swaps, such as
 * DataFolder.Path, is restored in finally.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using FENDALIO.ExcelWrappers;
using FENDALIO.Settings;
using LanbeLio.Client;
using LanbeLio.Client.Menus;
using LanbeLio.Client.Regional;
using LanbeLio.OfficeFormula.UI.Windows.Forms;
using LanbeLio.OfficeFormulas.FormulaBuilder;
using LanbeLio.OfficeFormulas.MetricLookup;
using LanbeLio.OfficeFormulas.Screening;
using Xunit;

namespace Addin.Tests
{
    /// <summary>
    /// The rules the add-in's jobs rest on.
    /// </summary>
    public class RuleTests
    {
        #region Estimates data vendor
        /// <summary>
        /// Each row gives the vendor items for the menu file, the stored vendor, and the vendor
        /// expected afterwards. Row one keeps 2 because 2 is listed. Row two replaces 99 with 6,
        /// the item with DefaultRank 1. Row three, which has no ranks, yields 8, whose SortOrder is
        /// 1. Row four yields -1. The null row writes no vendor control at all and keeps 99.
        /// </summary>
        [Theory]
        [InlineData("<Item Value='2' DefaultRank='0' SortOrder='1' /><Item Value='5' DefaultRank='1' SortOrder='2' />", 2, 2)]
        [InlineData("<Item Value='3' DefaultRank='2' SortOrder='1' /><Item Value='4' DefaultRank='0' SortOrder='0' /><Item Value='6' DefaultRank='1' SortOrder='3' />", 99, 6)]
        [InlineData("<Item Value='3' SortOrder='2' /><Item Value='4' SortOrder='0' /><Item Value='8' SortOrder='1' />", 99, 8)]
        [InlineData("<Item Value='3' />", 99, -1)]
        [InlineData(null, 99, 99)]
        public void CheckEstimateSettingsKeepsTheCurrentVendorOrPicksTheDefaultOne(string items, int current, int expected)
        {
            // A random folder under the temp path keeps the generated Menus.xml apart from the
            // shipped data and from other runs.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // With items null, the RuleSet holds no FormulaEstimatesDataVendorOptions control.
            File.WriteAllText(Path.Combine(folder, "Menus.xml"), "<Menus><RuleSet Id='0'>"
                + (items == null ? "" : "<Control Id='FormulaEstimatesDataVendorOptions'>" + items + "</Control>") + "</RuleSet></Menus>");
            // The shipped folder is remembered before redirecting DataFolder.Path. Rule set 0 is
            // then reloaded so that MenuManager reads the generated file instead of the shipped
            // one.
            string shipped = DataFolder.Path;
            DataFolder.Path = folder;
            MenuManager.Default.SetRuleSet(0, true);
            try
            {
                File.WriteAllText(Host.SettingsFile, current.ToString());

                // CheckEstimateSettings is a non-public instance method, so it is found by
                // reflection and invoked on the shared default manager with a single null
                // argument.
                typeof(InitializationManager).GetMethod("CheckEstimateSettings", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(InitializationManager.Default, new object[] { null });

                Assert.Equal(expected, UserOfficeSettings.Default.EstimatesDataVendorId);
            }
            finally
            {
                // DataFolder.Path is pointed back and rule set 0 reloaded before the folder is
                // deleted, so later tests read the shipped menus.
                DataFolder.Path = shipped;
                MenuManager.Default.SetRuleSet(0, true);
                Directory.Delete(folder, true);
            }
        }
        #endregion

        #region Country lookup
        [Fact]
        public void CountryTreeItemShowsNameAndSymbolMatchesEitherAndOnlyCountriesArePicked()
        {
            XmlDocument doc = new XmlDocument();
            // The Region node has only a Name, while the Country node also carries Symbol and
            // TemplateTypeId, the values the assertions below read.
            doc.LoadXml("<Regions><Region Name='Europe'><Country Name='France' Symbol='FR' TemplateTypeId='4' /></Region></Regions>");
            CountryTreeItem region = new CountryTreeItem { RefData = doc.SelectSingleNode("//Region") };
            CountryTreeItem country = new CountryTreeItem { RefData = doc.SelectSingleNode("//Country") };

            Assert.Equal("Europe", region.DisplayName);
            Assert.Equal("France (FR)", country.DisplayName);
            Assert.Equal(4, country.TemplateTypeId);
            // Both "fra" and "(fr)" match. "(fr)" occurs only in the display name "France (FR)",
            // ignoring case, while "ger" occurs nowhere.
            Assert.True(country.IsMatch("fra"));
            Assert.True(country.IsMatch("(fr)"));
            Assert.False(country.IsMatch("ger"));
            // Only country nodes can be searched and picked; a region cannot.
            Assert.False(region.IsSearchable());
            Assert.True(country.IsSearchable());
        }

        [Fact]
        public void SingleSelectionTakesACountryNotARegionAndADoubleClickAccepts()
        {
            using (CountryLookup lookup = new CountryLookup(false, null))
            {
                // The form is shown and DoEvents pumped so that it loads and fills its tree before
                // Region looks up nodes.
                lookup.Show();
                Application.DoEvents();
                TreeNode europe = Region(lookup, "Europe");

                lookup.searchTreeView.SelectedNode = europe;
                Assert.False(lookup.OkButton.Enabled);
                // Selecting a region leaves OK disabled. Selecting Europe's third child enables it
                // and, in the shipped reference data, gives symbol CH with template 3.
                lookup.searchTreeView.SelectedNode = europe.Nodes[2];
                Assert.True(lookup.OkButton.Enabled);
                Assert.Equal("CH", lookup.SelectedSymbol);
                Assert.Equal(3, lookup.SelectedTemplate);
                // In single selection the layout chooser stays hidden.
                Assert.False(lookup.identifierLayout.Visible);

                // OnMouseDoubleClick is protected on Control, so reflection raises it on the tree
                // as a two-click left mouse event. With a country selected, this sets DialogResult
                // to OK.
                typeof(Control).GetMethod("OnMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(lookup.searchTreeView, new object[] { new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) });
                Assert.Equal(DialogResult.OK, lookup.DialogResult);
            }
        }

        [Fact]
        public void MultiSelectionChecksARegionsCountriesAndTellsSymbolsAndLayout()
        {
            using (CountryLookup lookup = new CountryLookup(true, null))
            {
                lookup.Show();
                Application.DoEvents();
                TreeNode europe = Region(lookup, "Europe");

                // Multi selection offers two layouts in this order, down a column then across a
                // row, and starts on Down.
                Assert.Equal(new object[] { LocalString.Get("Excel_General_ApplyDownColumn"), LocalString.Get("Excel_General_ApplyAcrossRow") },
                    lookup.identifierLayout.Items.Cast<object>());
                Assert.Equal(ArrayLayout.Down, lookup.OutputLayout);
                // Checking a region checks every one of its countries and enables OK. Unchecking
                // the region disables OK again.
                Check(lookup, europe, true);
                Assert.All(europe.Nodes.Cast<TreeNode>(), n => Assert.True(n.Checked));
                Assert.True(lookup.OkButton.Enabled);
                Check(lookup, europe, false);
                Assert.False(lookup.OkButton.Enabled);
                Check(lookup, europe, true);
                // Europe is checked again and then its second country is unchecked, so that
                // country drops out of the symbol list read after Close.
                Check(lookup, europe.Nodes[1], false);
                // Index 1 is the across-row item, so OutputLayout follows it to Across.
                lookup.identifierLayout.SelectedIndex = 1;
                Assert.Equal(ArrayLayout.Across, lookup.OutputLayout);

                lookup.Close();
                // The symbols are read once the dialog is closed, and they come out in tree order
                // without the unchecked country.
                Assert.Equal(new[] { "FR", "CH", "GB" }, lookup.SelectedSymbolList);
            }
        }

        /// <summary>
        /// Finds a top-level region node by its text. Single throws if the name is absent or
        /// appears twice.
        /// </summary>
        private static TreeNode Region(CountryLookup lookup, string name)
        {
            return lookup.searchTreeView.RootNode.Nodes.Cast<TreeNode>().Single(n => n.Text == name);
        }

        /// <summary>
        /// Checks or unchecks the node as a click on its box does.
        /// </summary>
        private static void Check(CountryLookup lookup, TreeNode node, bool check)
        {
            // Setting Checked raises AfterCheck with TreeViewAction.Unknown. Raising OnAfterCheck
            // again with ByMouse gives the lookup's handler the action that a click on the box
            // reports.
            node.Checked = check;
            typeof(TreeView).GetMethod("OnAfterCheck", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(lookup.searchTreeView, new object[] { new TreeViewEventArgs(node, TreeViewAction.ByMouse) });
        }
        #endregion

        #region Metric lookup
        [Fact]
        public void MetricLookupShowsNoDialogInEditModeWithoutWorkbookOrBesideAnotherFormAndCancelWritesNothing()
        {
            // CaptureConsole gathers everything written to the console during the delegate, which
            // is where the warnings asserted below appear.
            string toasts = Host.CaptureConsole(() =>
            {
                // In edit mode (third argument true), ShowForm returns None and the edit-mode
                // warning is written.
                Host.Start(new ApplicationWrapper(new Workbook(), "A1", true));
                Assert.Equal(DialogResult.None, MetricLookupManager.ShowForm("rev"));
                // With no workbook, ShowForm again returns None, this time with the
                // no-open-worksheet warning.
                Host.Start(new ApplicationWrapper(null, "A1", false));
                Assert.Equal(DialogResult.None, MetricLookupManager.ShowForm("rev"));
            });
            Assert.Contains(LocalString.Get("Excel_ShortcutKeys_EditModeWarning"), toasts);
            Assert.Contains(LocalString.Get("Excel_FormulaLookup_NoOpenWorksheet"), toasts);

            Workbook workbook = new Workbook();
            Host.Start(new ApplicationWrapper(workbook, "A1", false));
            // While another form is shown, ShowForm also returns None. No warning is asserted for
            // this case.
            using (CountryLookup other = new CountryLookup(false, null))
            {
                other.Show();
                Assert.Equal(DialogResult.None, MetricLookupManager.ShowForm("rev"));
                other.Close();
            }
            // Cancel returns Cancel, and the workbook's Cells stays empty, so nothing was written
            // to the active cell.
            Host.WhenOpen<MetricLookupView>(view => view.cancelButton.PerformClick());
            Assert.Equal(DialogResult.Cancel, MetricLookupManager.ShowForm("rev"));
            Assert.Empty(workbook.Cells);
        }
        #endregion

        #region Screen formula
        /// <summary>
        /// The columns are formula, id, layout, count, whether results are full, and the rewritten
        /// text. The qualified lower-case name is rewritten as upper-case CIQSCREEN. "IQSX1" gives
        /// id -1 and the unknown layout "X" gives Down. A call missing its count, or a non-screen
        /// formula, yields 0, Down, 0. "IQ_IDS_WITH_CRITERIA" sets full results, and spaces between
        /// arguments are dropped.
        /// </summary>
        [Theory]
        [InlineData("=CIQSCREEN(\"IQS123\",\"D\",10)", 123, ArrayLayout.Down, 10, false, "=CIQSCREEN(\"IQS123\",\"D\",10)")]
        [InlineData("=ciqfunctions.udf.ciqscreen(\"iqs5\",\"a\",\"IQ_ALL_RESULTS\",\"IQ_IDS_WITH_CRITERIA\")", 5, ArrayLayout.Across, -1, true,
            "=CIQSCREEN(\"IQS5\",\"A\",\"IQ_ALL_RESULTS\",\"IQ_IDS_WITH_CRITERIA\")")]
        [InlineData("=CIQSCREEN(A2,\"D\",B2)", 77, ArrayLayout.Down, -1, false, "=CIQSCREEN(A2,\"D\",B2)")]
        [InlineData("=CIQSCREEN(\"IQSX1\",\"X\",3)", -1, ArrayLayout.Down, 3, false, "=CIQSCREEN(\"IQS-1\",\"D\",3)")]
        [InlineData("=CIQSCREEN(\"IQS1\",\"A\")", 0, ArrayLayout.Down, 0, false, "=CIQSCREEN(\"IQS0\",\"D\",0)")]
        [InlineData("=SUM(A1)", 0, ArrayLayout.Down, 0, false, "=CIQSCREEN(\"IQS0\",\"D\",0)")]
        [InlineData("=CIQSCREEN(C2, \"A\", $B$2, \"IQ_IDS_WITH_CRITERIA\")", 77, ArrayLayout.Across, -1, true, "=CIQSCREEN(C2,\"A\",$B$2,\"IQ_IDS_WITH_CRITERIA\")")]
        [InlineData("=CIQSCREEN(D2,\"D\",E2)", -1, ArrayLayout.Down, 0, false, "=CIQSCREEN(D2,\"D\",E2)")]
        [InlineData("=CIQSCREEN(\"IQS1\",\"D\",F2)", 1, ArrayLayout.Down, 0, false, "=CIQSCREEN(\"IQS1\",\"D\",F2)")]
        public void ScreenFormulaReadsIdLayoutAndCountFollowingCellsAndRewritesIt(string formula, int id, ArrayLayout layout, int count, bool full, string rewritten)
        {
            // A2 supplies id 77 and B2 supplies the text that gives count -1. C2 reaches 77
            // through A2, so the id follows a chain of references.
            Workbook workbook = new Workbook();
            workbook.SetFormula("A2", "IQS77");
            workbook.SetFormula("B2", "IQ_ALL_RESULTS");
            // A chain of references, two cycles, and F2 left blank.
            workbook.SetFormula("C2", "=A2");
            // The D2 self-reference makes id -1, the E2 and E3 cycle makes count 0, and the blank
            // F2 also gives count 0. In each case the rewritten formula keeps the reference as
            // written.
            workbook.SetFormula("D2", "=D2");
            workbook.SetFormula("E2", "=E3");
            workbook.SetFormula("E3", "=E2");
            Host.Start(new ApplicationWrapper(workbook, "A1", false));

            // The two-argument constructor is used with false here, unlike the single-argument
            // form in JobTests.
            ScreenFormula screen = new ScreenFormula(formula, false);

            Assert.Equal(id, screen.ScreenId);
            Assert.Equal(layout, screen.Layout);
            Assert.Equal(count, screen.NumberOfResults);
            Assert.Equal(full, screen.FullResults);
            Assert.Equal(rewritten, screen.WriteFormula());
        }
        #endregion
    }
}
