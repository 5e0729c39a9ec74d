/*
 * Adds one book built by MobyDick to the shared Cache, then changes copies read back and checks
 * each result through Reopen, a new ContentCache over the same store. Every assertion therefore
 * sees what was written, not an object still held in memory. Covers changing, clearing and
 * restoring fields, sub-items, binary contents, a write the database refuses, and the indexer
 * setter.
 */
using System.Linq;
using Xunit;

namespace ContentCache.Tests
{
    /// <summary>
    /// Modify and the indexer's setter, each change seen from a new ContentCache.
    /// </summary>
    public class ModifyTests : CacheTestBase
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own book, which the
        /// constructor adds.
        /// </summary>
        private readonly Book _book = MobyDick();

        public ModifyTests()
        {
            Cache.Add(_book);
        }

        /// <summary>
        /// Reads the stored book through a fresh cache on every call.
        /// </summary>
        private Book Stored()
        {
            return Reopen().Get<Book>(_book.ItemId);
        }

        [Fact]
        public void ModifyWritesAChangedFieldAndItsGrams()
        {
            var book = Reopen().Get<Book>(_book.ItemId);
            book.Title = "The Whale";
            book.Pages = 700;
            Reopen().Modify(book);

            Assert.Equal("The Whale", Stored().Title);
            Assert.Equal(700, Stored().Pages);
            // The search data follows the change: "Whale" finds the book, and "Moby" no longer
            // matches any field.
            Assert.Equal(book.ItemId, Reopen().SearchItems("Whale").Single().ItemId);
            Assert.Empty(Reopen().SearchFields("Moby"));
        }

        [Fact]
        public void ModifyRemovesAndAddsAField()
        {
            var book = Stored();
            book.Title = null;
            Cache.Modify(book);
            Assert.Null(Stored().Title);
            // Clearing the title drops the field count from 7 to 6, and setting it again restores
            // 7. The seven are Title, Pages, Name, and Heading and Length for each of the two
            // chapters.
            Assert.Equal(6L, Cache.ItemFieldCount);

            book = Stored();
            book.Title = "Moby-Dick";
            Cache.Modify(book);
            Assert.Equal("Moby-Dick", Stored().Title);
            Assert.Equal(7L, Cache.ItemFieldCount);

            // After Remove, a Modify of the removed book writes nothing back, so both counts stay
            // at 0.
            Cache.Remove(book);
            book.Title = "Gone";
            Cache.Modify(book);
            Assert.Equal(0L, Cache.ItemCount);
            Assert.Equal(0L, Cache.ItemFieldCount);
        }

        [Fact]
        public void ModifyAddsRemovesAndChangesSubItems()
        {
            var book = Stored();
            book.Author = null;
            book.Chapters.RemoveAt(0);
            book.Chapters[0].Heading = "Carpet-Bag";
            book.Chapters.Add(new Chapter { Heading = "Epilogue", Length = 0.5 });
            Cache.Modify(book);

            var stored = Stored();
            Assert.Null(stored.Author);
            Assert.Equal(new[] { "Carpet-Bag", "Epilogue" }, stored.Chapters.Select(c => c.Heading));
            // Three items remain: the book, the second chapter, and the new Epilogue. Ids 2 and 3
            // were the author and the first chapter, and none of their fields are left.
            Assert.Equal(3, Cache.Count);
            Assert.Equal(0L, Cache.ExecuteScalar("select count(*) from ItemField_tbl where itemId in (2, 3)"));

            stored.Author = new Person { Name = "H. Melville" };
            Cache.Modify(stored);
            Assert.Equal("H. Melville", Stored().Author.Name);
        }

        [Fact]
        public void ModifyWritesNewBinaryContentsAndKeepsThemWhenLoadedWithout()
        {
            var book = Stored();
            book.Cover = new byte[] { 7, 8, 9, 10 };
            Cache.Modify(book);
            Assert.Equal(new byte[] { 7, 8, 9, 10 }, Stored().Cover);

            // Loaded without binary contents, the cover is empty and is not written back.
            var bare = Reopen().Get<Book>(_book.ItemId, includeBinaryFields: false);
            bare.Pages = 1;
            // Changing only Pages on the bare copy leaves the stored four-byte cover as it was.
            Cache.Modify(bare);
            Assert.Equal(new byte[] { 7, 8, 9, 10 }, Stored().Cover);
        }

        [Fact]
        public void ModifyThrowsWhenTheDatabaseRefusesTheWrite()
        {
            // The trigger aborts every update on Item_tbl. Modify therefore throws, and the stored
            // title is still the original.
            Assert.True(Cache.ExecuteNonQuery("create trigger NoUpdate before update on Item_tbl begin select raise(abort, 'refused'); end"));
            var book = Stored();
            book.Title = "The Whale";

            Assert.Throws<System.Data.SQLite.SQLiteException>(() => Cache.Modify(book));
            Assert.Equal("Moby Dick", Stored().Title);
        }

        [Fact]
        public void IndexerSetterWritesTheItemBack()
        {
            var cache = Reopen();
            // Index 0 is the book, the only root added in the constructor.
            var book = (Book)cache[0];
            book.Title = "The Whale";
            cache[0] = book;

            Assert.Equal("The Whale", Stored().Title);
        }
    }
}
