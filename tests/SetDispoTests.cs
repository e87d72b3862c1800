/*
 * Builds an Excel 97 settings workbook in the Report\Interface folder under the application path,
 * reads it with ResetSetDispo and checks that LoadSetDispo gives the same data back. A second test
 * hands a table to SaveSetDispo and reads DATADISPO.XML from that same folder. The workbook must
 * be written before the data class reads it, and it is deleted at the end so the empty case can be
 * checked.
 */
using System.Data;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using ReflectionStudio.Core;
using Xunit;

namespace RENRATIA.Tests
{
    /// <summary>
    /// The settings workbook, at the very paths the data class builds under the program folder.
    /// </summary>
    public class SetDispoTests
    {
        static string Interface(string name)
        {
            return Path.Combine(PathHelper.ApplicationPath, @"Report\Interface\" + name);
        }

        /// <summary>
        /// Fills rows from index 0. A double becomes a numeric cell and anything else is cast to
        /// string, so any other type throws InvalidCastException.
        /// </summary>
        static void Sheet(IWorkbook book, string name, params object[][] rows)
        {
            ISheet sheet = book.CreateSheet(name);
            for (int r = 0; r < rows.Length; r++)
            {
                IRow row = sheet.CreateRow(r);
                for (int c = 0; c < rows[r].Length; c++)
                {
                    ICell cell = row.CreateCell(c);
                    if (rows[r][c] is double) cell.SetCellValue((double)rows[r][c]);
                    else cell.SetCellValue((string)rows[r][c]);
                }
            }
        }

        [Fact]
        public void ResetSetDispo_reads_every_sheet_and_LoadSetDispo_reads_it_back()
        {
            var book = new HSSFWorkbook();
            Sheet(book, "MACHINES", new object[] { "MACHINE", "LINE" }, new object[] { "机器", "线" },
                new object[] { "M01", "A" }, new object[] { "M02", "B" });
            // The blank third header cell and the blank fourth row are the cases the test expects
            // the reader to stop at or skip.
            Sheet(book, "SHIFTS", new object[] { "SHIFT", "HOURS", "", "NOTE" }, new object[] { "班次", "小时" },
                new object[] { "1", 8.0 }, new object[] { "", "" }, new object[] { "2", 7.5 });
            using (FileStream file = File.Create(Interface("PRODSETUP.xls"))) book.Write(file);

            var data = new Db("dispo").Data();
            DataSet dispo = data.ResetSetDispo();

            Assert.Equal(new[] { "M01 A", "M02 B" }, dispo.Tables["MACHINES"].Rows.Cast<DataRow>().Select(r => r[0] + " " + r[1]));
            // NOTE follows a blank header cell, so the expected columns end at HOURS.
            Assert.Equal(new[] { "SHIFT", "HOURS" }, dispo.Tables["SHIFTS"].Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // The numeric 8.0 is expected back as the text "8", and the blank row is not expected
            // at all.
            Assert.Equal(new[] { "1 8", "2 7.5" }, dispo.Tables["SHIFTS"].Rows.Cast<DataRow>().Select(r => r[0] + " " + r[1]));
            // Equal XML means LoadSetDispo returns what ResetSetDispo kept.
            Assert.Equal(dispo.GetXml(), data.LoadSetDispo().GetXml());

            File.Delete(Interface("PRODSETUP.xls"));
            // Without the workbook, the reset is expected to return an empty DataSet rather than
            // throw.
            Assert.Empty(data.ResetSetDispo().Tables);
        }

        [Fact]
        public void SaveSetDispo_writes_its_table_to_DATADISPO()
        {
            var table = new DataTable("DISPO");
            table.Columns.Add("MACHINE");
            table.Rows.Add("M01");
            new Db("dispo_save").Data().SaveSetDispo(table);

            var saved = new DataSet();
            saved.ReadXml(Interface("DATADISPO.XML"));
            Assert.Equal("M01", saved.Tables["DISPO"].Rows[0]["MACHINE"]);
        }
    }
}
