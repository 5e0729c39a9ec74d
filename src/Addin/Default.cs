namespace LanbeLio.Excel.Addin
{
    using FENDALIO.ExcelWrappers;
    using FENDALIO.Interfaces;

    /// <summary>
    /// What the add-in holds of its host: the application and Excel's state.
    /// </summary>
    public static class Default
    {
        /// <summary>
        /// The host's application, shared by the whole add-in: not to be disposed.
        /// </summary>
        public static ApplicationWrapper GlobalApplicationWapper_DoNotDispose { get; set; }

        public static IExcelInfo ExcelInfo { get; set; }
    }
}
