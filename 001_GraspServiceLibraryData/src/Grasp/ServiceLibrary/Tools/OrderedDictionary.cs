/*
 * Keeps a hash dictionary for lookup beside a list of the keys in the order they were added;
 * Values walks that list and looks up each key, so values come back in insertion order.
 */
using System.Collections.Generic;

namespace Grasp.ServiceLibrary.Tools
{
    /// <summary>
    /// A dictionary whose values come back in the order in which their keys were added.
    /// </summary>
    public class OrderedDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> values = new Dictionary<TKey, TValue>();
        private readonly List<TKey> keys = new List<TKey>();

        public void Add(TKey key, TValue value)
        {
            // The dictionary is written first, so a duplicate or null key throws before the list
            // changes; since nothing removes keys, both always hold the same keys.
            values.Add(key, value);
            keys.Add(key);
        }

        public bool ContainsKey(TKey key)
        {
            return values.ContainsKey(key);
        }

        public TValue this[TKey key]
        {
            get { return values[key]; }
        }

        public IEnumerable<TValue> Values
        {
            get
            {
                foreach (TKey key in keys)
                {
                    yield return values[key];
                }
            }
        }
    }
}
