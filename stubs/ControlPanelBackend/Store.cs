// Stand-in data: what the real backend keeps in its databases, held in memory and seeded from
// data.json. What a route writes, the next read returns.
using System.Text.Json.Nodes;

namespace ControlPanelBackend;

public class Store
{
    public JsonObject Data { get; }

    public Store(string seedFile)
    {
        Data = JsonNode.Parse(File.ReadAllText(seedFile)).AsObject();
    }
}
