/*
 * Describes the cache database as constants plus attributes: each nested class names one table,
 * its columns, primary key and indexes, and the attributes give each column's SQL type, size and
 * nullability. CreateSchema in ContentCache reflects over these nested classes to build the create
 * table statements. DropIndexesFor and AddIndexesFor read the SchemaIndex attributes by table name
 * around bulk inserts. Every query in ContentCache formats its SQL from the Name and Columns
 * constants, so a change here changes both the created tables and the statements that address
 * them.
 */
using System.Data;

namespace LanbeLio.OfficeFormulas.ContentCache
{
    public partial class ContentCache
    {
        /// <summary>
        /// CreateSchema treats every nested type of this class as a table: it calls GetNestedTypes
        /// and expects a SchemaTable attribute on each. A class added here therefore becomes a
        /// table the next time Initialize runs. Only Initialize creates tables, and it deletes the
        /// file first.
        /// </summary>
        public static class Schema
        {
            #region ItemBinaryField_tbl Schema

            /// <summary>
            /// Holds the binary properties of items, one row per property. itemBinaryFieldId is not
            /// generated by the database: AddManyShallow and ModifyIndividualItem give each new row
            /// the current maximum plus one. Reads that skip binary content select only
            /// itemBinaryFieldId, itemId and propertyName, so contents and size are not read.
            /// </summary>
            [SchemaTable(ItemBinaryField_tbl.Name)]
            [SchemaColumn(ItemBinaryField_tbl.Columns.ItemBinaryFieldId, SqlDbType.Int, AllowNulls = false)]
            [SchemaColumn(ItemBinaryField_tbl.Columns.ItemId, SqlDbType.Int, AllowNulls = false)]
            [SchemaColumn(ItemBinaryField_tbl.Columns.Contents, SqlDbType.Image, AllowNulls = false)]
            [SchemaColumn(ItemBinaryField_tbl.Columns.PropertyName, SqlDbType.NVarChar, Size=255, AllowNulls = false)]
            [SchemaColumn(ItemBinaryField_tbl.Columns.Size, SqlDbType.Int, AllowNulls = false)]
            [SchemaPrimaryKey(ItemBinaryField_tbl.PrimaryKey.PK_ItemBinaryFieldId, ItemBinaryField_tbl.Columns.ItemBinaryFieldId)]
            [SchemaIndex(ItemBinaryField_tbl.Indexes.IX_ItemBinaryFieldId, ItemBinaryField_tbl.Columns.ItemBinaryFieldId)]
            [SchemaIndex(ItemBinaryField_tbl.Indexes.IX_ItemId, ItemBinaryField_tbl.Columns.ItemId)]
            public static class ItemBinaryField_tbl
            {
                /// <summary>
                /// Name is both the attribute argument and the table name formatted into SQL.
                /// Renaming it changes the table CreateSchema makes for a new file, while files
                /// created earlier keep the old name.
                /// </summary>
                public const string Name = "ItemBinaryField_tbl";

                public static class Columns
                {
                    public const string ItemBinaryFieldId = "itemBinaryFieldId";
                    public const string ItemId = "itemId";
                    public const string PropertyName = "propertyName";
                    public const string Size = "size";
                    public const string Contents = "contents";
                }

                public static class ForeignKeys
                {
                    public const string FK_ItemBinaryField_tbl_itemId = "FK_ItemBinaryField_tbl_itemId";
                }

                public static class Indexes
                {
                    /// <summary>
                    /// DropIndexesFor drops these index names and AddIndexesFor recreates them, and
                    /// SQLite requires index names to be unique across the whole database file. The
                    /// first entry indexes the same column as the primary key.
                    /// </summary>
                    public const string IX_ItemBinaryFieldId = "IX_ItemBinary_tbl_ItemBinaryId";
                    public const string IX_ItemId = "IX_ItemBinary_tbl_ItemId";
                }

                public static class PrimaryKey
                {
                    /// <summary>
                    /// CreateSchema writes only PRIMARY KEY (columns), so this constraint name
                    /// never reaches the database; the column list in the SchemaPrimaryKey
                    /// attribute is what takes effect.
                    /// </summary>
                    public const string PK_ItemBinaryFieldId = "PK_ItemBinary_tbl_ItemBinaryId";
                }
            }

            #endregion

            #region ItemField_tbl Schema

            /// <summary>
            /// One row per scalar property of an item. propertyValue holds the value's bytes, and
            /// propertyValueAsString holds the text that LIKE queries match and that grams are
            /// built from for searchable rows. propertyValueLength is part of the search ratio's
            /// denominator, and SearchItems multiplies each ratio by relativeWeight. itemFieldId is
            /// assigned as maximum plus one by the insert code, and Search_Field_QGram_tbl rows
            /// refer to it.
            /// </summary>
            [SchemaTable(ItemField_tbl.Name)]
            [SchemaColumn(ItemField_tbl.Columns.ItemFieldId, SqlDbType.Int, AllowNulls = false)]
            [SchemaColumn(ItemField_tbl.Columns.ItemId, SqlDbType.Int, AllowNulls = false)]
            [SchemaColumn(ItemField_tbl.Columns.PropertyName, SqlDbType.NVarChar, Size = 255, AllowNulls = false)]
            [SchemaColumn(ItemField_tbl.Columns.PropertyTypeId, SqlDbType.SmallInt, AllowNulls = false)]
            [SchemaColumn(ItemField_tbl.Columns.PropertyValue, SqlDbType.VarBinary, Size = ItemField_tbl.Columns.PropertyValueMaxSize + 25, AllowNulls = false)]
            [SchemaColumn(ItemField_tbl.Columns.PropertyValueAsString, SqlDbType.NVarChar, Size = 1024, AllowNulls = true)]
            [SchemaColumn(ItemField_tbl.Columns.PropertyValueLength, SqlDbType.Int, AllowNulls = false)]
            [SchemaColumn(ItemField_tbl.Columns.Searchable, SqlDbType.Bit, AllowNulls = false)]
            [SchemaColumn(ItemField_tbl.Columns.Queryable, SqlDbType.Bit, AllowNulls = false)]
            [SchemaColumn(ItemField_tbl.Columns.RelativeWeight, SqlDbType.Float, AllowNulls = false)]
            [SchemaColumn(ItemField_tbl.Columns.CollectionSpecificName, SqlDbType.NVarChar, Size = 255, AllowNulls = false)]
            [SchemaPrimaryKey(ItemField_tbl.PrimaryKey.PK_ItemFieldId, ItemField_tbl.Columns.ItemFieldId)]
            [SchemaIndex(ItemField_tbl.Indexes.IX_ItemFieldId, ItemField_tbl.Columns.ItemFieldId)]
            [SchemaIndex(ItemField_tbl.Indexes.IX_ItemId_ItemFieldId, ItemField_tbl.Columns.ItemId, ItemField_tbl.Columns.ItemFieldId)]
            [SchemaIndex(ItemField_tbl.Indexes.IX_PropertyValueAsString, ItemField_tbl.Columns.PropertyValueAsString)]
            [SchemaIndex(ItemField_tbl.Indexes.IX_PropertyName, ItemField_tbl.Columns.PropertyName)]
            public static class ItemField_tbl
            {
                public const string Name = "ItemField_tbl";

                public static class Columns
                {
                    public const string ItemFieldId = "itemFieldId";
                    public const string ItemId = "itemId";
                    public const string PropertyName = "propertyName";
                    public const string PropertyValue = "propertyValue";
                    public const string PropertyTypeId = "propertyTypeId";

                    /// <summary>
                    /// This is a size, not a column name: the propertyValue column above is
                    /// declared with PropertyValueMaxSize + 25, which is 1049.
                    /// </summary>
                    public const int PropertyValueMaxSize = 1024;
                    public const string PropertyValueAsString = "propertyValueAsString";
                    /// <summary>
                    /// In SearchFields and SearchItems this value plus QLength - 1 divides the
                    /// shared gram count, so a longer text scores lower for the same overlap.
                    /// </summary>
                    public const string PropertyValueLength = "propertyValueLength";
                    public const string Searchable = "searchable";
                    /// <summary>
                    /// A database first created at version 1.0 lacks this column; TryUpgradeSchema
                    /// adds it as bit not null default 0.
                    /// </summary>
                    public const string Queryable = "queryable";
                    public const string RelativeWeight = "relativeWeight";
                    public const string CollectionSpecificName = "collectionSpecificName";
                }

                public static class ForeignKeys
                {
                    public const string FK_ItemField_tbl_ItemId = "FK_ItemField_tbl_ItemId";
                }

                public static class Indexes
                {
                    public const string IX_ItemFieldId = "IX_ItemField_tbl_ItemFieldId";
                    public const string IX_ItemId_ItemFieldId = "IX_ItemField_tbl_ItemId_ItemFieldId";
                    public const string IX_PropertyValueAsString = "IX_ItemField_tbl_PropertyValueAsString";
                    public const string IX_PropertyName = "IX_ItemField_tbl_PropertyName";
                }

                public static class PrimaryKey
                {
                    public const string PK_ItemFieldId = "PK_ItemField_tbl_ItemFieldId";
                }

            }

            #endregion

            #region ItemTree_tbl Schema
            /// <summary>
            /// Parent-child edges between items, keyed on the pair (parentItemId, childItemId), so
            /// the same pair can be stored only once. GetItemTreeInternal finds a root through a
            /// row where the root is the child, and skips rows whose child equals the parent. Every
            /// stored item, roots included, therefore needs a row here to be found by Get.
            /// </summary>
            [SchemaTable(ItemTree_tbl.Name)]
            [SchemaColumn(ItemTree_tbl.Columns.ParentItemId, SqlDbType.Int, false, AllowNulls = false)]
            [SchemaColumn(ItemTree_tbl.Columns.ChildItemId, SqlDbType.Int, false, AllowNulls = false)]
            [SchemaColumn(ItemTree_tbl.Columns.PropertyName, SqlDbType.NVarChar, Size = 255, AllowNulls = false)]
            [SchemaColumn(ItemTree_tbl.Columns.IsFromCollection, SqlDbType.Bit, AllowNulls = true)]
            [SchemaIndex(ItemTree_tbl.Indexes.IX_ItemTree_tbl_itemIds, ItemTree_tbl.Columns.ParentItemId, ItemTree_tbl.Columns.ChildItemId)]
            [SchemaPrimaryKey(ItemTree_tbl.PrimaryKey.PK_ItemTree_tbl_ItemId_ChildItemId, ItemTree_tbl.Columns.ParentItemId, ItemTree_tbl.Columns.ChildItemId)]
            public static class ItemTree_tbl
            {
                public const string Name = "ItemTree_tbl";

                public static class Columns
                {
                    public const string ParentItemId = "parentItemId";
                    public const string ChildItemId = "childItemId";
                    public const string PropertyName = "propertyName";
                    public const string IsFromCollection = "isFromCollection";
                }

                public static class ForeignKeys
                {
                    public const string FK_ItemTree_tbl_ItemId = "FK_ItemTree_tbl_ItemId";
                    public const string FK_ItemTree_tbl_ChildItemid = "FK_ItemTree_tbl_ChildItemid";
                }

                public static class Indexes
                {
                    public const string IX_ItemTree_tbl_itemIds = "IX_ItemTree_tbl_ItemIds";
                }

                public static class PrimaryKey
                {
                    public const string PK_ItemTree_tbl_ItemId_ChildItemId = "PK_ItemTree_tbl_ItemId_ChildItemId";
                }
            }

            #endregion

            #region Item_tbl Schema

            /// <summary>
            /// One row per item. typeId is a key of Type_tbl and of TypeCache. hasSubItems decides
            /// whether GetItemTreeInternal looks for children, and hasBinaryFields decides whether
            /// GetItemsById and QueryItems query ItemBinaryField_tbl at all. itemId is assigned in
            /// AddManyShallow as maximum plus one.
            /// </summary>
            [SchemaTable(Item_tbl.Name)]
            [SchemaColumn(Item_tbl.Columns.ItemId, SqlDbType.Int, AllowNulls = false)]
            [SchemaColumn(Item_tbl.Columns.TypeId, SqlDbType.SmallInt, AllowNulls = false)]
            [SchemaColumn(Item_tbl.Columns.HasSubItems, SqlDbType.Bit, AllowNulls = false)]
            [SchemaColumn(Item_tbl.Columns.HasBinaryFields, SqlDbType.Bit, AllowNulls = false)]
            [SchemaPrimaryKey(Item_tbl.PrimaryKey.PK_Item_tbl_ItemId, Item_tbl.Columns.ItemId)]
            [SchemaIndex(Item_tbl.Indexes.IX_Item_tbl_TypeId, Item_tbl.Columns.TypeId)]
            public static class Item_tbl
            {
                public const string Name = "Item_tbl";

                public static class Columns
                {
                    /// <summary>
                    /// AddManyShallow writes this table's rows through the literals "itemId",
                    /// "typeId", "hasSubItems" and "hasBinaryFields", so renaming a constant here
                    /// also requires changing those strings.
                    /// </summary>
                    public const string ItemId = "itemId";
                    public const string TypeId = "typeId";
                    public const string HasSubItems = "hasSubItems";
                    public const string HasBinaryFields = "hasBinaryFields";
                }

                public static class Indexes
                {
                    public const string IX_Item_tbl_TypeId = "IX_Item_tbl_TypeId";
                }

                public static class PrimaryKey
                {
                    public const string PK_Item_tbl_ItemId = "PK_Item_tbl_ItemId";
                }
            }

            #endregion

            #region SchemaVersion_tbl Schema

            /// <summary>
            /// Holds one row with the schema version: CreateSchema inserts
            /// ContentCache.SchemaVersion, SchemaVersionStored reads it, and TryUpgradeSchema
            /// updates it. The attribute names the column with a literal that has to match
            /// Columns.Version.
            /// </summary>
            [SchemaTable(SchemaVersion_tbl.Name)]
            [SchemaColumn("version", SqlDbType.NVarChar, Size = 10, AllowNulls = false)]
            public static class SchemaVersion_tbl
            {
                public const string Name = "SchemaVersion_tbl";

                public static class Columns
                {
                    public const string Version = "version";
                }
            }

            #endregion

            #region Search_Field_QGram_tbl Schema

            /// <summary>
            /// One row per gram entry of each searchable field, with that gram's count. Search
            /// joins a temporary table of the query's grams to this one on gram, which the gram
            /// index serves. The itemFieldId index serves the deletes that remove a field's grams.
            /// There is no primary key, so old grams go only through those deletes.
            /// </summary>
            [SchemaTable(Search_Field_QGram_tbl.Name)]
            [SchemaColumn(Search_Field_QGram_tbl.Columns.ItemFieldId, SqlDbType.Int, AllowNulls = false)]
            [SchemaColumn(Search_Field_QGram_tbl.Columns.Gram, SqlDbType.NVarChar, Size = 3, AllowNulls = false)]
            [SchemaColumn(Search_Field_QGram_tbl.Columns.Count, SqlDbType.SmallInt, AllowNulls = false)]
            [SchemaIndex(Search_Field_QGram_tbl.Indexes.IX_Search_Field_QGram_tbl_Gram, Search_Field_QGram_tbl.Columns.Gram)]
            [SchemaIndex(Search_Field_QGram_tbl.Indexes.IX_Search_Field_QGram_tbl_ItemFieldId, Search_Field_QGram_tbl.Columns.ItemFieldId)]
            public static class Search_Field_QGram_tbl
            {
                public const string Name = "Search_Field_QGram_tbl";

                public static class Columns
                {
                    /// <summary>
                    /// AddManyShallow and ModifyIndividualItem fill this table's rows through the
                    /// literals "itemFieldId", "gram" and "count", and they cast each count to
                    /// short to match the smallint column.
                    /// </summary>
                    public const string ItemFieldId = "itemFieldId";
                    public const string Gram = "gram";
                    public const string Count = "count";
                }

                public static class ForeignKeys
                {
                    public const string FK_ItemField_tbl_ItemFieldId = "FK_ItemField_tbl_ItemFieldId";
                }

                public static class Indexes
                {
                    public const string IX_Search_Field_QGram_tbl_Gram = "IX_Search_Field_QGram_tbl_Gram";
                    public const string IX_Search_Field_QGram_tbl_ItemFieldId = "IX_Search_Field_QGram_tbl_ItemFieldId";
                }
            }

            #endregion

            #region Type_tbl Schema

            /// <summary>
            /// Maps the short type ids stored in Item_tbl.typeId to type names. FillTypeCache loads
            /// this table into ContentCache.TypeCache, and AddTypes appends new names with the next
            /// id, so the two stay in step while every new name goes through AddTypes.
            /// </summary>
            [SchemaTable(Type_tbl.Name)]
            [SchemaColumn(Type_tbl.Columns.TypeId, SqlDbType.SmallInt, AllowNulls = false)]
            [SchemaColumn(Type_tbl.Columns.TypeName, SqlDbType.NVarChar, Size = 255, AllowNulls = false)]
            [SchemaPrimaryKey(Type_tbl.PrimaryKey.PK_Type_tbl, Type_tbl.Columns.TypeId)]
            public static class Type_tbl
            {
                public const string Name = "Type_tbl";

                public static class Columns
                {
                    /// <summary>
                    /// Unlike the other tables' columns, these two names are capitalised;
                    /// FillTypeCache and AddTypes address them only through these constants.
                    /// </summary>
                    public const string TypeId = "TypeId";
                    public const string TypeName = "TypeName";
                }

                public static class PrimaryKey
                {
                    public const string PK_Type_tbl = "PK_Type_tbl";
                }
            }

            #endregion
        }
    }
}
