// Stands in for FENDALIO.ExcelWrappers' wrapper of the Excel application: the open workbook (or
// none), its active cell and whether Excel is in edit mode.
namespace FENDALIO.ExcelWrappers
{
    public class ApplicationWrapper
    {
        public ApplicationWrapper(Workbook workbook, string activeCell, bool editMode)
        {
            Workbook = workbook;
            ActiveCell = activeCell;
            EditMode = editMode;
        }

        public Workbook Workbook { get; private set; }

        public string ActiveCell { get; set; }

        public bool EditMode { get; set; }

        public bool HasActiveWorkbook()
        {
            return Workbook != null;
        }

        public Cell GetActiveCell()
        {
            return new Cell(Workbook, ActiveCell);
        }

        public Worksheet GetActiveWorksheet()
        {
            return new Worksheet(Workbook);
        }
    }
}
