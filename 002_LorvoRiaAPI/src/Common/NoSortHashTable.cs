/*
 * Hashtable that also records its keys in insertion order in a side list, and Keys returns that
 * list. Add, the indexer setter, Remove and Clear keep the list in step with the table.
 */
using System.Collections;
namespace LorvoRia.API.Common
{
    public class NoSortHashTable : Hashtable
    {
        public override void Add(object key, object value)
        {
            // base.Add throws on a duplicate key before the key reaches the list, so the list
            // holds no duplicates.
            base.Add(key, value);
            list.Add(key);
        }

        public override object this[object key]
        {
            get
            {
                return base[key];
            }
            set
            {
                if (!base.ContainsKey(key)) list.Add(key);
                base[key] = value;
            }
        }

        public override void Clear()
        {
            base.Clear();
            list.Clear();
        }

        private ArrayList list = new ArrayList();
        /// <summary>
        /// Returns the live internal list, not a copy; enumerating the table itself or Values still
        /// follows hash order.
        /// </summary>
        public override ICollection Keys
        {
            get
            {
                return list;
            }
        }

        public override void Remove(object key)
        {
            base.Remove(key);
            list.Remove(key);
        }
    }
}
