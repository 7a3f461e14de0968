// Stand-in data: what the real backend keeps in its databases, held in memory and seeded from
// data.json. What a route writes, the next read returns.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ControlPanelBackend;

public class Store
{
    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);
    private readonly JsonObject seed;
    private readonly Dictionary<string, object> lists = new();

    public Store(string seedFile)
    {
        seed = JsonNode.Parse(File.ReadAllText(seedFile)).AsObject();
    }

    public JsonNode this[string name] => seed[name];

    /// <summary>
    /// The seed's list of that name, read once as T; later calls hand out the same list.
    /// </summary>
    public List<T> List<T>(string name)
    {
        lock (lists)
        {
            if (!lists.TryGetValue(name, out var list))
            {
                lists[name] = list = seed[name]?.Deserialize<List<T>>(json) ?? new List<T>();
            }

            return (List<T>)list;
        }
    }
}
