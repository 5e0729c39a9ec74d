/*
 * Covers the storage side of ContentCache: schema creation, version upgrade, adding with id
 * assignment, reading back by index, id, type or enumeration, subtree removal, Clear, raw SQL
 * helpers, and the Pause and Resume gate. Writes go through Cache, and most reads go through
 * Reopen so that they come from the database. Tree links, fields, binaries and q-grams are checked
 * directly with SQL against their tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanbeLio.OfficeFormulas.ContentCache;
using Xunit;

namespace ContentCache.Tests
{
    /// <summary>
    /// Create and check, add, read, remove, raw SQL and pause.
    /// </summary>
    public class StoreTests : CacheTestBase
    {
        /// <summary>
        /// Items read back are new objects, so they are compared value by value. Chapters are
        /// compared as Heading joined with Length.
        /// </summary>
        private static void AssertSameBook(Book expected, Book actual)
        {
            Assert.Equal(expected.ItemId, actual.ItemId);
            Assert.Equal(expected.Title, actual.Title);
            Assert.Equal(expected.Pages, actual.Pages);
            Assert.Equal(expected.Cover, actual.Cover);
            Assert.Equal(expected.Author?.Name, actual.Author?.Name);
            Assert.Equal(expected.Chapters.Select(c => c.Heading + c.Length), actual.Chapters.Select(c => c.Heading + c.Length));
        }

        [Fact]
        public void InitializeCreatesEverySchemaTableAndStoresTheVersion()
        {
            Assert.True(Cache.IsInitialized);
            Assert.Equal("2.0", Reopen().SchemaVersionStored);
            // The schema holds seven tables.
            Assert.Equal(7L, Cache.ExecuteScalar("select count(*) from sqlite_master where type = 'table'"));
            Assert.True(Reopen().Verify());

            // After Purge the cache reports not initialized and Verify fails.
            Cache.Purge();
            Assert.False(Cache.IsInitialized);
            Assert.False(Cache.Verify());
        }

        [Fact]
        public void VerifyUpgradesAVersion10File()
        {
            Cache.Add(MobyDick());
            // The queryable column is dropped and the version set to 1.0, so the file looks like
            // an older schema. Verify on a new cache brings it to 2.0 and keeps the data readable.
            Assert.True(Cache.ExecuteNonQuery("alter table ItemField_tbl drop column queryable"));
            Assert.True(Cache.ExecuteNonQuery("update SchemaVersion_tbl set version = '1.0'"));

            var reopened = Reopen();
            Assert.True(reopened.Verify());
            Assert.Equal("2.0", reopened.SchemaVersionStored);
            Assert.Equal("Moby Dick", ((Book)reopened[0]).Title);
        }

        [Fact]
        public void AddAndAddManyGiveEveryItemAndFieldAnId()
        {
            var book = MobyDick();
            Cache.Add(book);
            var more = new List<CacheItemBase> { new Book { Title = "Emma", Pages = 474 }, new Person { Name = "Jane Austen" } };
            Cache.AddMany(more);

            // Ids go on from the first add to the second, children included.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, new[] { book.ItemId, book.Author.ItemId, book.Chapters[0].ItemId, book.Chapters[1].ItemId, more[0].ItemId, more[1].ItemId });
            Assert.Equal(6, Cache.Count);
            Assert.Equal(6L, Cache.ItemCount);
            // Title, Pages; Name; Heading and Length twice; Title, Pages; Name.
            Assert.Equal(10L, Cache.ItemFieldCount);
            Assert.Equal(10L, Cache.ExecuteScalar("select count(distinct itemFieldId) from ItemField_tbl"));
            // The book's three-byte cover is stored once under item 1.
            Assert.Equal(1L, Cache.ExecuteScalar("select count(*) from ItemBinaryField_tbl where itemId = 1 and size = 3"));
            Assert.True(Cache.ItemFieldQGramCount > 0);
        }

        [Fact]
        public void AddManyWaitsForAReadThatHoldsTheLockOverFiveSeconds()
        {
            // The SlowNote setter delay keeps the read busy for six seconds. The 500 ms sleep lets
            // the read start before AddMany, and the read must have finished by the time AddMany
            // returns.
            var note = new SlowNote { Text = "slow" };
            Cache.Add(note);
            SlowNote.SetterDelay = 6000;
            try
            {
                var read = Task.Run(() => Cache.Get(note.ItemId));
                System.Threading.Thread.Sleep(500);
                Cache.AddMany(new List<CacheItemBase> { new Person { Name = "Waiting" } });

                Assert.True(read.IsCompleted);
                Assert.Equal("slow", ((SlowNote)read.Result).Text);
                Assert.Equal(2, Cache.Count);
            }
            finally
            {
                SlowNote.SetterDelay = 0;
            }
        }

        [Fact]
        public void RootsAreLinkedToThemselvesAndChildrenToTheirProperty()
        {
            var book = MobyDick();
            Cache.AddMany(new List<CacheItemBase> { book, new Person { Name = "Jane Austen" } });

            // A root is linked to itself with an empty property name. The roots here are the book
            // (1) and the person, which gets id 5 after the book's own four items.
            Assert.Equal("1,5", Cache.ExecuteScalar("select group_concat(childItemId) from ItemTree_tbl where parentItemId = childItemId and propertyName = '' and isFromCollection = 0"));
            // The book's child rows record the Author property once and Chapters twice, marked as
            // coming from a collection.
            Assert.Equal("Author:0,Chapters:1,Chapters:1", Cache.ExecuteScalar("select group_concat(propertyName || ':' || isFromCollection) from ItemTree_tbl where parentItemId = 1 and childItemId <> 1"));
        }

        [Fact]
        public void ReadsBackEqualItemsFromANewCache()
        {
            var book = MobyDick();
            var emma = new Book { Title = "Emma", Pages = 474 };
            Cache.Add(book);
            Cache.AddMany(new List<CacheItemBase> { emma });
            var cache = Reopen();

            AssertSameBook(book, cache.Get<Book>(book.ItemId));
            AssertSameBook(book, (Book)cache[0]);
            AssertSameBook(emma, Reopen().Last<Book>());
            var byId = cache.GetItemsById<Book>(new[] { book.ItemId, emma.ItemId }).ToList();
            Assert.Equal(2, byId.Count);
            AssertSameBook(book, byId[0]);
            AssertSameBook(emma, byId[1]);
            Assert.Equal(new[] { "Moby Dick", "Emma" }, cache.GetItemsByType<Book>().Select(b => b.Title));
            Assert.Equal(5, cache.GetAll().Count());
            Assert.Equal(2, cache.OfType<Chapter>().Count());
            Assert.True(cache.Contains(book));
            Assert.False(cache.Contains(new Book()));

            // CopyTo at index 3 leaves slots 0 to 2 null and fills 3 to 7 with the five items in
            // id order.
            var array = new CacheItemBase[8];
            cache.CopyTo(array, 3);
            Assert.Null(array[2]);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, array.Skip(3).Select(i => i.ItemId));

            // Without binaries the cover comes back empty rather than null. Without children the
            // author is null and the chapter list is empty.
            var bare = cache.Get<Book>(book.ItemId, includeBinaryFields: false, includeChildren: false);
            Assert.Empty(bare.Cover);
            Assert.Null(bare.Author);
            Assert.Empty(bare.Chapters);
            Assert.Null(cache.Get(99));
        }

        [Fact]
        public void ReadsOverAHundredIdsAtOnce()
        {
            // A lazy sequence, as a caller's Select gives.
            Cache.AddMany(Enumerable.Range(1, 150).Select(n => (CacheItemBase)new Person { Name = "Person " + n }));

            // Reads 150 ids in one call, more than a hundred. The assertion below then checks that
            // no table named IdRequest remains afterwards.
            var people = Reopen().GetItemsById<Person>(Enumerable.Range(1, 150)).ToList();

            Assert.Equal(150, people.Count);
            Assert.Equal("Person 150", people.Single(p => p.ItemId == 150).Name);
            Assert.Equal(0L, Cache.ExecuteScalar("select count(*) from sqlite_master where name like 'IdRequest%'"));
        }

        [Fact]
        public void RemoveTakesTheWholeSubtreeWithIt()
        {
            var book = MobyDick();
            Cache.Add(book);
            Cache.AddMany(new List<CacheItemBase> { new Book { Title = "Emma" }, new Person { Name = "Jane Austen" }, new Person { Name = "Charles Dickens" } });

            // Removing book 1 takes ids 1 to 4, leaving three items. Their fields, binaries, tree
            // rows and q-grams go with them.
            Assert.True(Reopen().Remove(book.ItemId));
            Assert.Equal(3, Cache.Count);
            foreach (var table in new[] { "ItemField_tbl", "ItemBinaryField_tbl" })
                Assert.Equal(0L, Cache.ExecuteScalar("select count(*) from " + table + " where itemId <= 4"));
            Assert.Equal(0L, Cache.ExecuteScalar("select count(*) from ItemTree_tbl where childItemId <= 4"));
            Assert.Equal(0L, Cache.ExecuteScalar("select count(*) from Search_Field_QGram_tbl where itemFieldId not in (select itemFieldId from ItemField_tbl)"));

            var cache = Reopen();
            // Removal also works by item and by sequence. Remove returns false for an id that is
            // not stored, such as 0 or 99.
            Assert.True(cache.Remove(cache.Get(5)));
            cache.RemoveMany(cache.GetItemsById(new[] { 6, 7 }));
            Assert.Equal(0, cache.Count);
            Assert.False(cache.Remove(0));
            Assert.False(cache.Remove(99));
        }

        [Fact]
        public void ClearEmptiesTheCacheAndLeavesItUsable()
        {
            Cache.Add(MobyDick());
            Cache.Clear();

            Assert.Equal(0, Cache.Count);
            Assert.Equal(0L, Cache.ItemFieldQGramCount);
            Assert.Equal(0L, Cache.ExecuteScalar("select count(*) from ItemTree_tbl"));

            Cache.Add(MobyDick());
            // After Clear the next book gets id 1 again, with its author attached.
            Assert.Equal("Herman Melville", Reopen().Get<Book>(1).Author.Name);
        }

        [Fact]
        public void ExecuteReturnsFalseOrNullOnAnSqlError()
        {
            // The SQL helpers report errors as false or null instead of throwing, unlike Modify.
            Assert.True(Cache.ExecuteNonQuery("insert into Type_tbl (TypeId, TypeName) values (9, 'x')"));
            Assert.Equal("x", Cache.ExecuteScalar("select TypeName from Type_tbl where TypeId = 9"));
            Assert.False(Cache.ExecuteNonQuery("delete from NoSuch_tbl"));
            Assert.Null(Cache.ExecuteScalar("select nothing from NoSuch_tbl"));
        }

        [Fact]
        public void PauseHoldsAddsUntilResume()
        {
            Cache.Add(new Person { Name = "First" });
            // Pause and Resume are static, so they act on every ContentCache. The finally block
            // resumes so that a failed assertion does not leave later tests blocked.
            LanbeLio.OfficeFormulas.ContentCache.ContentCache.Pause();
            try
            {
                var add = Task.Run(() => Cache.Add(new Person { Name = "Second" }));
                // While paused, the add does not finish within 300 ms and the count stays at 1.
                Assert.False(add.Wait(300));
                Assert.Equal(1, Cache.Count);

                LanbeLio.OfficeFormulas.ContentCache.ContentCache.Resume();
                Assert.True(add.Wait(5000));
                Assert.Equal(2, Cache.Count);
            }
            finally
            {
                LanbeLio.OfficeFormulas.ContentCache.ContentCache.Resume();
            }
        }
    }
}
