/*
 * Lets a component look up Unity objects by string key. The serialized data list is the editable
 * source; after each deserialization it is copied into a dictionary that Get and GetObject query.
 * With duplicate keys, the first list entry wins. Unknown keys and failed casts return null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ReferenceCollector : MonoBehaviour, ISerializationCallbackReceiver
{
    /// <summary>
    /// Use custom search key for GameObject
    /// </summary>
    public List<ReferenceCollectorData> data = new List<ReferenceCollectorData>();
    private readonly Dictionary<string, UnityEngine.Object> dict = new Dictionary<string, UnityEngine.Object>();

    public T Get<T>(string key) where T : class
    {
        if (!dict.TryGetValue(key, out var retObject))
        {
            return null;
        }
        return retObject as T;
    }

    public UnityEngine.Object GetObject(string key)
    {
        if (!dict.TryGetValue(key, out var retObject))
        {
            return null;
        }
        return retObject;
    }

    public void OnBeforeSerialize() { }

    public void OnAfterDeserialize()
    {
        // Clear before rebuilding from the serialized data, otherwise adding to the Dictionary fails
        dict.Clear();
        foreach (var refData in data)
        {
            if (!dict.ContainsKey(refData.key))
            {
                dict.Add(refData.key, refData.gameObject);
            }
        }
    }
}
