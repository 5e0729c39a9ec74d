// Stands in for Excel, the host program: opens an in-memory workbook, starts the add-in with its
// application, runs one add-in job and prints what came back.
using System;
using System.Threading;
using FENDALIO.ExcelWrappers;
using FENDALIO.Settings;
using LanbeLio.Excel.Addin;
using LanbeLio.OfficeFormulas.FormulaBuilder;
using LanbeLio.OfficeFormulas.Screening;

namespace ExcelStandIn
{
    public static class Program
    {
        private const string Usage =
            "usage: ExcelStandIn.exe [--cell ADDRESS=FORMULA]... [--active ADDRESS] [--no-workbook] [--edit-mode] JOB [TEXT]\n" +
            "jobs: start | metric [SEARCH] | country [SEARCH] | countries [SEARCH] | screen CELL";

        [STAThread]
        public static int Main(string[] args)
        {
            Workbook workbook = new Workbook();
            string activeCell = "A1";
            bool editMode = false;
            int i = 0;
            for (; i < args.Length && args[i].StartsWith("--"); i++)
            {
                switch (args[i])
                {
                    case "--cell":
                        string[] cell = args[++i].Split(new[] { '=' }, 2);
                        workbook.SetFormula(cell[0], cell[1]);
                        break;
                    case "--active":
                        activeCell = args[++i];
                        break;
                    case "--no-workbook":
                        workbook = null;
                        break;
                    case "--edit-mode":
                        editMode = true;
                        break;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
            }
            if (i >= args.Length)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            string job = args[i];
            string text = i + 1 < args.Length ? args[i + 1] : null;

            Console.WriteLine("Estimates data vendor before the start: {0}", UserOfficeSettings.Default.EstimatesDataVendorId);
            int freeBefore = FreePoolThreads();
            Startup.Start(new ApplicationWrapper(workbook, activeCell, editMode));
            Console.WriteLine("Add-in initialized: {0}", InitializationManager.Default.Initialized);

            try
            {
                RunJob(job, text, workbook);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Job failed: {0}", ex.Message);
            }

            if (workbook != null)
            {
                Console.WriteLine("Cells (active: {0}):", activeCell);
                foreach (var cell in workbook.Cells)
                {
                    Console.WriteLine("  {0}: {1}", cell.Key, cell.Value);
                }
            }
            WaitForBackgroundWork(freeBefore);
            Console.WriteLine("Estimates data vendor: {0} (kept in {1})", UserOfficeSettings.Default.EstimatesDataVendorId, UserOfficeSettings.FilePath);
            return 0;
        }

        private static void RunJob(string job, string text, Workbook workbook)
        {
            switch (job)
            {
                case "start":
                    break;
                case "metric":
                    Console.WriteLine("Dialog result: {0}", MetricLookupManager.ShowForm(text));
                    break;
                case "country":
                case "countries":
                    using (CountryLookup lookup = new CountryLookup(job == "countries", text))
                    {
                        Console.WriteLine("Dialog result: {0}", lookup.ShowOfficeDialog(0, 0));
                        if (job == "country")
                        {
                            Console.WriteLine("Selected symbol: {0}, template type: {1}", lookup.SelectedSymbol, lookup.SelectedTemplate);
                        }
                        else
                        {
                            Console.WriteLine("Selected symbols: {0}, layout: {1}", string.Join(", ", lookup.SelectedSymbolList), lookup.OutputLayout);
                        }
                    }
                    break;
                case "screen":
                    ScreenFormula screen = new ScreenFormula(workbook.GetFormula(text));
                    Console.WriteLine("Screen id: {0}, layout: {1}, number of results: {2}, full results: {3}",
                        screen.ScreenId, screen.Layout, screen.NumberOfResults, screen.FullResults);
                    Console.WriteLine("Rewritten formula: {0}", screen.WriteFormula());
                    break;
                default:
                    throw new ArgumentException("unknown job '" + job + "'\n" + Usage);
            }
        }

        /// <summary>
        /// Waits, at most five seconds, until as many pool threads are free as were before the
        /// add-in started its work on them. The add-in's tests wait the same way.
        /// </summary>
        public static void WaitForBackgroundWork(int freeBefore)
        {
            int idleChecks = 0;
            for (int waited = 0; idleChecks < 3 && waited < 5000; waited += 50)
            {
                Thread.Sleep(50);
                idleChecks = FreePoolThreads() >= freeBefore ? idleChecks + 1 : 0;
            }
        }

        public static int FreePoolThreads()
        {
            int free, io;
            ThreadPool.GetAvailableThreads(out free, out io);
            return free;
        }
    }
}
