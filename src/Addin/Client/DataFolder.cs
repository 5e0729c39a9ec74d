using System.IO;

namespace LanbeLio.Client
{
    /// <summary>
    /// The folder of the data files shipped with the add-in (Data, beside the add-in's assembly).
    /// </summary>
    internal static class DataFolder
    {
        internal static string Path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(DataFolder).Assembly.Location), "Data");

        internal static string File(string name)
        {
            return System.IO.Path.Combine(Path, name);
        }
    }
}
