using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class ReferenceCollectorData
{
    /// <summary>
    /// Key for searching for GameObject
    /// </summary>
    public string key;
    /// <summary>
    /// GameObject
    /// </summary>
    public Object gameObject;
}

/// <summary>
/// Orders keys ordinally, so the order is case-sensitive and culture-independent. A null key sorts
/// before any string.
/// </summary>
public class ReferenceCollectorDataComparer : IComparer<ReferenceCollectorData>
{
    public int Compare(ReferenceCollectorData x, ReferenceCollectorData y)
    {
        return string.Compare(x.key, y.key, System.StringComparison.Ordinal);
    }
}
