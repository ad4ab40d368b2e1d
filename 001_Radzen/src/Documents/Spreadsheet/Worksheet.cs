namespace Radzen.Documents.Spreadsheet
{
    /// <summary>
    /// A sheet of cells that axis dependencies refer to.
    /// </summary>
    public class Worksheet
    {
    }

    /// <summary>
    /// A cell of a worksheet.
    /// </summary>
    public class Cell
    {
    }

    /// <summary>
    /// The zero-based address of a cell.
    /// </summary>
    public readonly record struct CellRef(int Row, int Column);

    /// <summary>
    /// Whether a range spans whole columns or whole rows.
    /// </summary>
    public enum RangeKind
    {
        Columns,
        Rows
    }
}
