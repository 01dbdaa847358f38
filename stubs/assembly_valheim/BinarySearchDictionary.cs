// Stand-in for the game's BinarySearchDictionary (assembly_valheim): a small map kept sorted by
// key and searched by halves; one object's values of one kind.
using System;
using System.Collections;
using System.Collections.Generic;

public class BinarySearchDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>> where TKey : IComparable<TKey>
{
    private readonly List<TKey> m_keys = new List<TKey>();
    private readonly List<TValue> m_values = new List<TValue>();

    public int Count => m_keys.Count;

    public TValue this[TKey key]
    {
        set
        {
            int i = m_keys.BinarySearch(key);
            if (i >= 0)
            {
                m_values[i] = value;
                return;
            }
            m_keys.Insert(~i, key);
            m_values.Insert(~i, value);
        }
    }

    // A copy of the keys and values; the values themselves are shared.
    public object Clone()
    {
        var copy = new BinarySearchDictionary<TKey, TValue>();
        copy.m_keys.AddRange(m_keys);
        copy.m_values.AddRange(m_values);
        return copy;
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
        for (int i = 0; i < m_keys.Count; i++)
            yield return new KeyValuePair<TKey, TValue>(m_keys[i], m_values[i]);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
