/*
 * Runs ConsolidateData on small order sheets against a bill table and checks two results: the FS05
 * flag on every row of ABPOS_MAT and ABPOS_EXT, and the bool it hands back through its first
 * argument.
 */
using System.Data;
using System.Linq;
using Xunit;

namespace RENRATIA.Tests
{
    /// <summary>
    /// Load Excel's rules, called by reflection because LoadExcelData reads fixed Windows folders.
    /// </summary>
    public class CheckTests
    {
        /// <summary>
        /// Every style gets order AB-000123, variant 1 and colour BLUE, with FS05 blank on
        /// ABPOS_MAT and N on ABPOS_EXT, so each Y afterwards was set by ConsolidateData; with no
        /// styles the loop never runs and the DataSet has no tables.
        /// </summary>
        static DataSet Sheet(params string[] styles)
        {
            var src = new DataSet();
            foreach (string style in styles)
            {
                Db.Row(src, "ABPOS_MAT", "ABPAUFKRS ABPAUFLFD ABPART ABPVAR ABPFARBE FS05", "AB", "000123", style, "1", "BLUE", "");
                Db.Row(src, "ABPOS_EXT", "ABPAUFKRS ABPAUFLFD ABPART FS05", "AB", "000123", style, "N");
            }
            return src;
        }

        [Fact]
        public void ConsolidateData_marks_styles_with_and_without_a_bill_and_fails()
        {
            var db = new Db("check");
            var bill = new DataSet();
            // The style is padded with trailing blanks like a fixed-width key, yet the sheet's
            // unpadded TS1001 is expected to find it.
            Db.Row(bill, "FSSTUELI", "FSSMANDANT FSSART FSSMATKZ", "00", "TS1001              ", "F");
            db.Write(bill);

            // The bool is passed by reference, so reflection writes its new value back into args;
            // that is why args[0] is read after the call.
            var args = new object[] { true, Sheet("TS1001", "TS1001", "TS2002"), "FSAB1.xls" };
            var result = (DataSet)Db.Call(db.Data(), "ConsolidateData", args);

            Assert.Equal(new[] { "Y", "Y", "N" }, result.Tables["ABPOS_MAT"].Rows.Cast<DataRow>().Select(r => r["FS05"].ToString()));
            Assert.Equal(new[] { "Y", "Y", "N" }, result.Tables["ABPOS_EXT"].Rows.Cast<DataRow>().Select(r => r["FS05"].ToString()));
            Assert.False((bool)args[0]);

            // With every style of the sheet in the bill, the check passes.
            args = new object[] { true, Sheet("TS1001"), "FSAB2.xls" };
            Db.Call(db.Data(), "ConsolidateData", args);
            Assert.True((bool)args[0]);
        }

        [Fact]
        public void ConsolidateData_fails_a_workbook_without_order_rows_or_whose_check_breaks()
        {
            var db = new Db("check_empty");
            var args = new object[] { true, Sheet(), "FSAB3.xls" };
            Db.Call(db.Data(), "ConsolidateData", args);
            Assert.False((bool)args[0]);

            // No ABPOS_EXT sheet and no quantity yet, so no lines: the check of a style with a bill breaks.
            var bill = new DataSet();
            Db.Row(bill, "FSSTUELI", "FSSMANDANT FSSART", "00", "TS1001");
            db.Write(bill);
            DataSet sheet = Sheet("TS1001");
            sheet.Tables.Remove("ABPOS_EXT");
            args = new object[] { true, sheet, "FSAB4.xls" };
            Db.Call(db.Data(), "ConsolidateData", args);
            Assert.False((bool)args[0]);
        }
    }
}
