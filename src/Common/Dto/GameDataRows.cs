/*
 * Represents rows of game-data tables as objects whose public string properties are the cells, and
 * turns lists of them into delimited text. GameDataDto supplies all shared behaviour through
 * reflection: GetCSVInstance makes a blank row of the same concrete type, Clone copies a row, and
 * ConvertToCsv writes one line per row from whatever properties that row's runtime type has. The
 * thirty derived classes differ only in how many Column properties they declare, from one to
 * thirty, each starting as an empty string. Because ConvertToCsv reads each row's own properties,
 * a row's class decides how many fields its line has.
 */
using System.Text;

namespace Common.Dto.ControPanel.GameData;

/// <summary>
/// One row of a game-data table as CSV cells.
/// </summary>
public interface ICSVFile : ICloneable
{
    /// <summary>
    /// Gives a fresh row of the receiver's kind; GameDataDto's version builds one of the same
    /// concrete class with every cell at its initial value.
    /// </summary>
    ICSVFile GetCSVInstance();

    /// <summary>
    /// Takes the rows as a parameter rather than writing the receiver, so any row can write a whole
    /// list, including rows of other implementing types.
    /// </summary>
    StringBuilder ConvertToCsv(List<ICSVFile> rows, string delimiter);
}

/// <summary>
/// A row of a table with a fixed number of string cells: the public properties of the derived
/// class, in their order.
/// </summary>
public abstract class GameDataDto : ICSVFile
{
    /// <summary>
    /// GetType() returns the runtime derived class, never the abstract base, so
    /// Activator.CreateInstance calls that class's implicit parameterless constructor; the new
    /// row's cells are all "" from the property initializers, not copies of this row's values. A
    /// derived class given only constructors with parameters would make this call throw
    /// MissingMethodException.
    /// </summary>
    public ICSVFile GetCSVInstance() => (ICSVFile)Activator.CreateInstance(GetType());

    /// <summary>
    /// Every row as one line of its cells joined by the delimiter.
    /// </summary>
    public StringBuilder ConvertToCsv(List<ICSVFile> rows, string delimiter)
    {
        // An empty rows list leaves this builder untouched, so the method returns a builder of
        // length zero rather than null.
        var csv = new StringBuilder();
        foreach (var row in rows)
        {
            // Each row is reflected on separately, so a list mixing widths yields lines with
            // different numbers of fields. string.Join puts the delimiter only between values and
            // writes a null cell as an empty field; cells are not quoted or escaped. Example: a
            // GameDataDtoWithThreeParameters with cells "Id", "5", "" and delimiter "," gives
            // "Id,5," followed by the newline from AppendLine. Any public property added to a row
            // class becomes another field.
            csv.AppendLine(string.Join(delimiter, row.GetType().GetProperties().Select(p => p.GetValue(row))));
        }

        // The builder is returned as is; every line, the last one included, ends with the newline
        // that AppendLine adds.
        return csv;
    }

    /// <summary>
    /// MemberwiseClone copies the cell references into a new object of the same concrete class.
    /// Because every cell is an immutable string, assigning a cell on the copy leaves the original
    /// row unchanged; a mutable reference-type property added later would instead be shared by
    /// both.
    /// </summary>
    public object Clone() => MemberwiseClone();
}

/// <summary>
/// A row of one cell; its lines contain no delimiter at all, so ConvertToCsv writes just the cell's
/// text, or an empty line for a blank row.
/// </summary>
public class GameDataDtoWithOneParameter : GameDataDto
{
    /// <summary>
    /// Starts as "" rather than null, so a row made by GetCSVInstance writes an empty field here.
    /// </summary>
    public string Column1 { get; set; } = "";
}

/// <summary>
/// A row of two cells; a blank row from GetCSVInstance gives a line that is only the delimiter, for
/// example ",".
/// </summary>
public class GameDataDtoWithTwoParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
}

/// <summary>
/// A row of three cells; with delimiter ";" and cells "a", "", "c" the line is "a;;c", keeping the
/// empty middle field in place.
/// </summary>
public class GameDataDtoWithThreeParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
}

/// <summary>
/// A row of four cells, so each of its lines has three delimiters placed between the cells.
/// </summary>
public class GameDataDtoWithFourParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
}

/// <summary>
/// A row of five cells; Clone followed by setting Column5 on the copy gives a second row whose line
/// differs from the first in one field only.
/// </summary>
public class GameDataDtoWithFiveParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
}

/// <summary>
/// A row of six cells; a fresh blank row has six empty fields, so with delimiter "," its line is
/// five commas.
/// </summary>
public class GameDataDtoWithSixParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
}

/// <summary>
/// A row of seven cells; ConvertToCsv joins seven values, so its line has six delimiters between
/// them.
/// </summary>
public class GameDataDtoWithSevenParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
}

/// <summary>
/// A row of eight cells; every property defaults to "", so a field comes out null-free unless a
/// caller assigns null, which string.Join also writes as empty.
/// </summary>
public class GameDataDtoWithEightParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
}

/// <summary>
/// A row of nine cells; in one list with an eight-cell row it gives lines of nine and eight fields,
/// since width is read per row.
/// </summary>
public class GameDataDtoWithNineParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
}

/// <summary>
/// A row of ten cells; GetCSVInstance on an instance of this class returns another
/// GameDataDtoWithTenParameters, not a row of the base type.
/// </summary>
public class GameDataDtoWithTenParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
}

/// <summary>
/// A row of eleven cells; with a two-character delimiter such as ", " a blank row writes ten copies
/// of it, twenty characters in all.
/// </summary>
public class GameDataDtoWithElevenParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
}

/// <summary>
/// A row of twelve cells; two such rows in a list give two lines, each ending with a newline, and
/// no header line is added.
/// </summary>
public class GameDataDtoWithTwelveParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
    public string Column12 { get; set; } = "";
}

/// <summary>
/// A row of thirteen cells; property names never reach the output, only their values, so renaming a
/// Column property leaves the written text the same.
/// </summary>
public class GameDataDtoWithThirteenParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
    public string Column12 { get; set; } = "";
    public string Column13 { get; set; } = "";
}

/// <summary>
/// A row of fourteen cells; only public properties are read, so a private or protected helper added
/// here would not become a field.
/// </summary>
public class GameDataDtoWithFourteenParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
    public string Column12 { get; set; } = "";
    public string Column13 { get; set; } = "";
    public string Column14 { get; set; } = "";
}

/// <summary>
/// A row of fifteen cells, written as fifteen fields with fourteen delimiters between them.
/// </summary>
public class GameDataDtoWithFifteenParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
    public string Column12 { get; set; } = "";
    public string Column13 { get; set; } = "";
    public string Column14 { get; set; } = "";
    public string Column15 { get; set; } = "";
}

/// <summary>
/// A row of sixteen cells; Clone copies all sixteen string references in one step, with no
/// per-property code.
/// </summary>
public class GameDataDtoWithSixteenParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
    public string Column12 { get; set; } = "";
    public string Column13 { get; set; } = "";
    public string Column14 { get; set; } = "";
    public string Column15 { get; set; } = "";
    public string Column16 { get; set; } = "";
}

/// <summary>
/// A row of seventeen cells; a public field, as opposed to a property, declared here would be
/// skipped, since ConvertToCsv reads properties only.
/// </summary>
public class GameDataDtoWithSeventeenParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
    public string Column12 { get; set; } = "";
    public string Column13 { get; set; } = "";
    public string Column14 { get; set; } = "";
    public string Column15 { get; set; } = "";
    public string Column16 { get; set; } = "";
    public string Column17 { get; set; } = "";
}

/// <summary>
/// A row of eighteen cells; with a tab as delimiter its line holds seventeen tabs between the
/// values.
/// </summary>
public class GameDataDtoWithEighteenParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
    public string Column12 { get; set; } = "";
    public string Column13 { get; set; } = "";
    public string Column14 { get; set; } = "";
    public string Column15 { get; set; } = "";
    public string Column16 { get; set; } = "";
    public string Column17 { get; set; } = "";
    public string Column18 { get; set; } = "";
}

/// <summary>
/// A row of nineteen cells; like every row class here it derives straight from GameDataDto, not
/// from the eighteen-cell class, so a cast between widths fails.
/// </summary>
public class GameDataDtoWithNineteenParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
    public string Column12 { get; set; } = "";
    public string Column13 { get; set; } = "";
    public string Column14 { get; set; } = "";
    public string Column15 { get; set; } = "";
    public string Column16 { get; set; } = "";
    public string Column17 { get; set; } = "";
    public string Column18 { get; set; } = "";
    public string Column19 { get; set; } = "";
}

/// <summary>
/// A row of twenty cells; a fresh row writes nineteen delimiters and nothing else, for example
/// nineteen commas.
/// </summary>
public class GameDataDtoWithTwentyParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
    public string Column12 { get; set; } = "";
    public string Column13 { get; set; } = "";
    public string Column14 { get; set; } = "";
    public string Column15 { get; set; } = "";
    public string Column16 { get; set; } = "";
    public string Column17 { get; set; } = "";
    public string Column18 { get; set; } = "";
    public string Column19 { get; set; } = "";
    public string Column20 { get; set; } = "";
}

/// <summary>
/// A row of twenty-one cells; reflection reads all twenty-one values each time the row is written,
/// so ConvertToCsv's work grows with both row count and width.
/// </summary>
public class GameDataDtoWithTwentyOneParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
    public string Column12 { get; set; } = "";
    public string Column13 { get; set; } = "";
    public string Column14 { get; set; } = "";
    public string Column15 { get; set; } = "";
    public string Column16 { get; set; } = "";
    public string Column17 { get; set; } = "";
    public string Column18 { get; set; } = "";
    public string Column19 { get; set; } = "";
    public string Column20 { get; set; } = "";
    public string Column21 { get; set; } = "";
}

/// <summary>
/// A row of twenty-two cells; GetCSVInstance and Clone both keep this width, the first with blank
/// cells and the second with this row's values.
/// </summary>
public class GameDataDtoWithTwentyTwoParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
    public string Column12 { get; set; } = "";
    public string Column13 { get; set; } = "";
    public string Column14 { get; set; } = "";
    public string Column15 { get; set; } = "";
    public string Column16 { get; set; } = "";
    public string Column17 { get; set; } = "";
    public string Column18 { get; set; } = "";
    public string Column19 { get; set; } = "";
    public string Column20 { get; set; } = "";
    public string Column21 { get; set; } = "";
    public string Column22 { get; set; } = "";
}

/// <summary>
/// A row of twenty-three cells; with delimiter "," and every cell blank its line is twenty-two
/// commas.
/// </summary>
public class GameDataDtoWithTwentyThreeParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
    public string Column12 { get; set; } = "";
    public string Column13 { get; set; } = "";
    public string Column14 { get; set; } = "";
    public string Column15 { get; set; } = "";
    public string Column16 { get; set; } = "";
    public string Column17 { get; set; } = "";
    public string Column18 { get; set; } = "";
    public string Column19 { get; set; } = "";
    public string Column20 { get; set; } = "";
    public string Column21 { get; set; } = "";
    public string Column22 { get; set; } = "";
    public string Column23 { get; set; } = "";
}

/// <summary>
/// A row of twenty-four cells; every cell is a string, so numbers, dates and flags of a table are
/// held and written as text as they stand.
/// </summary>
public class GameDataDtoWithTwentyFourParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
    public string Column12 { get; set; } = "";
    public string Column13 { get; set; } = "";
    public string Column14 { get; set; } = "";
    public string Column15 { get; set; } = "";
    public string Column16 { get; set; } = "";
    public string Column17 { get; set; } = "";
    public string Column18 { get; set; } = "";
    public string Column19 { get; set; } = "";
    public string Column20 { get; set; } = "";
    public string Column21 { get; set; } = "";
    public string Column22 { get; set; } = "";
    public string Column23 { get; set; } = "";
    public string Column24 { get; set; } = "";
}

/// <summary>
/// A row of twenty-five cells, written as one line of twenty-five fields joined by twenty-four
/// delimiters.
/// </summary>
public class GameDataDtoWithTwentyFiveParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
    public string Column12 { get; set; } = "";
    public string Column13 { get; set; } = "";
    public string Column14 { get; set; } = "";
    public string Column15 { get; set; } = "";
    public string Column16 { get; set; } = "";
    public string Column17 { get; set; } = "";
    public string Column18 { get; set; } = "";
    public string Column19 { get; set; } = "";
    public string Column20 { get; set; } = "";
    public string Column21 { get; set; } = "";
    public string Column22 { get; set; } = "";
    public string Column23 { get; set; } = "";
    public string Column24 { get; set; } = "";
    public string Column25 { get; set; } = "";
}

/// <summary>
/// A row of twenty-six cells; a class derived from this one that declares more public properties
/// would write them as extra fields on the same line.
/// </summary>
public class GameDataDtoWithTwentySixParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
    public string Column12 { get; set; } = "";
    public string Column13 { get; set; } = "";
    public string Column14 { get; set; } = "";
    public string Column15 { get; set; } = "";
    public string Column16 { get; set; } = "";
    public string Column17 { get; set; } = "";
    public string Column18 { get; set; } = "";
    public string Column19 { get; set; } = "";
    public string Column20 { get; set; } = "";
    public string Column21 { get; set; } = "";
    public string Column22 { get; set; } = "";
    public string Column23 { get; set; } = "";
    public string Column24 { get; set; } = "";
    public string Column25 { get; set; } = "";
    public string Column26 { get; set; } = "";
}

/// <summary>
/// A row of twenty-seven cells; its property initializers run in the parameterless constructor, so
/// both new and Activator.CreateInstance give all twenty-seven cells as empty strings.
/// </summary>
public class GameDataDtoWithTwentySevenParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
    public string Column12 { get; set; } = "";
    public string Column13 { get; set; } = "";
    public string Column14 { get; set; } = "";
    public string Column15 { get; set; } = "";
    public string Column16 { get; set; } = "";
    public string Column17 { get; set; } = "";
    public string Column18 { get; set; } = "";
    public string Column19 { get; set; } = "";
    public string Column20 { get; set; } = "";
    public string Column21 { get; set; } = "";
    public string Column22 { get; set; } = "";
    public string Column23 { get; set; } = "";
    public string Column24 { get; set; } = "";
    public string Column25 { get; set; } = "";
    public string Column26 { get; set; } = "";
    public string Column27 { get; set; } = "";
}

/// <summary>
/// A row of twenty-eight cells; writing a list of three such rows gives three lines with
/// twenty-seven delimiters each, eighty-one in all.
/// </summary>
public class GameDataDtoWithTwentyEightParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
    public string Column12 { get; set; } = "";
    public string Column13 { get; set; } = "";
    public string Column14 { get; set; } = "";
    public string Column15 { get; set; } = "";
    public string Column16 { get; set; } = "";
    public string Column17 { get; set; } = "";
    public string Column18 { get; set; } = "";
    public string Column19 { get; set; } = "";
    public string Column20 { get; set; } = "";
    public string Column21 { get; set; } = "";
    public string Column22 { get; set; } = "";
    public string Column23 { get; set; } = "";
    public string Column24 { get; set; } = "";
    public string Column25 { get; set; } = "";
    public string Column26 { get; set; } = "";
    public string Column27 { get; set; } = "";
    public string Column28 { get; set; } = "";
}

/// <summary>
/// A row of twenty-nine cells; it adds no behaviour and relies on GameDataDto for creation, copying
/// and output.
/// </summary>
public class GameDataDtoWithTwentyNineParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
    public string Column12 { get; set; } = "";
    public string Column13 { get; set; } = "";
    public string Column14 { get; set; } = "";
    public string Column15 { get; set; } = "";
    public string Column16 { get; set; } = "";
    public string Column17 { get; set; } = "";
    public string Column18 { get; set; } = "";
    public string Column19 { get; set; } = "";
    public string Column20 { get; set; } = "";
    public string Column21 { get; set; } = "";
    public string Column22 { get; set; } = "";
    public string Column23 { get; set; } = "";
    public string Column24 { get; set; } = "";
    public string Column25 { get; set; } = "";
    public string Column26 { get; set; } = "";
    public string Column27 { get; set; } = "";
    public string Column28 { get; set; } = "";
    public string Column29 { get; set; } = "";
}

/// <summary>
/// The widest of these rows: thirty cells, joined on its line by twenty-nine delimiters.
/// </summary>
public class GameDataDtoWithThirtyParameters : GameDataDto
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public string Column4 { get; set; } = "";
    public string Column5 { get; set; } = "";
    public string Column6 { get; set; } = "";
    public string Column7 { get; set; } = "";
    public string Column8 { get; set; } = "";
    public string Column9 { get; set; } = "";
    public string Column10 { get; set; } = "";
    public string Column11 { get; set; } = "";
    public string Column12 { get; set; } = "";
    public string Column13 { get; set; } = "";
    public string Column14 { get; set; } = "";
    public string Column15 { get; set; } = "";
    public string Column16 { get; set; } = "";
    public string Column17 { get; set; } = "";
    public string Column18 { get; set; } = "";
    public string Column19 { get; set; } = "";
    public string Column20 { get; set; } = "";
    public string Column21 { get; set; } = "";
    public string Column22 { get; set; } = "";
    public string Column23 { get; set; } = "";
    public string Column24 { get; set; } = "";
    public string Column25 { get; set; } = "";
    public string Column26 { get; set; } = "";
    public string Column27 { get; set; } = "";
    public string Column28 { get; set; } = "";
    public string Column29 { get; set; } = "";
    public string Column30 { get; set; } = "";
}
