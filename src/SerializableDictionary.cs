/*
 * Lets Unity save a Dictionary, which it doesn't serialize itself. Before serialization the pairs
 * are copied into two parallel arrays, and afterwards the dictionary is rebuilt from them. The
 * base class leaves value storage to subclasses: one stores values directly, and the other wraps
 * each value in a Storage object.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using UnityEngine;

public abstract class SerializableDictionaryBase<TKey, TValue, TValueStorage> : Dictionary<TKey, TValue>, ISerializationCallbackReceiver
{
    [SerializeField] private TKey[] m_keys;
    [SerializeField] private TValueStorage[] m_values;

    public SerializableDictionaryBase()
    {
    }

    /// <summary>
    /// Passing dict.Count pre-sizes the capacity; keys are added through the indexer.
    /// </summary>
    public SerializableDictionaryBase(IDictionary<TKey, TValue> dict) : base(dict.Count)
    {
        foreach (KeyValuePair<TKey, TValue> pair in dict)
        {
            this[pair.Key] = pair.Value;
        }
    }

    protected SerializableDictionaryBase(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    protected abstract void SetValue(TValueStorage[] storage, int i, TValue value);
    protected abstract TValue GetValue(TValueStorage[] storage, int i);

    public void CopyFrom(IDictionary<TKey, TValue> dict)
    {
        Clear();
        foreach (KeyValuePair<TKey, TValue> pair in dict)
        {
            this[pair.Key] = pair.Value;
        }
    }

    public void OnAfterDeserialize()
    {
        // Null or mismatched arrays leave the current contents untouched rather than pairing keys
        // with the wrong values.
        if (m_keys == null || m_values == null || m_keys.Length != m_values.Length) return;

        Clear();
        int count = m_keys.Length;
        for (int index = 0; index < count; index++)
        {
            // The indexer overwrites existing keys, so if a key appears twice the later value
            // wins.
            this[m_keys[index]] = GetValue(m_values, index);
        }

        // The arrays are released once the dictionary has been rebuilt; OnBeforeSerialize
        // recreates them from the current contents.
        m_keys = null;
        m_values = null;
    }

    public void OnBeforeSerialize()
    {
        int count = Count;
        m_keys = new TKey[count];
        m_values = new TValueStorage[count];

        int index = 0;
        foreach (KeyValuePair<TKey, TValue> pair in this)
        {
            m_keys[index] = pair.Key;
            SetValue(m_values, index, pair.Value);
            index++;
        }
    }
}

public class SerializableDictionary<TKey, TValue> : SerializableDictionaryBase<TKey, TValue, TValue>
{
    public SerializableDictionary()
    {
    }

    public SerializableDictionary(IDictionary<TKey, TValue> dict) : base(dict)
    {
    }

    protected SerializableDictionary(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    protected override TValue GetValue(TValue[] storage, int i)
    {
        return storage[i];
    }

    protected override void SetValue(TValue[] storage, int i, TValue value)
    {
        storage[i] = value;
    }
}

public static class SerializableDictionary
{
    public class Storage<T>
    {
        public T data;
    }
}

/// <summary>
/// Each value is wrapped in its own Storage object, letting values that Unity can't keep directly
/// in an array, such as arrays, be saved.
/// </summary>
public class SerializableDictionary<TKey, TValue, TValueStorage> : SerializableDictionaryBase<TKey, TValue, TValueStorage> where TValueStorage : SerializableDictionary.Storage<TValue>, new()
{
    public SerializableDictionary()
    {
    }

    public SerializableDictionary(IDictionary<TKey, TValue> dict) : base(dict)
    {
    }

    protected SerializableDictionary(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    protected override TValue GetValue(TValueStorage[] storage, int i)
    {
        return storage[i].data;
    }

    protected override void SetValue(TValueStorage[] storage, int i, TValue value)
    {
        // A fresh wrapper is created for every slot, because the array from OnBeforeSerialize
        // starts out with null entries.
        storage[i] = new TValueStorage();
        storage[i].data = value;
    }
}
