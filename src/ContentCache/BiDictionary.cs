using System.Collections.Generic;

namespace LanbeLio.OfficeFormulas.ContentCache
{
    /// <summary>
    /// A one-to-one map that is looked up from either side, such as the type ids and the full type
    /// names of Type_tbl.
    /// </summary>
    public class BiDictionary<TFirst, TSecond>
    {
        private readonly Dictionary<TFirst, TSecond> _firstToSecond = new Dictionary<TFirst, TSecond>();
        private readonly Dictionary<TSecond, TFirst> _secondToFirst = new Dictionary<TSecond, TFirst>();

        public int Count
        {
            get { return _firstToSecond.Count; }
        }

        public TSecond this[TFirst first]
        {
            get { return _firstToSecond[first]; }
        }

        public TFirst this[TSecond second]
        {
            get { return _secondToFirst[second]; }
        }

        public void Add(TFirst first, TSecond second)
        {
            _firstToSecond.Add(first, second);
            _secondToFirst.Add(second, first);
        }

        public bool ContainsKey(TSecond second)
        {
            return _secondToFirst.ContainsKey(second);
        }
    }
}
