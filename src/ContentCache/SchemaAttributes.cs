using System;
using System.Data;

namespace LanbeLio.OfficeFormulas.ContentCache
{
    /// <summary>
    /// Names the table that a nested class of ContentCache.Schema describes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SchemaTable : Attribute
    {
        public SchemaTable(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// One column of a schema table; Size 0 writes the type without a size.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class SchemaColumn : Attribute
    {
        public SchemaColumn(string name, SqlDbType type)
        {
            Name = name;
            Type = type;
        }

        /// <summary>
        /// The flag marks a column whose values the database generates; no table here has one, and
        /// CreateSchema writes no such column.
        /// </summary>
        public SchemaColumn(string name, SqlDbType type, bool isIdentity)
            : this(name, type)
        {
        }

        public string Name { get; private set; }
        public SqlDbType Type { get; private set; }
        public int Size { get; set; }
        public bool AllowNulls { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SchemaPrimaryKey : Attribute
    {
        public SchemaPrimaryKey(string name, params string[] columns)
        {
            Name = name;
            Columns = columns;
        }

        public string Name { get; private set; }
        public string[] Columns { get; private set; }
    }

    /// <summary>
    /// An index that the bulk insert drops before and creates again after writing the table.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class SchemaIndex : Attribute
    {
        public SchemaIndex(string name, params string[] columns)
        {
            Name = name;
            Columns = columns;
        }

        public string Name { get; private set; }
        public string[] Columns { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class SchemaForeignKey : Attribute
    {
        public string Column { get; set; }
        public string ReferencedTable { get; set; }
        public string ReferencedColumn { get; set; }
    }

    /// <summary>
    /// Declares how a property of a cache item is stored as a field. A property without it is
    /// searchable and queryable with a relative weight of 1.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CacheField : Attribute
    {
        public bool Searchable { get; set; } = true;
        public bool Queryable { get; set; } = true;
        public double RelativeWeight { get; set; } = 1.0;
    }
}
