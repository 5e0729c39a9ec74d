/*
 * Drives the add-in through Host.Start, which is given an ApplicationWrapper over an in-memory
 * Workbook and an active cell address, and then checks one job per test. The jobs are start-up
 * (reference data and the estimates vendor setting), the metric lookup writing into the active
 * cell, the country lookup reporting a choice, and a screen formula being read and rewritten.
 * Dialogs are answered by handlers that Host.WhenOpen queues before the call that opens them.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FENDALIO.ExcelWrappers;
using FENDALIO.Settings;
using LanbeLio.Client.RefData;
using LanbeLio.OfficeFormula.UI.Windows.Forms;
using LanbeLio.OfficeFormulas.Builder.Services;
using LanbeLio.OfficeFormulas.FormulaBuilder;
using LanbeLio.OfficeFormulas.MetricLookup;
using LanbeLio.OfficeFormulas.Screening;
using Xunit;

namespace Addin.Tests
{
    /// <summary>
    /// The add-in's four jobs, each started the way the host starts the add-in.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void StartLoadsPeriodsAndCorrectsTheVendorSetting()
        {
            // The stored vendor id is set to 99 before start-up, and the last assertion expects
            // start-up to have replaced it with 5.
            File.WriteAllText(Host.SettingsFile, "99");

            // The third argument is false here; RuleTests passes true for the edit-mode case,
            // where the metric lookup refuses to open.
            Host.Start(new ApplicationWrapper(new Workbook(), "A1", false));

            Assert.True(InitializationManager.Default.Initialized);
            Assert.Contains("LTM", RefDataManager.Default.GetRefData<PeriodConstants>(RefDataType.Periods).Periods);
            Assert.Equal(5, UserOfficeSettings.Default.EstimatesDataVendorId);
        }

        [Fact]
        public void MetricLookupWritesThePickedMetricIntoTheActiveCell()
        {
            Workbook workbook = new Workbook();
            Host.Start(new ApplicationWrapper(workbook, "C3", false));
            // The handler is queued before ShowForm opens the view. It types a search and presses
            // OK as a user would.
            Host.WhenOpen<MetricLookupView>(view =>
            {
                view.searchBox.Text = "income";
                view.OkButton.PerformClick();
            });

            // ShowForm receives "rev", but the handler overwrites the search with "income" and the
            // cell gets NET_INCOME. So the written metric comes from what is picked in the view,
            // not from the argument.
            Assert.Equal(DialogResult.OK, MetricLookupManager.ShowForm("rev"));
            Assert.Equal("=\"NET_INCOME\"", workbook.GetFormula("C3"));
        }

        [Fact]
        public void CountryLookupTellsThePickedCountry()
        {
            Host.Start(new ApplicationWrapper(new Workbook(), "A1", false));
            using (CountryLookup lookup = new CountryLookup(false, "jap"))
            {
                Host.WhenOpen<CountryLookup>(form =>
                {
                    // Single() throws unless the "jap" filter leaves exactly one entry in the
                    // search list. That entry's node is selected so that OK has a country to
                    // accept.
                    form.searchTreeView.SelectedNode = form.searchTreeView.searchList.Single().TreeRef;
                    form.OkButton.PerformClick();
                });

                Assert.Equal(DialogResult.OK, lookup.ShowOfficeDialog(0, 0));
                Assert.Equal("JP", lookup.SelectedSymbol);
                Assert.Equal(1, lookup.SelectedTemplate);
            }
        }

        [Fact]
        public void ScreenFormulaFollowsTheCountCellAndRewritesTheFormula()
        {
            Workbook workbook = new Workbook();
            workbook.SetFormula("A1", "=CIQSCREEN(\"IQS123456\",\"A\",B1)");
            workbook.SetFormula("B1", "25");
            Host.Start(new ApplicationWrapper(workbook, "A1", false));

            // The count argument is the reference B1, so NumberOfResults 25 is read from B1's
            // content. WriteFormula keeps B1 as written rather than putting 25 in its place.
            ScreenFormula screen = new ScreenFormula(workbook.GetFormula("A1"));

            Assert.Equal(123456, screen.ScreenId);
            Assert.Equal(ArrayLayout.Across, screen.Layout);
            Assert.Equal(25, screen.NumberOfResults);
            Assert.Equal("=CIQSCREEN(\"IQS123456\",\"A\",B1)", screen.WriteFormula());
        }
    }
}
