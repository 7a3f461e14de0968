/*
 * Turns Radzen data-grid filter descriptors into OData filter expressions and edits the filter
 * list of a load request. ToODataFilterString keeps the usable descriptors, splits them by whether
 * the property is DateTime or DateTimeOffset, and hands each group to AddFilterToString.
 * AddFilterToString builds one parenthesised clause per column by calling GetColumnODataFilter for
 * the first condition and the optional second one. GetColumnODataFilter picks the syntax from the
 * property's CLR type, found by reflection on T, and from the shared operator table.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using DiffPlex.Model;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Radzen;
using Radzen.Blazor;
using JsonNode = System.Text.Json.Nodes.JsonNode;

namespace DalveNia.Helpers;

public static class FilterDescriptorExtensions
{
    /// <summary>
    /// IsNull and IsNotNull have no entry here, which is why GetColumnODataFilter returns for them
    /// before any lookup; looking them up would throw KeyNotFoundException.
    /// </summary>
    internal static readonly IDictionary<FilterOperator, string> ODataFilterOperators =
        new Dictionary<FilterOperator, string>
        {
            { FilterOperator.Equals, "eq" },
            { FilterOperator.NotEquals, "ne" },
            { FilterOperator.LessThan, "lt" },
            { FilterOperator.LessThanOrEquals, "le" },
            { FilterOperator.GreaterThan, "gt" },
            { FilterOperator.GreaterThanOrEquals, "ge" },
            { FilterOperator.Contains, "contains" },
            { FilterOperator.StartsWith, "startswith" },
            { FilterOperator.EndsWith, "endswith" },
            { FilterOperator.DoesNotContain, "DoesNotContain" },
            { FilterOperator.In, "In" },
            { FilterOperator.NotIn, "NotIn" },
            { FilterOperator.IsEmpty, "IsEmpty" },
            { FilterOperator.IsNotEmpty, "IsNotEmpty" },
            { FilterOperator.Custom, "Custom" }
        };

    /// <summary>
    /// Builds the condition for one descriptor; second selects SecondFilterOperator and
    /// SecondFilterValue instead of the first pair. Returns an empty string when no branch matches,
    /// such as a string column with an empty value and an operator other than IsEmpty or
    /// IsNotEmpty.
    /// </summary>
    private static string GetColumnODataFilter<T>(RadzenDataGrid<T> dataGrid, FilterDescriptor column,
        bool second = false)
    {
        // Nested paths use the OData slash separator, so Address.City becomes Address/City.
        var property = column.Property.Replace('.', '/');
        var filterOperator = second ? column.SecondFilterOperator : column.FilterOperator;
        var value = second ? column.SecondFilterValue : column.FilterValue;
        var strValue = (string)Convert.ChangeType(value, typeof(string));
        // The Nullable wrapper is already stripped, so an int? column takes the Int32 branch.
        var type = GetTypeOfValue<T>(column.Property).Key;

        // Null tests need no value and no type-specific formatting, so they return first; for
        // example, Name with IsNull gives Name eq null.
        switch (filterOperator)
        {
            case FilterOperator.IsNull:
                return $"{property} eq null";
            case FilterOperator.IsNotNull:
                return $"{property} ne null";
        }

        if (type.IsEnum)
        {
            // Enum.ToObject turns the stored value into the enum member, whose name is written in
            // quotes, for example Status eq 'Open'.
            var enumValue = Enum.ToObject(type, value);
            return $"{property} {ODataFilterOperators[filterOperator]} '{enumValue}'";
        }

        // Types are matched by their simple name only.
        switch (type.Name)
        {
            case nameof(String):
                if (string.IsNullOrEmpty(strValue))
                {
                    switch (filterOperator)
                    {
                        case FilterOperator.IsEmpty:
                        case FilterOperator.IsNotEmpty:
                            // With no value, IsEmpty gives (Name ne null) and (length(Name) eq 0),
                            // and IsNotEmpty gives the same with ne 0.
                            return $"({property} ne null) and (length({property}) {ODataFilterOperators[filterOperator == FilterOperator.IsEmpty ? FilterOperator.Equals : FilterOperator.NotEquals]} 0)";
                        default:
                            return string.Empty;
                    }
                }

                // Doubles single quotes so the value stays one quoted OData string literal. A
                // case-insensitive grid lower-cases both the column and the value.
                strValue = strValue.Replace("'", "''");

                switch (filterOperator)
                {
                    case FilterOperator.Contains:
                        if (dataGrid.FilterCaseSensitivity != FilterCaseSensitivity.CaseInsensitive)
                            return $"contains({property}, '{strValue}')";
                        return $"contains(tolower({property}), tolower('{strValue}'))";
                    case FilterOperator.DoesNotContain:
                        if (dataGrid.FilterCaseSensitivity != FilterCaseSensitivity.CaseInsensitive)
                            return $"not(contains({property}, '{strValue}'))";
                        return $"not(contains(tolower({property}), tolower('{strValue}')))";
                    case FilterOperator.StartsWith:
                        if (dataGrid.FilterCaseSensitivity != FilterCaseSensitivity.CaseInsensitive)
                            return $"startswith({property}, '{strValue}')";
                        return $"startswith(tolower({property}), tolower('{strValue}'))";
                    case FilterOperator.EndsWith:
                        if (dataGrid.FilterCaseSensitivity != FilterCaseSensitivity.CaseInsensitive)
                            return $"endswith({property}, '{strValue}')";
                        return $"endswith(tolower({property}), tolower('{strValue}'))";
                    case FilterOperator.Equals:
                        if (dataGrid.FilterCaseSensitivity != FilterCaseSensitivity.CaseInsensitive)
                            return $"{property} eq '{strValue}'";
                        return $"tolower({property}) eq tolower('{strValue}')";
                    case FilterOperator.NotEquals:
                        if (dataGrid.FilterCaseSensitivity != FilterCaseSensitivity.CaseInsensitive)
                            return $"{property} ne '{strValue}'";
                        return $"tolower({property}) ne tolower('{strValue}')";
                }

                // String operators not handled above fall through to the empty-string return.
                break;
            case nameof(UInt16):
            case nameof(UInt32):
            case nameof(UInt64):
            case nameof(Double):
            case nameof(Single):
            case nameof(Byte):
            case nameof(SByte):
            case nameof(Int16):
            case nameof(Int32):
            case nameof(Int64):
            case nameof(Decimal):
                // Numbers are written unquoted in their string form, for example Age ge 18.
                return $"{property} {ODataFilterOperators[filterOperator]} {strValue}";
            case nameof(Boolean):
                // The operator is ignored and the value is lower-cased, so True becomes Active eq
                // true.
                return $"{property} eq {strValue.ToLower()}";
            case nameof(DateTime):
            case nameof(DateTimeOffset):
                // The text is parsed, shifted to UTC and written with milliseconds and a Z suffix,
                // which is the form an OData DateTimeOffset literal takes.
                var date = DateTime.Parse(strValue, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
                return $"{property} {ODataFilterOperators[filterOperator]} {date:yyyy-MM-ddTHH:mm:ss.fffZ}";
            case nameof(Guid):
                // Guids are written unquoted, as OData Guid literals are.
                return $"{property} {ODataFilterOperators[filterOperator]} {strValue}";
        }

        return string.Empty;
    }

    /// <summary>
    /// True for operators that test the column itself, so a descriptor using one of them is kept
    /// even when it has no value.
    /// </summary>
    private static bool FilterValueCanBeNullOrEmpty(FilterOperator filter)
    {
        switch (filter)
        {
            case FilterOperator.IsNull:
            case FilterOperator.IsNotNull:
            case FilterOperator.IsEmpty:
            case FilterOperator.IsNotEmpty:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Looks up a top-level property of T by name. Key is its type with any Nullable&lt;&gt;
    /// removed, and Value tells whether it was nullable.
    /// </summary>
    private static KeyValuePair<Type, bool> GetTypeOfValue<T>(string property)
    {
        var info = typeof(T).GetProperty(property);
        var type = info.PropertyType;
        var nullableType = Nullable.GetUnderlyingType(type);

        return new KeyValuePair<Type, bool>(nullableType ?? type, nullableType != null);
    }

    /// <summary>
    /// Drops descriptors that have no property, and those whose value is null or empty unless the
    /// operator needs no value. The rest are split into date and non-date groups, and each group's
    /// clauses are joined with and. A group with no columns leaves its FilterStrings property null.
    /// </summary>
    public static FilterStrings ToODataFilterString<T>(this IEnumerable<FilterDescriptor> columns,
        RadzenDataGrid<T> dataGrid)
    {
        // validate if value is null or empty and if the filter operator is not null or empty
        columns = columns.Where(c => c.Property != null && (c.FilterValue != null && c.FilterValue is not "" || FilterValueCanBeNullOrEmpty(c.FilterOperator))).ToList();

        FilterStrings filterStrings = new FilterStrings();

        if (columns.Any())
        {
            List<string> dateTypes = new List<string>() { nameof(DateTime), nameof(DateTimeOffset) };
            // Both groups test the unwrapped type, so DateTime? columns go with the dates.
            var columnsWithoutDate = columns.Where(x => !dateTypes.Contains(GetTypeOfValue<T>(x.Property).Key.Name))
                .ToList();
            var columnsWithDate = columns.Where(x => dateTypes.Contains(GetTypeOfValue<T>(x.Property).Key.Name))
                .ToList();
            if (columnsWithoutDate.Count > 0)
            {
                filterStrings.FilterWithoutDate = AddFilterToString(columnsWithoutDate, dataGrid, "and");
            }

            if (columnsWithDate.Count > 0)
            {
                filterStrings.FilterDate = AddFilterToString(columnsWithDate, dataGrid, "and");
            }
        }

        return filterStrings;
    }

    /// <summary>
    /// Builds one clause per column and joins them with gridBooleanOperator. A column whose first
    /// value is empty is skipped unless its operator needs no value.
    /// </summary>
    private static string? AddFilterToString<T>(List<FilterDescriptor> columns, RadzenDataGrid<T> dataGrid,
        string gridBooleanOperator)
    {
        var filterFinalStrings = new List<string>();

        foreach (var column in columns)
        {
            // Values become strings through Convert.ChangeType; a null value gives null, which
            // counts as empty in the checks below.
            string? filterFinalString,
                property = column.Property.Replace('.', '/'),
                filter1String = (string)Convert.ChangeType(column.FilterValue, typeof(string)),
                filter2String = (string)Convert.ChangeType(column.SecondFilterValue, typeof(string));
           
            if (!string.IsNullOrEmpty(filter1String) || FilterValueCanBeNullOrEmpty(column.FilterOperator))
            {
                // Joins a column's two conditions. Any value other than And or Or makes this
                // switch expression throw.
                var columnBooleanOperator = column.LogicalFilterOperator switch
                {
                    LogicalFilterOperator.And => "and",
                    LogicalFilterOperator.Or => "or"
                };

                // For example, Price gt 5 or Price lt 2 becomes ((Price gt 5) or (Price lt 2));
                // with no second value it is only (Price gt 5).
                if (string.IsNullOrEmpty(filter2String))
                {
                    filterFinalString = $"({GetColumnODataFilter(dataGrid, column)})";
                }
                else
                {
                    filterFinalString =
                        $"(({GetColumnODataFilter(dataGrid, column)}) {columnBooleanOperator} ({GetColumnODataFilter(dataGrid, column, true)}))";
                }

                filterFinalStrings.Add(filterFinalString);
            }
        }

        // Clauses are combined as (A) and (B), and empty entries are left out of the join.
        return string.Join($" {gridBooleanOperator} ",
            filterFinalStrings.Where(i => !string.IsNullOrEmpty(i)));
    }

    /// <summary>
    /// Every existing filter on the same Property is dropped before the new one is appended, which
    /// leaves at most one filter per column. Filters is given a new list.
    /// </summary>
    public static void AddOrReplaceFilter(this LoadDataArgs args, FilterDescriptor filter)
    {
        //VALIDATE IF IS A FILTER FOR THE SAME COLUMN 
        var filterList = args.Filters.Where(x => x.Property != filter.Property).ToList();
        filterList.Add(filter);
        args.Filters = filterList;
    }

    public static void AddFilterIfNotExists(this LoadDataArgs args, FilterDescriptor filter)
    {
        // Filters is left untouched when any filter already targets this Property.
        var missing = args.Filters.All(x => x.Property != filter.Property);
        if (!missing) return;
        var filterList = args.Filters.ToList();
        filterList.Add(filter);
        args.Filters = filterList;
    }
}
