// Stands in for FENDALIO.Settings, the outside user settings store: the estimates data vendor id
// kept in a one-line text file (FilePath), read and written on each access.
using System;
using System.IO;

namespace FENDALIO.Settings
{
    public class UserOfficeSettings
    {
        private static readonly UserOfficeSettings _default = new UserOfficeSettings();

        /// <summary>
        /// The settings file: $FENDALIO_SETTINGS_FILE, else FENDALIO/UserOfficeSettings.txt in the
        /// user's application data folder (~/.config on Linux).
        /// </summary>
        public static string FilePath = Environment.GetEnvironmentVariable("FENDALIO_SETTINGS_FILE")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENDALIO", "UserOfficeSettings.txt");

        public static UserOfficeSettings Default
        {
            get { return _default; }
        }

        public int EstimatesDataVendorId
        {
            get
            {
                return File.Exists(FilePath) ? int.Parse(File.ReadAllText(FilePath).Trim()) : 0;
            }
            set
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
                File.WriteAllText(FilePath, value.ToString());
            }
        }
    }
}
