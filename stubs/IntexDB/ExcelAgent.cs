// Stand-in for the Excel agent ExcelX.ExcelLib.ExcelAgent, which drove Excel itself: the workbook
// work is handed to NPOI (.xls and .xlsx). There is no Excel process here.
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using NPOI.SS.UserModel;

namespace ExcelX.ExcelLib
{
    public class ExcelAgent : IDisposable
    {
        private string file;
        private IWorkbook book;
        private ISheet sheet;

        public ExcelAgent(string file)
        {
            Open(file);
        }

        private void Open(string file)
        {
            this.file = file;
            using (FileStream stream = File.OpenRead(file))
                book = WorkbookFactory.Create(stream);
            sheet = book.GetSheetAt(0);
        }

        private static string Text(ICell cell)
        {
            if (cell == null) return "";
            CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            switch (type)
            {
                case CellType.Numeric: return cell.NumericCellValue.ToString(CultureInfo.InvariantCulture);
                case CellType.String: return cell.StringCellValue;
                case CellType.Boolean: return cell.BooleanCellValue ? "TRUE" : "FALSE";
                default: return "";
            }
        }

        /// <summary>
        /// Opens file as this agent's workbook and returns one string table per sheet (just sheet when
        /// not blank), named after it: column names from row 1 up to the first blank cell and at most
        /// limit columns, row 2 a caption row, data from row 3; empty rows are skipped.
        /// </summary>
        public DataSet LoadDataTableDef(string file, string sheet, int limit)
        {
            Open(file);
            var result = new DataSet();
            for (int i = 0; i < book.NumberOfSheets; i++)
            {
                ISheet current = book.GetSheetAt(i);
                if (!string.IsNullOrWhiteSpace(sheet) && current.SheetName != sheet) continue;
                DataTable table = result.Tables.Add(current.SheetName);
                IRow header = current.GetRow(0);
                for (int c = 0; header != null && c < limit && Text(header.GetCell(c)) != ""; c++)
                    table.Columns.Add(Text(header.GetCell(c)), typeof(string));
                for (int r = 2; r <= current.LastRowNum; r++)
                {
                    IRow row = current.GetRow(r);
                    if (row == null) continue;
                    object[] values = table.Columns.Cast<DataColumn>().Select(c => (object)Text(row.GetCell(c.Ordinal))).ToArray();
                    if (values.Any(v => (string)v != "")) table.Rows.Add(values);
                }
            }
            return result;
        }

        public void SetCurrentSheet(string name)
        {
            if (book != null) sheet = book.GetSheet(name);
        }

        /// <summary>
        /// Writes the table's rows into the current sheet from the 1-based cell (row, col), each value
        /// under the row-1 header of its column; a column with no header is left out.
        /// </summary>
        public void DataTableToExcel(DataTable table, int row, int col)
        {
            if (sheet == null) return;
            IRow header = sheet.GetRow(0);
            for (int c = col - 1; header != null && c < header.LastCellNum; c++)
            {
                string name = Text(header.GetCell(c));
                if (name == "" || !table.Columns.Contains(name)) continue;
                for (int r = 0; r < table.Rows.Count; r++)
                {
                    IRow target = sheet.GetRow(row - 1 + r) ?? sheet.CreateRow(row - 1 + r);
                    (target.GetCell(c) ?? target.CreateCell(c)).SetCellValue(table.Rows[r][name].ToString());
                }
            }
        }

        /// <summary>
        /// Writes the open workbook back to its file, or to fileName when that is not blank; does
        /// nothing once closed.
        /// </summary>
        public void Save(string fileName)
        {
            if (book == null) return;
            using (FileStream stream = File.Create(string.IsNullOrEmpty(fileName) ? file : fileName))
                book.Write(stream);
        }

        public void Close()
        {
            if (book != null) book.Close();
            book = null;
            sheet = null;
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Nothing to end: NPOI starts no Excel process.
        /// </summary>
        public void KillExcelProcess()
        {
        }
    }
}
