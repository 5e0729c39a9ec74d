namespace LanbeLio.Excel.Addin
{
    using FENDALIO.ExcelWrappers;
    using LanbeLio.OfficeFormulas.FormulaBuilder;

    /// <summary>
    /// The add-in's start, called by the host with its application.
    /// </summary>
    public static class Startup
    {
        public static void Start(ApplicationWrapper application)
        {
            Default.GlobalApplicationWapper_DoNotDispose = application;
            Default.ExcelInfo = new ExcelInfo(application);
            InitializationManager.Default.EnsureInitialized();
        }
    }
}
