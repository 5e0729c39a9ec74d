namespace LanbeLio.OfficeFormulas.ContentCache
{
    /// <summary>
    /// A field found by SearchFields, with its q-gram ratio to the search text.
    /// </summary>
    public class SearchFieldResult
    {
        public Field Field { get; set; }
        public double HitRatio { get; set; }
    }
}
