// Stands in for FENDALIO.ExcelWrappers' cell wrapper, over the in-memory workbook.
using System;

namespace FENDALIO.ExcelWrappers
{
    public class Cell : IDisposable
    {
        private readonly Workbook _workbook;
        private readonly string _address;

        public Cell(Workbook workbook, string address)
        {
            _workbook = workbook;
            _address = address;
        }

        /// <summary>
        /// Sets the cell's formula; the in-memory workbook computes nothing, so the flag asking
        /// Excel to recalculate changes nothing here.
        /// </summary>
        public void SetFormula(string formula, bool calculate)
        {
            _workbook.SetFormula(_address, formula);
        }

        public void Dispose()
        {
        }
    }
}
