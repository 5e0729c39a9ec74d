/*
 * Fills the cache with the MobyDick book, two more books and a person, then reads through Reopen.
 * SearchFields and SearchItems rank results by shared q-grams and report a HitRatio. QueryFields
 * and QueryItems match text patterns, with flags for wildcard prefix and suffix or a strict match.
 * Most overloads take a maximum count, where 0 means no cap, and a type filter.
 */
using System.Collections.Generic;
using System.Linq;
using LanbeLio.OfficeFormulas.ContentCache;
using Xunit;

namespace ContentCache.Tests
{
    /// <summary>
    /// Q-gram search and LIKE queries, read through a new ContentCache.
    /// </summary>
    public class SearchQueryTests : CacheTestBase
    {
        public SearchQueryTests()
        {
            Cache.Add(MobyDick());
            Cache.AddMany(new List<CacheItemBase>
            {
                new Book { Title = "Moby", Pages = 10 },
                new Book { Title = "Loomings", Pages = 20 },
                new Person { Name = "Charles Dickens" },
            });
        }

        [Fact]
        public void SearchFieldsRanksTheCloserTextFirst()
        {
            var results = Reopen().SearchFields("Mobi Dik").ToList();

            // "Mobi Dik" shares more grams with "Moby Dick" than with "Moby", so it ranks first.
            // An exact query scores 1.0.
            Assert.Equal(new[] { "Moby Dick", "Moby" }, results.Select(r => r.Field.PropertyValueAsString));
            Assert.True(results[0].HitRatio > results[1].HitRatio);
            Assert.Equal(1.0, Reopen().SearchFields("Moby Dick").First().HitRatio, 6);
        }

        [Fact]
        public void SearchNeedsThreeSharedGrams()
        {
            // "mo" shares two grams ("##m", "#mo") with "Moby", "mob" three.
            Assert.Empty(Reopen().SearchFields("mo"));
            // "mob" adds the third gram "mob", which is enough to be found.
            Assert.NotEmpty(Reopen().SearchFields("mob"));
        }

        [Fact]
        public void SearchItemsWeighsEachFieldByItsRelativeWeight()
        {
            var items = Reopen().SearchItems("Loomings").ToList();

            // The same text as a book's title (weight 1) and as a chapter's heading (weight 0.5).
            Assert.IsType<Book>(items[0]);
            Assert.IsType<Chapter>(items[1]);
            Assert.Equal(1.0, items[0].HitRatio, 6);
            Assert.Equal(0.5, items[1].HitRatio, 6);
        }

        [Fact]
        public void SearchFiltersByTypeAndCapsOnlyAPositiveMax()
        {
            var cache = Reopen();

            // SearchFields filters by type full names given as strings, while SearchItems takes
            // Type objects. A max of 0 returns both "Moby" titles and 1 returns only one.
            Assert.Equal(new[] { "Charles Dickens" }, cache.SearchFields("Dickens", 0, new[] { typeof(Person).FullName }).Select(r => r.Field.PropertyValueAsString));
            Assert.Equal(2, cache.SearchFields("Moby", 0).Count());
            Assert.Single(cache.SearchFields("Moby", 1));

            Assert.Equal(new[] { typeof(Chapter) }, cache.SearchItems("Loomings", 0, new[] { typeof(Chapter) }).Select(i => i.GetType()));
            Assert.Equal(2, cache.SearchItems<Book>("Moby", 0, null, includeBinaryFields: true).Count());
            // The top hit is the exact "Moby". Its Cover is null despite includeBinaryFields,
            // because that book was added without one.
            var top = cache.SearchItems<Book>("Moby", 1, null, includeBinaryFields: true).Single();
            Assert.Equal("Moby", top.Title);
            Assert.Null(top.Cover);
        }

        [Fact]
        public void QueryFieldsMatchesPatternsWithinTypesAndMax()
        {
            var cache = Reopen();

            // With no wildcard prefix, "Moby" matches both titles, in the order they were stored.
            Assert.Equal(new[] { "Moby Dick", "Moby" }, cache.QueryFields("Moby", wildcardPrefix: false).Select(f => f.PropertyValueAsString));
            Assert.Equal(new[] { "Moby Dick" }, cache.QueryFields("Moby", 1).Select(f => f.PropertyValueAsString));
            // "e" matches both people's names. The Person filter leaves out other fields that
            // contain the letter.
            Assert.Equal(new[] { "Herman Melville", "Charles Dickens" }, cache.QueryFields("e", 0, new[] { typeof(Person) }).Select(f => f.PropertyValueAsString));
            // Results follow storage order, not pattern order: the first book's title, its first
            // chapter, the "Moby" book, then the "Loomings" book.
            Assert.Equal(new[] { "Moby Dick", "Loomings", "Moby", "Loomings" }, cache.QueryFields(new[] { "Loom", "Moby" }, 0, null, false, true).Select(f => f.PropertyValueAsString));
            // The results are sorted here because their order is not what is being checked.
            Assert.Equal(new[] { "Charles Dickens", "Loomings" }, cache.QueryFields(new[] { "Loomings", "Charles Dickens" }, 0, new[] { typeof(Chapter), typeof(Person) }, false, false).Select(f => f.PropertyValueAsString).OrderBy(v => v));
        }

        [Fact]
        public void QueryItemsIsStrictOrWildcardAndFiltersPropertyNames()
        {
            var cache = Reopen();

            // A strict query matches only the exact title, so "Moby Dick" drops out.
            Assert.Equal(new[] { "Moby" }, cache.QueryItems<Book>("Moby", strict: true).Select(b => b.Title));
            Assert.Equal(new[] { "Moby Dick", "Moby" }, cache.QueryItems<Book>("Moby", strict: false).Select(b => b.Title));
            // The chapter comes first because it was stored with the first book, ahead of the
            // "Loomings" book.
            Assert.Equal(new[] { typeof(Chapter), typeof(Book) }, cache.QueryItems("Loomings", strict: true).Select(i => i.GetType()));
            // Limiting property names to Title leaves out the chapter, which matched on its
            // Heading.
            Assert.Equal(new[] { typeof(Book) }, cache.QueryItems("Loomings", 0, null, false, true, new[] { "Title" }).Select(i => i.GetType()));
            Assert.Single(cache.QueryItems("Loomings", 1, null, false, true, null));
            // A query of only spaces returns nothing rather than every item.
            Assert.Empty(cache.QueryItems("  ", strict: false));

            var book = cache.QueryItems<Book>("Moby D", 0, new[] { typeof(Book) }, includeBinaryFields: true, strict: false).Single();
            Assert.Equal(new byte[] { 1, 2, 3 }, book.Cover);
        }

        [Fact]
        public void QueryItemsTakesSeveralPatterns()
        {
            var cache = Reopen();

            // With both wildcards off, only exact values match, and the matches can be of
            // different types.
            Assert.Equal(new[] { "Moby", "Charles Dickens" }, cache.QueryItems<CacheItemBase>(new[] { "Moby", "Charles Dickens" }, wildcardPrefix: false, wildcardSuffix: false).Select(Describe));
            Assert.Equal(new[] { "Moby Dick", "Moby", "Loomings" }, cache.QueryItems<Book>(new[] { "Mob", "Loom" }, 0, new[] { typeof(Book) }, true, false, true).Select(Describe));
            Assert.Equal(new[] { "Moby Dick" }, cache.QueryItems<Book>(new[] { "Mob" }, 1, null, true, false, true).Select(Describe));
            Assert.Equal(new byte[] { 1, 2, 3 }, cache.QueryItems<Book>(new[] { "Mob" }, 1, null, true, false, true).Single().Cover);
        }

        /// <summary>
        /// Gives a Book's Title or a Person's Name, and null for any other item.
        /// </summary>
        private static string Describe(CacheItemBase item)
        {
            return (item as Book)?.Title ?? (item as Person)?.Name;
        }
    }
}
