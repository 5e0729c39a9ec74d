// Stands in for FENDALIO.ExcelWrappers' worksheet and range wrappers, over the in-memory workbook.
using System;

namespace FENDALIO.ExcelWrappers
{
    public class Worksheet : IDisposable
    {
        private readonly Workbook _workbook;

        public Worksheet(Workbook workbook)
        {
            _workbook = workbook;
        }

        public Range GetRange(string address)
        {
            return new Range(_workbook.GetFormula(address));
        }

        public void Dispose()
        {
        }
    }

    public class Range
    {
        public Range(object formula)
        {
            Formula = formula;
        }

        public object Formula { get; private set; }
    }
}
