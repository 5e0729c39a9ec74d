using System;
using System.Collections.Concurrent;
using System.Linq;

namespace LanbeLio.OfficeFormulas.ContentCache
{
    /// <summary>
    /// Creates the objects that the cache reads back, by type or by the full type name kept in
    /// Type_tbl. Names are resolved once and kept.
    /// </summary>
    public static class ReflectionCache
    {
        private static readonly ConcurrentDictionary<string, Type> s_types = new ConcurrentDictionary<string, Type>();

        /// <summary>
        /// The name kept in Type_tbl (at most 255 characters).
        /// </summary>
        public static string GetFullTypeName(Type type)
        {
            return type.FullName;
        }

        public static T GetNewObject<T>()
        {
            return (T)GetNewObject(typeof(T));
        }

        public static object GetNewObject(Type type)
        {
            return Activator.CreateInstance(type, true);
        }

        /// <summary>
        /// Creates the type back from its full name, from whatever loaded assembly holds it.
        /// </summary>
        public static object GetNewObject(string fullTypeName)
        {
            return GetNewObject(ResolveType(fullTypeName));
        }

        internal static Type ResolveType(string fullTypeName)
        {
            return s_types.GetOrAdd(fullTypeName, name => Type.GetType(name)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(name)).First(type => type != null));
        }
    }
}
