namespace LanbeLio.Client
{
    /// <summary>
    /// The menu controls whose items come from the menu data.
    /// </summary>
    public enum ControlId
    {
        FormulaCountryOptions,
        FormulaEstimatesDataVendorOptions
    }
}
