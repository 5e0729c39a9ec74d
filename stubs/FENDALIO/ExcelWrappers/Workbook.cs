// Stands in for an Excel workbook behind FENDALIO.ExcelWrappers: one in-memory sheet of cells,
// each holding its formula text by address (A1 style).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace FENDALIO.ExcelWrappers
{
    public class Workbook
    {
        private readonly SortedDictionary<string, string> _cells = new SortedDictionary<string, string>(StringComparer.Ordinal);

        public IEnumerable<KeyValuePair<string, string>> Cells
        {
            get { return _cells; }
        }

        public string GetFormula(string address)
        {
            string formula;
            return _cells.TryGetValue(Normalize(address), out formula) ? formula : string.Empty;
        }

        public void SetFormula(string address, string formula)
        {
            _cells[Normalize(address)] = formula;
        }

        /// <summary>
        /// The address without $ marks, in upper case; as in Excel, what is no cell address is
        /// an error.
        /// </summary>
        private static string Normalize(string address)
        {
            string normalized = address.Replace("$", string.Empty).Trim().ToUpperInvariant();
            if (!Regex.IsMatch(normalized, "^[A-Z]{1,3}[1-9][0-9]*$"))
            {
                throw new ArgumentException("Not a cell address: '" + address + "'");
            }
            return normalized;
        }
    }
}
