/// <summary>
/// Holds PropertyValue entries in insertion order and finds them by id with a linear scan that
/// stops at the first match. With duplicate ids, only the earliest entry is removed or returned,
/// and a miss returns null or leaves the list unchanged.
/// </summary>
internal class PropertyValueList
{
    private System.Collections.ArrayList items = new System.Collections.ArrayList();

    public void Add(PropertyValue property)
    {
        items.Add(property);
    }

    public void Insert(int index, PropertyValue property)
    {
        items.Insert(index, property);
    }

    public void Clear()
    {
        items.Clear();
    }

    public int Count
    {
        get
        {
            return items.Count;
        }
    }

    public void RemoveAt(int index)
    {
        items.RemoveAt(index);
    }

    [System.Runtime.CompilerServices.IndexerName("Item")]
    public PropertyValue this[int index]
    {
        get
        {
            return this.items[index] as PropertyValue;
        }
    }

    public void Remove(zwvtxlei propertyId)
    {
        for (int i = 0; i < Count; i++)
        {
            if (this[i].PropertyId == propertyId)
            {
                RemoveAt(i);
                // Stopping after one removal also avoids skipping the entry that shifts into index
                // i.
                break;
            }
        }
    }

    public byte[] GetValue(zwvtxlei propertyId)
    {
        for (int i = 0; i < Count; i++)
        {
            if (this[i].PropertyId == propertyId)
            {
                // Returns the entry's own buffer, so writes through it change the stored value.
                return this[i].Value;
            }
        }

        return null;
    }

    public PropertyValue Find(zwvtxlei propertyId)
    {
        for (int i = 0; i < Count; i++)
        {
            if (this[i].PropertyId == propertyId)
            {
                return this[i];
            }
        }

        return null;
    }
}
