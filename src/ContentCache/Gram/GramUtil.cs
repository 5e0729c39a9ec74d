using System.Collections.Generic;
using System.Linq;

namespace LanbeLio.OfficeFormulas.ContentCache.Gram
{
    /// <summary>
    /// One distinct q-gram of a text and how often it occurs there.
    /// </summary>
    public class QGram
    {
        public string Gram { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Splits a text into q-grams, the same way for the index and for a query. The lower-cased text
    /// is padded with q-1 marks at each end, so a text of length L gives L+q-1 grams.
    /// </summary>
    public class GramUtil
    {
        private const char PadMark = '#';
        private readonly string _text;

        public GramUtil(string text)
        {
            _text = (text ?? string.Empty).ToLowerInvariant();
        }

        public int QLength
        {
            get { return 3; }
        }

        public IEnumerable<QGram> GetGrams()
        {
            var pad = new string(PadMark, QLength - 1);
            var padded = pad + _text + pad;

            return Enumerable.Range(0, padded.Length - QLength + 1)
                .GroupBy(start => padded.Substring(start, QLength))
                .Select(group => new QGram { Gram = group.Key, Count = group.Count() })
                .ToList();
        }
    }
}
