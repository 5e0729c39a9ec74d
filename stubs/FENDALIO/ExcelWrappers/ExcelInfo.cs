// Stands in for FENDALIO.ExcelWrappers' view of Excel's state, read from the application wrapper.
namespace FENDALIO.ExcelWrappers
{
    using FENDALIO.Interfaces;

    public class ExcelInfo : IExcelInfo
    {
        private readonly ApplicationWrapper _application;

        public ExcelInfo(ApplicationWrapper application)
        {
            _application = application;
        }

        public bool isExcelEditMode()
        {
            return _application.EditMode;
        }
    }
}
