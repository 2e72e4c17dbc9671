using System;
using System.Collections.Generic;

/// <summary>
/// A list JsonUtility can write as a field or as the root object of a save.
/// </summary>
[Serializable]
public class SerializableList<T>
{
    public List<T> list = new List<T>();

    public void AddToList(T item)
    {
        GetList().Add(item);
    }

    /// <summary>
    /// The live list, never null, so callers may change it in place.
    /// </summary>
    public List<T> GetList()
    {
        if (list == null)
        {
            list = new List<T>();
        }

        return list;
    }
}
