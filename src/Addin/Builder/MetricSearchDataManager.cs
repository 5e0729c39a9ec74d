using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace LanbeLio.OfficeFormulas.Builder.Metrics
{
    using LanbeLio.Client;
    using FENDALIO.Logging;

    /// <summary>
    /// The metrics that can be looked up, read from Data/Metrics.txt (one "mnemonic, tab, name" a
    /// line).
    /// </summary>
    public class MetricSearchDataManager
    {
        private static readonly MetricSearchDataManager _default = new MetricSearchDataManager();
        private readonly object _sync = new object();
        private List<MetricSearchResult> _metrics;

        public static MetricSearchDataManager Default
        {
            get { return _default; }
        }

        /// <summary>
        /// Starts reading the metrics on a pool thread; a failure is logged.
        /// </summary>
        public void AsyncEnsureMetricSearchData()
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    EnsureMetricSearchData();
                }
                catch (Exception ex)
                {
                    Logger.Default.Error(ex);
                }
            });
        }

        /// <summary>
        /// The metrics whose name or mnemonic holds the text, in any case; all of them for an
        /// empty text.
        /// </summary>
        public List<MetricSearchResult> Search(string text)
        {
            EnsureMetricSearchData();
            return string.IsNullOrEmpty(text) ? new List<MetricSearchResult>(_metrics) : _metrics.FindAll(m =>
                m.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 || m.Value.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private void EnsureMetricSearchData()
        {
            lock (_sync)
            {
                if (_metrics == null)
                {
                    List<MetricSearchResult> metrics = new List<MetricSearchResult>();
                    foreach (string line in File.ReadAllLines(DataFolder.File("Metrics.txt")))
                    {
                        string[] parts = line.Split('\t');
                        if (parts.Length == 2)
                        {
                            metrics.Add(new MetricSearchResult(parts[0], parts[1]));
                        }
                    }
                    _metrics = metrics;
                }
            }
        }
    }

    public class MetricSearchResult
    {
        public MetricSearchResult(string value, string name)
        {
            Value = value;
            Name = name;
        }

        /// <summary>
        /// The metric's mnemonic, as formulas take it.
        /// </summary>
        public string Value { get; private set; }

        public string Name { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} ({1})", Name, Value);
        }
    }
}
