namespace LanbeLio.OfficeFormula.UI.Windows.Forms
{
    /// <summary>
    /// How a list of values is laid out on the sheet.
    /// </summary>
    public enum ArrayLayout
    {
        Down = 0,
        Across = 1
    }
}
