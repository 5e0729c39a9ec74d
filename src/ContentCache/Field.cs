/*
 * Converts one property value of a cache item to and from a database row. SetValue fills a Field
 * from a reflected property and its CacheField options. SetRecord writes the Field into a DataRow,
 * and Populate reads it back from a data record. The type name is swapped for a short id through
 * CacheParent.TypeCache in both directions, so CacheParent must be set before either call.
 * BinaryField keeps raw bytes in ItemBinaryField_tbl, with no string form or type id.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Reflection;
using System.Text;

namespace LanbeLio.OfficeFormulas.ContentCache
{
    using Columns = ContentCache.Schema.ItemField_tbl.Columns;

    /// <summary>
    /// One scalar property of a cache item, stored as a row of ItemField_tbl. The value is kept in
    /// its invariant string form and converted back by the property's type.
    /// </summary>
    public class Field
    {
        public int ItemFieldId { get; set; }
        public int ItemId { get; set; }
        public string PropertyName { get; set; }
        public object PropertyValue { get; set; }
        public string PropertyValueAsString { get; set; }
        public string PropertyReflectedTypeName { get; set; }
        public bool Searchable { get; set; }
        public bool Queryable { get; set; }
        public double RelativeWeight { get; set; }
        public ContentCache CacheParent { get; set; }
        public CacheItemBase ItemParent { get; set; }

        internal void SetValue(PropertyInfo property, object value)
        {
            // A property without the attribute gets CacheField's defaults: searchable, queryable
            // and a weight of 1.0.
            var options = property.GetCustomAttribute<CacheField>() ?? new CacheField();

            PropertyReflectedTypeName = ReflectionCache.GetFullTypeName(property.PropertyType);
            PropertyValue = value;
            // The invariant form does not depend on the current culture, so a double 1.5 is always
            // stored as "1.5". Populate turns it back with ConvertFromInvariantString.
            PropertyValueAsString = TypeDescriptor.GetConverter(property.PropertyType).ConvertToInvariantString(value);
            Searchable = options.Searchable;
            Queryable = options.Queryable;
            RelativeWeight = options.RelativeWeight;
        }

        public virtual void Populate(IDataRecord reader)
        {
            ItemFieldId = Convert.ToInt32(reader[Columns.ItemFieldId]);
            ItemId = Convert.ToInt32(reader[Columns.ItemId]);
            PropertyName = (string)reader[Columns.PropertyName];
            // The row keeps only a short type id. TypeCache maps it back to the full name, the
            // reverse of the name-to-id lookup in SetRecord.
            PropertyReflectedTypeName = CacheParent.TypeCache[Convert.ToInt16(reader[Columns.PropertyTypeId])];
            PropertyValueAsString = reader[Columns.PropertyValueAsString] as string;
            // The value is rebuilt from the UTF-8 bytes of the PropertyValue column, not from
            // PropertyValueAsString. The type is resolved by name through ReflectionCache.
            PropertyValue = TypeDescriptor.GetConverter(ReflectionCache.ResolveType(PropertyReflectedTypeName))
                .ConvertFromInvariantString(Encoding.UTF8.GetString((byte[])reader[Columns.PropertyValue]));
            Searchable = Convert.ToBoolean(reader[Columns.Searchable]);
            Queryable = Convert.ToBoolean(reader[Columns.Queryable]);
            RelativeWeight = Convert.ToDouble(reader[Columns.RelativeWeight]);
        }

        public virtual void SetRecord(DataRow row)
        {
            // The byte copy is cut to PropertyValueMaxSize by keeping its first bytes. For
            // example, a value 10 bytes over the limit loses its last 10 bytes, while
            // PropertyValueAsString is still written in full.
            var value = Encoding.UTF8.GetBytes(PropertyValueAsString);
            if (value.Length > Columns.PropertyValueMaxSize)
                Array.Resize(ref value, Columns.PropertyValueMaxSize);

            row[Columns.ItemFieldId] = ItemFieldId;
            row[Columns.ItemId] = ItemId;
            row[Columns.PropertyName] = PropertyName;
            row[Columns.PropertyTypeId] = CacheParent.TypeCache[PropertyReflectedTypeName];
            row[Columns.PropertyValue] = value;
            row[Columns.PropertyValueAsString] = PropertyValueAsString;
            // This is the length in characters of the full string, not its byte count. For
            // example, "é" gives 1 here but 2 UTF-8 bytes.
            row[Columns.PropertyValueLength] = PropertyValueAsString.Length;
            row[Columns.Searchable] = Searchable;
            row[Columns.Queryable] = Queryable;
            row[Columns.RelativeWeight] = RelativeWeight;
            // Rows written by Field always have an empty CollectionSpecificName.
            row[Columns.CollectionSpecificName] = string.Empty;
        }

        /// <summary>
        /// Two fields are equal when they hold the same value for the same property.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as Field;
            // The type name, ids and options are not compared, so rows of different items can be
            // equal.
            return other != null && other.PropertyName == PropertyName && other.PropertyValueAsString == PropertyValueAsString;
        }

        /// <summary>
        /// The hash uses only the name, which keeps equal fields hashing alike. A null name hashes
        /// as the empty string.
        /// </summary>
        public override int GetHashCode()
        {
            return (PropertyName ?? string.Empty).GetHashCode();
        }
    }

    /// <summary>
    /// A byte[] property of a cache item, stored as a row of ItemBinaryField_tbl.
    /// </summary>
    public class BinaryField : Field
    {
        /// <summary>
        /// Without binaryFields the row holds no contents, and the value is an empty array.
        /// </summary>
        public void Populate(IDataRecord reader, bool binaryFields)
        {
            // This overload reads only ids, the name and the contents. PropertyReflectedTypeName,
            // Searchable, Queryable and RelativeWeight keep their defaults.
            ItemFieldId = Convert.ToInt32(reader[ContentCache.Schema.ItemBinaryField_tbl.Columns.ItemBinaryFieldId]);
            ItemId = Convert.ToInt32(reader[ContentCache.Schema.ItemBinaryField_tbl.Columns.ItemId]);
            PropertyName = (string)reader[ContentCache.Schema.ItemBinaryField_tbl.Columns.PropertyName];
            PropertyValue = binaryFields ? (byte[])reader[ContentCache.Schema.ItemBinaryField_tbl.Columns.Contents] : new byte[0];
        }

        public override void SetRecord(DataRow row)
        {
            // PropertyValue must be a byte[], and a null value throws at contents.Length. A field
            // read without binaryFields holds an empty array, so its Size is written as 0.
            var contents = (byte[])PropertyValue;

            row[ContentCache.Schema.ItemBinaryField_tbl.Columns.ItemBinaryFieldId] = ItemFieldId;
            row[ContentCache.Schema.ItemBinaryField_tbl.Columns.ItemId] = ItemId;
            row[ContentCache.Schema.ItemBinaryField_tbl.Columns.PropertyName] = PropertyName;
            row[ContentCache.Schema.ItemBinaryField_tbl.Columns.Contents] = contents;
            row[ContentCache.Schema.ItemBinaryField_tbl.Columns.Size] = contents.Length;
        }
    }
}
