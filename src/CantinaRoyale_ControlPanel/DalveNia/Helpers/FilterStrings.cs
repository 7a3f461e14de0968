/*
 * Holds two OData filter strings, with date and non-date conditions kept apart.
 */
namespace DalveNia.Helpers;

public class FilterStrings
{
    public string? FilterWithoutDate { get; set; }
    public string? FilterDate { get; set; }
}
