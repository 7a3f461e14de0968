// Stand-in data: what the real backend keeps in its databases, held in memory and seeded from
// data.json. What a route writes, the next read returns.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ControlPanelBackend;

public class Store
{
    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);
    private readonly JsonObject seed;
    private readonly Dictionary<string, object> values = new();

    public Store(string seedFile)
    {
        seed = JsonNode.Parse(File.ReadAllText(seedFile)).AsObject();
    }

    public JsonNode this[string name] => seed[name];

    /// <summary>
    /// The seed's value of that name, read once as T; later calls hand out the same object.
    /// </summary>
    public T Get<T>(string name) where T : class, new()
    {
        lock (values)
        {
            if (!values.TryGetValue(name, out var value))
            {
                values[name] = value = seed[name]?.Deserialize<T>(json) ?? new T();
            }

            return (T)value;
        }
    }

    public List<T> List<T>(string name) => Get<List<T>>(name);
}
