/*
 * The base class turns a derived item's public read-write properties into cache fields and walks
 * the tree of its sub-items. ParseFields moves property values into the Field and BinaryField
 * lists, which are keyed by property name. Populate, SetField and SetSubItem work the other way,
 * filling an item from data read back from the cache. GetParentChildRels flattens an item and
 * everything below it into parent-child links, depth first, and FlattenChildren and ContentEquals
 * are built on that list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;

namespace LanbeLio.OfficeFormulas.ContentCache
{
    /// <summary>
    /// The base of every item the cache stores. The public read-write properties of a derived class
    /// are its contents: scalar values become fields, byte[] values binary fields, and properties
    /// holding a CacheItemBase, or a list of them, sub-items.
    /// </summary>
    public abstract class CacheItemBase
    {
        /// <summary>
        /// Scalar fields, with at most one entry per property name; ParseFields and SetField each
        /// keep that rule.
        /// </summary>
        private readonly List<Field> _fields = new List<Field>();
        private bool _hasSubItems;
        private bool _hasBinaryFields;

        public int ItemId { get; set; }
        public ContentCache CacheParent { get; set; }
        public bool IsRoot { get; set; }
        public double HitRatio { get; set; }
        public List<BinaryField> BinaryFields { get; } = new List<BinaryField>();

        public IEnumerable<Field> Fields
        {
            get { return _fields; }
        }

        public bool HasSubItems
        {
            get { return _hasSubItems; }
        }

        public bool HasBinaryFields
        {
            get { return _hasBinaryFields; }
        }

        public string ReflectedTypeName
        {
            get { return ReflectionCache.GetFullTypeName(GetType()); }
        }

        /// <summary>
        /// Brings the fields and binary fields up to the property values. A field keeps its id while
        /// its property holds a value and goes when the property is null.
        /// </summary>
        public void ParseFields()
        {
            // Only the sub-item flag is reset here; existing Field objects are kept and matched by
            // property name below, so they are reused rather than rebuilt.
            _hasSubItems = false;

            foreach (var property in StoredProperties())
            {
                var value = property.GetValue(this, null);

                // The branches are tried in order: byte[] first, then sub-items, then any type
                // whose converter accepts strings; a property that matches none of them is
                // skipped.
                if (property.PropertyType == typeof(byte[]))
                {
                    var binaryField = FieldFor(BinaryFields, property, value);
                    if (binaryField != null)
                        binaryField.PropertyValue = value;
                }
                else if (IsSubItemProperty(property))
                {
                    // Sub-items are not stored as fields; only whether any exist is recorded, so
                    // an empty list gives false.
                    _hasSubItems |= SubItems(value).Any();
                }
                else if (TypeDescriptor.GetConverter(property.PropertyType).CanConvertFrom(typeof(string)))
                {
                    var field = FieldFor(_fields, property, value);
                    if (field != null)
                        field.SetValue(property, value);
                }
            }

            // The flag is derived from the list after the loop, so setting the only byte[]
            // property to null drops its field and turns the flag off.
            _hasBinaryFields = BinaryFields.Count != 0;
        }

        private T FieldFor<T>(List<T> fields, PropertyInfo property, object value) where T : Field, new()
        {
            // Find gives null when the property has no field yet; with a null value, removing that
            // null entry then changes nothing.
            var field = fields.Find(f => f.PropertyName == property.Name);
            if (value == null)
            {
                fields.Remove(field);
                return null;
            }

            if (field == null)
            {
                field = new T { PropertyName = property.Name };
                fields.Add(field);
            }

            // The parent links are set on every parse, so a reused field picks up the item's
            // current CacheParent.
            field.CacheParent = CacheParent;
            field.ItemParent = this;
            return field;
        }

        public void Populate(IDataRecord reader)
        {
            // Only the id and the two flags come from the item record; fields and sub-items are
            // filled in through SetField and SetSubItem.
            ItemId = Convert.ToInt32(reader[ContentCache.Schema.Item_tbl.Columns.ItemId]);
            _hasSubItems = Convert.ToBoolean(reader[ContentCache.Schema.Item_tbl.Columns.HasSubItems]);
            _hasBinaryFields = Convert.ToBoolean(reader[ContentCache.Schema.Item_tbl.Columns.HasBinaryFields]);
        }

        /// <summary>
        /// Keeps a field read from the cache and sets its property to the field's value.
        /// </summary>
        public void SetField(Field field)
        {
            var binaryField = field as BinaryField;
            if (binaryField != null)
            {
                // Any field of the same property is replaced first, so reading a field twice
                // leaves a single entry.
                BinaryFields.RemoveAll(f => f.PropertyName == field.PropertyName);
                BinaryFields.Add(binaryField);
            }
            else
            {
                _fields.RemoveAll(f => f.PropertyName == field.PropertyName);
                _fields.Add(field);
            }

            // The value is written back into the property of the same name on the item's runtime
            // type.
            GetType().GetProperty(field.PropertyName).SetValue(this, field.PropertyValue, null);
        }

        public bool HasField(Field field)
        {
            // Fields are matched by ItemFieldId here, not by property name.
            return _fields.Any(f => f.ItemFieldId == field.ItemFieldId);
        }

        /// <summary>
        /// Puts a child read from the cache into the property that held it, once.
        /// </summary>
        public void SetSubItem(ParentChildRel pcr)
        {
            var property = GetType().GetProperty(pcr.PropertyName);
            var value = property.GetValue(this, null);

            // A child already present, matched by ItemId, is skipped, so applying the same link
            // twice adds it only once.
            if (SubItems(value).Any(child => child.ItemId == pcr.Child.ItemId))
                return;

            if (pcr.IsFromCollection)
            {
                if (value == null)
                {
                    // A null collection is created from the property's declared type, so that type
                    // needs a public parameterless constructor and must implement IList for the
                    // Add below.
                    value = Activator.CreateInstance(property.PropertyType);
                    property.SetValue(this, value, null);
                }

                ((IList)value).Add(pcr.Child);
            }
            else
            {
                property.SetValue(this, pcr.Child, null);
            }
        }

        /// <summary>
        /// The item's links: its link to itself first, then every link below it, depth first.
        /// </summary>
        public static IEnumerable<ParentChildRel> GetParentChildRels(CacheItemBase item)
        {
            var rels = new List<ParentChildRel>() { new ParentChildRel(item, item, string.Empty, false) };
            // Example: if root A has a list property Kids holding B and C, and B has a single-item
            // property Child holding D, the list is (A,A), (A,B,Kids), (B,D,Child), (A,C,Kids).
            item.AddChildRels(rels);
            return rels;
        }

        public static IEnumerable<CacheItemBase> FlattenChildren(CacheItemBase item, bool includeRoot)
        {
            // ToList takes a snapshot, so later changes to the tree do not show in the result.
            return GetParentChildRels(item).Skip(includeRoot ? 0 : 1).Select(pcr => pcr.Child).ToList();
        }

        public static IEnumerable<CacheItemBase> FlattenChildren(IEnumerable<CacheItemBase> items)
        {
            return items.SelectMany(item => FlattenChildren(item, true)).ToList();
        }

        private void AddChildRels(List<ParentChildRel> rels)
        {
            foreach (var property in StoredProperties().Where(IsSubItemProperty))
            {
                var value = property.GetValue(this, null);
                foreach (var child in SubItems(value))
                {
                    // IsFromCollection is false only when the property holds a single item; a
                    // List<Metric> property, for example, gives true.
                    rels.Add(new ParentChildRel(this, child, property.Name, !(value is CacheItemBase)));
                    // Recursing before moving to the next sibling is what gives the depth-first
                    // order.
                    child.AddChildRels(rels);
                }
            }
        }

        /// <summary>
        /// The same type, fields, binary contents and sub-items, all the way down.
        /// </summary>
        internal bool ContentEquals(CacheItemBase other)
        {
            var rels = GetParentChildRels(this).ToList();
            var otherRels = GetParentChildRels(other).ToList();

            // The two flattened lists are compared pairwise, so content must also come in the same
            // order: swapping two items in a list makes otherwise identical trees unequal.
            return rels.Count == otherRels.Count
                && rels.Zip(otherRels, (rel, otherRel) => rel.PropertyName == otherRel.PropertyName && rel.Child.FieldsEqual(otherRel.Child)).All(equal => equal);
        }

        private bool FieldsEqual(CacheItemBase other)
        {
            // Both items are reparsed first so that the comparison uses current property values;
            // as a side effect, this updates both items' field lists.
            ParseFields();
            other.ParseFields();

            // Scalar fields are compared with Contains, which uses Field's equality; binary fields
            // are compared by property name and byte content.
            return GetType() == other.GetType()
                && _fields.Count == other._fields.Count && _fields.All(field => other._fields.Contains(field))
                && BinaryFields.Count == other.BinaryFields.Count
                && BinaryFields.All(field => other.BinaryFields.Any(o => o.PropertyName == field.PropertyName && ((byte[])o.PropertyValue).SequenceEqual((byte[])field.PropertyValue)));
        }

        private IEnumerable<PropertyInfo> StoredProperties()
        {
            // For Metric, for example, this leaves Name and Code, since ItemId, HitRatio and the
            // other base properties are declared on CacheItemBase.
            return GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.DeclaringType != typeof(CacheItemBase) && p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);
        }

        private static bool IsSubItemProperty(PropertyInfo property)
        {
            // A list qualifies through the covariance of IEnumerable<CacheItemBase>, so
            // List<Metric> counts as well as List<CacheItemBase>.
            return typeof(CacheItemBase).IsAssignableFrom(property.PropertyType)
                || typeof(IEnumerable<CacheItemBase>).IsAssignableFrom(property.PropertyType);
        }

        private static IEnumerable<CacheItemBase> SubItems(object value)
        {
            var item = value as CacheItemBase;
            // A null value or a value of an unrelated type gives an empty sequence, so callers
            // need no null checks.
            return item != null ? new[] { item } : (value as IEnumerable<CacheItemBase> ?? Enumerable.Empty<CacheItemBase>());
        }
    }
}
