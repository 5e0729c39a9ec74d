using System.Collections.Generic;
using System.IO;

namespace LanbeLio.Client.Regional
{
    /// <summary>
    /// The user's texts by key, read from Data/LocalStrings.txt (one "key=text" a line).
    /// </summary>
    public static class LocalString
    {
        private static Dictionary<string, string> _strings;

        /// <summary>
        /// The text of the key; the key itself when it has none.
        /// </summary>
        public static string Get(string key)
        {
            if (_strings == null)
            {
                Dictionary<string, string> strings = new Dictionary<string, string>();
                foreach (string line in File.ReadAllLines(DataFolder.File("LocalStrings.txt")))
                {
                    int separator = line.IndexOf('=');
                    if (separator > 0)
                    {
                        strings[line.Substring(0, separator)] = line.Substring(separator + 1);
                    }
                }
                _strings = strings;
            }

            string text;
            return _strings.TryGetValue(key, out text) ? text : key;
        }
    }
}
