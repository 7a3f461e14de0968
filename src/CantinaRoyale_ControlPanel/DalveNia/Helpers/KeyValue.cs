/*
 * Generic mutable key and value pair, set either through the constructor or through its
 * properties.
 */
namespace DalveNia.Helpers;

public class KeyValue<T1, T2>
{
    public KeyValue(T1 Key, T2 Value)
    {
        this.Key = Key;
        this.Value = Value;
    }

    public KeyValue()
    {
    }

    public T1 Key { get; set; }
    public T2 Value { get; set; }
}
