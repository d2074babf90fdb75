// Stand-in for GemBox.Spreadsheet over ClosedXML 0.95.4: only the members the program calls, in free mode (150 rows a sheet, 5 sheets a workbook).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace GemBox.Spreadsheet
{
    public enum CellValueType { Null, Int, Double, String, Bool, DateTime }

    public static class SpreadsheetInfo
    {
        internal const int MaxRows = 150, MaxSheets = 5;

        // No key unlocks anything here: the stand-in always works as the free mode does.
        public static void SetLicense(string serialKey) { }

        /// <summary>
        /// Hitting a limit throws an InvalidOperationException here. GemBox instead raises its
        /// SpreadsheetInfo.FreeLimitReached event and by default throws its own
        /// FreeLimitReachedException. This stub has no such event, so no other action can be
        /// chosen.
        /// </summary>
        internal static Exception FreeLimit(string what)
        {
            return new InvalidOperationException("Free limit is reached: " + what + " (the free mode allows at most "
                + MaxRows + " rows a sheet and " + MaxSheets + " sheets a workbook).");
        }
    }

    public sealed class ExcelFile
    {
        public ExcelWorksheetCollection Worksheets { get; private set; }

        public ExcelFile() { Worksheets = new ExcelWorksheetCollection(); }

        /// <summary>
        /// Only workbooks that ClosedXML can open are read, and only their cell values are kept.
        /// GemBox also loads formats such as XLS and CSV, and it keeps formulas and formatting.
        /// </summary>
        public static ExcelFile Load(string fileName)
        {
            if (!File.Exists(fileName))
                throw new FileNotFoundException("Could not find file '" + Path.GetFullPath(fileName) + "'.", fileName);
            var book = new ExcelFile();
            using (var xl = new XLWorkbook(fileName))
            {
                if (xl.Worksheets.Count > SpreadsheetInfo.MaxSheets)
                    throw SpreadsheetInfo.FreeLimit("'" + fileName + "' has " + xl.Worksheets.Count + " sheets");
                foreach (var xs in xl.Worksheets)
                {
                    var ws = book.Worksheets.Add(xs.Name);
                    foreach (var xc in xs.CellsUsed())
                    {
                        object v = ReadValue(xc);
                        if (v == null) continue;
                        int r = xc.Address.RowNumber - 1;
                        if (r >= SpreadsheetInfo.MaxRows)
                            throw SpreadsheetInfo.FreeLimit("sheet '" + xs.Name + "' of '" + fileName + "' has more than " + SpreadsheetInfo.MaxRows + " rows");
                        ws.Cells[r, xc.Address.ColumnNumber - 1].Value = v;
                    }
                }
            }
            return book;
        }

        static object ReadValue(IXLCell xc)
        {
            object v;
            try { v = xc.Value; } catch (Exception) { v = xc.CachedValue; }   // a formula ClosedXML cannot evaluate
            if (v is string && ((string)v).Length == 0) return null;
            if (v is TimeSpan) return ((TimeSpan)v).TotalDays;
            return v;
        }

        /// <summary>
        /// Only cell values are written, with no formulas or formatting, unlike GemBox, which saves
        /// the whole workbook.
        /// </summary>
        public void Save(string fileName)
        {
            using (var xl = new XLWorkbook())
            {
                foreach (var ws in Worksheets)
                {
                    var xs = xl.Worksheets.Add(ws.Name);
                    foreach (var cell in ws.UsedCells())
                    {
                        var xc = xs.Cell(cell.Row + 1, cell.Column + 1);
                        object v = cell.Value;
                        switch (cell.ValueType)
                        {
                            case CellValueType.String: xc.SetValue(Convert.ToString(v)); break;
                            case CellValueType.Int:
                            case CellValueType.Double: xc.SetValue(Convert.ToDouble(v)); break;
                            case CellValueType.Bool: xc.SetValue((bool)v); break;
                            case CellValueType.DateTime: xc.SetValue((DateTime)v); break;
                        }
                    }
                }
                xl.SaveAs(fileName);
            }
        }
    }

    public sealed class ExcelWorksheetCollection : IEnumerable<ExcelWorksheet>
    {
        readonly List<ExcelWorksheet> sheets = new List<ExcelWorksheet>();

        public ExcelWorksheet this[int index] { get { return sheets[index]; } }

        public ExcelWorksheet this[string name]
        {
            get
            {
                var ws = sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                if (ws == null) throw new ArgumentException("No worksheet is named '" + name + "'.");
                return ws;
            }
        }

        public ExcelWorksheet Add(string name)
        {
            if (sheets.Count >= SpreadsheetInfo.MaxSheets)
                throw SpreadsheetInfo.FreeLimit("cannot add sheet '" + name + "', the workbook already has " + sheets.Count);
            var ws = new ExcelWorksheet(name);
            sheets.Add(ws);
            return ws;
        }

        public IEnumerator<ExcelWorksheet> GetEnumerator() { return sheets.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class ExcelWorksheet
    {
        readonly Dictionary<long, ExcelCell> cells = new Dictionary<long, ExcelCell>();

        public string Name { get; private set; }
        public CellRange Cells { get; private set; }

        internal ExcelWorksheet(string name) { Name = name; Cells = new CellRange(this); }

        internal ExcelCell Cell(int row, int column)
        {
            if (row < 0 || column < 0) throw new ArgumentOutOfRangeException(row < 0 ? "row" : "column");
            long key = ((long)row << 20) | (uint)column;
            ExcelCell cell;
            if (!cells.TryGetValue(key, out cell)) cells[key] = cell = new ExcelCell(row, column);
            return cell;
        }

        internal IEnumerable<ExcelCell> UsedCells() { return cells.Values.Where(c => c.Value != null); }

        // Rows 0 up to the last used one, empty ones in between included.
        public IEnumerable<ExcelRow> Rows
        {
            get
            {
                int last = UsedCells().Select(c => c.Row).DefaultIfEmpty(-1).Max();
                for (int r = 0; r <= last; r++) yield return new ExcelRow(this, r);
            }
        }
    }

    public sealed class CellRange
    {
        readonly ExcelWorksheet sheet;
        internal CellRange(ExcelWorksheet sheet) { this.sheet = sheet; }
        public ExcelCell this[int row, int column] { get { return sheet.Cell(row, column); } }
    }

    public sealed class ExcelRow
    {
        readonly ExcelWorksheet sheet;
        public int Index { get; private set; }

        internal ExcelRow(ExcelWorksheet sheet, int index) { this.sheet = sheet; Index = index; }

        // Cells 0 up to the row's last used one; empty ones have ValueType Null and Value null.
        public IEnumerable<ExcelCell> AllocatedCells
        {
            get
            {
                int last = sheet.UsedCells().Where(c => c.Row == Index).Select(c => c.Column).DefaultIfEmpty(-1).Max();
                for (int c = 0; c <= last; c++) yield return sheet.Cell(Index, c);
            }
        }
    }

    public sealed class ExcelCell
    {
        object value;
        internal readonly int Row, Column;

        internal ExcelCell(int row, int column) { Row = row; Column = column; }

        public object Value
        {
            get { return value; }
            set
            {
                if (value != null && Row >= SpreadsheetInfo.MaxRows)
                    throw SpreadsheetInfo.FreeLimit("cannot write row " + (Row + 1));
                this.value = value;
            }
        }

        public CellValueType ValueType
        {
            get
            {
                if (value == null) return CellValueType.Null;
                if (value is int || value is long || value is short || value is byte) return CellValueType.Int;
                if (value is double || value is float || value is decimal) return CellValueType.Double;
                if (value is bool) return CellValueType.Bool;
                if (value is DateTime) return CellValueType.DateTime;
                return CellValueType.String;
            }
        }
    }
}
