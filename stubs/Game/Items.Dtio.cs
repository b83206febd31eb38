// Stand-in for 7 Days to Die: the named metadata values that an item value carries.
using System.Collections.Generic;

public partial class ItemValue
{
    public Dictionary<string, object> Metadata;

    public void SetMetadata(string _key, object _value)
    {
        if (Metadata == null)
        {
            Metadata = new Dictionary<string, object>();
        }
        Metadata[_key] = _value;
    }

    // False when the key is missing or holds a value of another type.
    public bool TryGetMetadata<T>(string _key, out T _value)
    {
        if (Metadata != null && Metadata.TryGetValue(_key, out object v) && v is T t)
        {
            _value = t;
            return true;
        }
        _value = default(T);
        return false;
    }
}
