/*
 * Stores five metrics in a cache database under the temp folder, then prints the metrics a search
 * text finds, with their hit ratios, and the metrics a pattern query finds, and purges the cache
 * at the end. The search text and the pattern come from the first two arguments and default to
 * "Revenu" and "Net".
 */
using System;
using System.IO;
using System.Linq;
using LanbeLio.OfficeFormulas.ContentCache;

namespace ContentCacheExample
{
    /// <summary>
    /// A metric as a caller of the cache might keep it: searchable by name, the code with more weight.
    /// </summary>
    public class Metric : CacheItemBase
    {
        public string Name { get; set; }

        [CacheField(RelativeWeight = 2.0)]
        public string Code { get; set; }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var search = args.Length > 0 ? args[0] : "Revenu";
            var pattern = args.Length > 1 ? args[1] : "Net";

            // Initialize is called before anything is added or read.
            var cache = new ContentCache(Path.Combine(Path.GetTempPath(), "ContentCacheExample.db"));
            cache.Initialize();
            cache.AddMany(new CacheItemBase[]
            {
                new Metric { Name = "Total Revenue", Code = "TOTAL_REVENUE" },
                new Metric { Name = "Revenue Growth", Code = "REVENUE_GROWTH" },
                new Metric { Name = "Net Income", Code = "NET_INCOME" },
                new Metric { Name = "Net Debt", Code = "NET_DEBT" },
                new Metric { Name = "Gross Margin", Code = "GROSS_MARGIN" },
            });

            Console.WriteLine("{0} metrics stored. Search \"{1}\":", cache.Count, search);
            // The foreach casts each result to Metric, which holds here because every item added
            // above is a Metric.
            foreach (Metric metric in cache.SearchItems(search))
                Console.WriteLine("  {0:0.000}  {1} ({2})", metric.HitRatio, metric.Name, metric.Code);

            Console.WriteLine("Query \"{0}%\":", pattern);
            // The flags match the printed "{0}%" heading: there is no wildcard before the pattern
            // and one after it.
            foreach (Metric metric in cache.QueryItems(pattern, wildcardPrefix: false, wildcardSuffix: true))
                Console.WriteLine("  {0} ({1})", metric.Name, metric.Code);

            cache.Purge();
        }
    }
}
