using System;
using System.Collections.Generic;
using System.IO;
using LanbeLio.OfficeFormulas.ContentCache;
using Xunit;

// ContentCache.Pause is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ContentCache.Tests
{
    using Cache = LanbeLio.OfficeFormulas.ContentCache.ContentCache;

    public class Book : CacheItemBase
    {
        public string Title { get; set; }
        public int Pages { get; set; }
        public byte[] Cover { get; set; }
        public Person Author { get; set; }
        public List<Chapter> Chapters { get; set; } = new List<Chapter>();
    }

    public class Person : CacheItemBase
    {
        public string Name { get; set; }
    }

    public class Chapter : CacheItemBase
    {
        [CacheField(RelativeWeight = 0.5)]
        public string Heading { get; set; }
        public double Length { get; set; }
    }

    /// <summary>
    /// A note whose setter waits SetterDelay milliseconds, so a read that fills it holds the
    /// cache's read lock that long.
    /// </summary>
    public class SlowNote : CacheItemBase
    {
        public static int SetterDelay;
        private string _text;
        public string Text { get { return _text; } set { System.Threading.Thread.Sleep(SetterDelay); _text = value; } }
    }

    /// <summary>
    /// Each test gets its own initialized cache file.
    /// </summary>
    public abstract class CacheTestBase : IDisposable
    {
        protected readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        protected readonly Cache Cache;

        protected CacheTestBase()
        {
            Cache = new Cache(Path);
            Cache.Initialize();
        }

        /// <summary>
        /// A new ContentCache over the same file, so reads go to the file and not to this instance.
        /// </summary>
        protected Cache Reopen()
        {
            return new Cache(Path);
        }

        protected static Book MobyDick()
        {
            var book = new Book { Title = "Moby Dick", Pages = 635, Cover = new byte[] { 1, 2, 3 }, Author = new Person { Name = "Herman Melville" } };
            book.Chapters.Add(new Chapter { Heading = "Loomings", Length = 1.5 });
            book.Chapters.Add(new Chapter { Heading = "The Carpet-Bag", Length = 2.25 });
            return book;
        }

        public void Dispose()
        {
            File.Delete(Path);
        }
    }
}
