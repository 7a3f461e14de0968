// Stand-in for the backend's OData routes: $filter, $orderby, $skip and $top applied to an
// in-memory list by the Microsoft.AspNetCore.OData package, answered as {"@odata.count", "value"}.
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.ModelBuilder;
using Microsoft.OData.UriParser;

namespace ControlPanelBackend;

public static class OData
{
    public static IResult Query<T>(HttpRequest request, IEnumerable<T> rows)
    {
        var model = new ODataConventionModelBuilder();
        model.AddComplexType(typeof(T));
        var options = new ODataQueryOptions<T>(new ODataQueryContext(model.GetEdmModel(), typeof(T), new ODataPath()), request);
        var settings = new ODataQuerySettings();
        var query = rows.AsQueryable();
        if (options.Filter != null)
        {
            query = (IQueryable<T>)options.Filter.ApplyTo(query, settings);
        }

        var count = query.Count();
        if (options.OrderBy != null)
        {
            query = options.OrderBy.ApplyTo(query, settings);
        }

        query = options.Skip?.ApplyTo(query, settings) ?? query;
        query = options.Top?.ApplyTo(query, settings) ?? query;
        return Results.Json(new Dictionary<string, object> { ["@odata.count"] = count, ["value"] = query.ToList() });
    }
}
