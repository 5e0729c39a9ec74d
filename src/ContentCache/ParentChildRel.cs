using System;
using System.Data;

namespace LanbeLio.OfficeFormulas.ContentCache
{
    using Columns = ContentCache.Schema.ItemTree_tbl.Columns;

    /// <summary>
    /// One row of ItemTree_tbl: a child item held by a property of its parent. A root item is
    /// linked to itself with an empty property name.
    /// </summary>
    public class ParentChildRel
    {
        private CacheItemBase _parent;
        private int _parentItemId;

        public ParentChildRel()
        {
        }

        internal ParentChildRel(CacheItemBase parent, CacheItemBase child, string propertyName, bool isFromCollection)
        {
            _parent = parent;
            Child = child;
            PropertyName = propertyName;
            IsFromCollection = isFromCollection;
        }

        public ContentCache CacheParent { get; set; }

        /// <summary>
        /// Read from the parent object when there is one, so ids given after the relationship was
        /// built are written.
        /// </summary>
        public int ParentItemId
        {
            get { return _parent != null ? _parent.ItemId : _parentItemId; }
        }

        public CacheItemBase Child { get; private set; }
        public string PropertyName { get; private set; }
        public bool IsFromCollection { get; private set; }

        /// <summary>
        /// Reads the relationship and builds the child item from the same row.
        /// </summary>
        public void Populate(IDataRecord reader)
        {
            _parentItemId = Convert.ToInt32(reader[Columns.ParentItemId]);
            PropertyName = (string)reader[Columns.PropertyName];
            IsFromCollection = Convert.ToBoolean(reader[Columns.IsFromCollection]);

            Child = (CacheItemBase)ReflectionCache.GetNewObject(CacheParent.TypeCache[Convert.ToInt16(reader[ContentCache.Schema.Item_tbl.Columns.TypeId])]);
            Child.CacheParent = CacheParent;
            Child.Populate(reader);
        }

        public void SetRecord(DataRow row)
        {
            row[Columns.ParentItemId] = ParentItemId;
            row[Columns.ChildItemId] = Child.ItemId;
            row[Columns.PropertyName] = PropertyName;
            row[Columns.IsFromCollection] = IsFromCollection;
        }

        /// <summary>
        /// The same link: parent, child, property and kind, whatever the child holds.
        /// </summary>
        public bool ShallowEquals(ParentChildRel other)
        {
            return ParentItemId == other.ParentItemId && Child.ItemId == other.Child.ItemId
                && PropertyName == other.PropertyName && IsFromCollection == other.IsFromCollection;
        }

        /// <summary>
        /// The same link to a child whose fields and sub-items hold the same values.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as ParentChildRel;
            return other != null && ShallowEquals(other) && Child.ContentEquals(other.Child);
        }

        public override int GetHashCode()
        {
            return Child.ItemId;
        }
    }
}
