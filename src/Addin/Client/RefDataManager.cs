using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace LanbeLio.Client.RefData
{
    using FENDALIO.Logging;

    public enum RefDataType
    {
        Periods,
        Country,
        Frequency,
        DataItem,
        Contributors,
        Sectors,
        Exchanges
    }

    /// <summary>
    /// Loads and keeps the reference data, one file a type (Data/RefData/&lt;type&gt;.xml).
    /// </summary>
    public class RefDataManager
    {
        public enum DataRefreshMode
        {
            /// <summary>
            /// Reads the whole data again, showing no progress to the user.
            /// </summary>
            Full_NoUI
        }

        private static readonly RefDataManager _default = new RefDataManager();
        private readonly Dictionary<RefDataType, object> _data = new Dictionary<RefDataType, object>();

        public static RefDataManager Default
        {
            get { return _default; }
        }

        /// <summary>
        /// The data of the type, read into T the first time it is asked for.
        /// </summary>
        public T GetRefData<T>(RefDataType type)
        {
            object data;
            lock (_data)
            {
                if (_data.TryGetValue(type, out data) && data is T)
                {
                    return (T)data;
                }
            }

            using (Stream stream = File.OpenRead(FileOf(type)))
            {
                data = new XmlSerializer(typeof(T)).Deserialize(stream);
            }
            lock (_data)
            {
                _data[type] = data;
            }
            return (T)data;
        }

        /// <summary>
        /// Starts reading the data of the type on a pool thread; a failure is logged.
        /// </summary>
        public void AsyncEnsureRefData(RefDataType type, DataRefreshMode mode)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(FileOf(type));
                    lock (_data)
                    {
                        _data[type] = doc;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Default.Error(ex);
                }
            });
        }

        private static string FileOf(RefDataType type)
        {
            return DataFolder.File(Path.Combine("RefData", type + ".xml"));
        }
    }
}
