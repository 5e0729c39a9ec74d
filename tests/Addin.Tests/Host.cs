using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FENDALIO.ExcelWrappers;
using FENDALIO.Settings;
using LanbeLio.Excel.Addin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Addin.Tests
{
    /// <summary>
    /// Plays the host's part: starts the add-in over an in-memory workbook, with the vendor
    /// setting in a temporary file, and acts on the add-in's dialogs while they are open.
    /// </summary>
    internal static class Host
    {
        static Host()
        {
            UserOfficeSettings.FilePath = Path.Combine(Path.GetTempPath(), "AddinTests-" + Guid.NewGuid().ToString("N") + ".txt");
        }

        public static string SettingsFile
        {
            get { return UserOfficeSettings.FilePath; }
        }

        public static void Start(ApplicationWrapper application)
        {
            int freeBefore = ExcelStandIn.Program.FreePoolThreads();
            Startup.Start(application);
            ExcelStandIn.Program.WaitForBackgroundWork(freeBefore);
        }

        /// <summary>
        /// Runs the action on the first open form of type T, from the dialog's own message loop.
        /// </summary>
        public static void WhenOpen<T>(Action<T> action) where T : Form
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault();
                if (form != null && form.Visible)
                {
                    timer.Dispose();
                    action(form);
                }
            };
            timer.Start();
        }

        public static string CaptureConsole(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return captured.ToString();
        }
    }
}
