using System;

namespace LanbeLio.Client
{
    /// <summary>
    /// The folder of the data files shipped with the add-in (Data, beside the add-in's assembly,
    /// where it was loaded from even when a shadow copy runs).
    /// </summary>
    internal static class DataFolder
    {
        internal static string Path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(new Uri(typeof(DataFolder).Assembly.CodeBase).LocalPath), "Data");

        internal static string File(string name)
        {
            return System.IO.Path.Combine(Path, name);
        }
    }
}
