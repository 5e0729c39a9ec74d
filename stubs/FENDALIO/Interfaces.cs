// Stands in for FENDALIO.Interfaces, the outside interfaces library: what the add-in asks of the
// host program's state.
namespace FENDALIO.Interfaces
{
    public interface IExcelInfo
    {
        bool isExcelEditMode();
    }
}
