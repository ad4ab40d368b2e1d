namespace Radzen.Documents.Spreadsheet
{
    /// <summary>
    /// A cached dependency on a whole-column or whole-row range of a worksheet.
    /// </summary>
    sealed class AxisDependency
    {
        public AxisDependency(Worksheet worksheet, RangeKind kind, int start, int end, Cell dependent)
        {
            this.kind = kind;
            this.start = start;
            this.end = end;
            
            Worksheet = worksheet;
            Dependent = dependent;
        }

        RangeKind kind;
        int start;
        int end;

        /// <summary>
        /// Gets the worksheet containing the dependency.
        /// </summary>
        public Worksheet Worksheet { get; }

        /// <summary>
        /// Gets the cell that depends on the axis range.
        /// </summary>
        public Cell Dependent { get; }

        /// <summary>
        /// Returns true when the dependency covers the supplied cell.
        /// </summary>
        public bool Contains(CellRef address)
        {
            // Any kind other than Columns is read as a row range, so only the matching coordinate
            // is tested and the other is ignored.
            var index = kind == RangeKind.Columns
                ? address.Column
                : address.Row;

            // Both bounds are inclusive, so a single column or row has start equal to end; start
            // 2, end 4 covers indexes 2, 3 and 4.
            return index >= start && index <= end;
        }
    }
}
