/*
 * Builds a small database holding one style's bill and a two-step routing, then feeds order lines
 * and the shipped mapping through ConvertToIntex and checks the order records it returns. It also
 * checks that a bill without fabric fails, and how ConvertToLine turns size columns into numbered
 * lines.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using INTEX.DataBase;
using WPFExcelReport;
using Xunit;

namespace RENRATIA.Tests
{
    /// <summary>
    /// Save to the ERP's conversion, with the shipped mapping file.
    /// </summary>
    public class ConvertTests
    {
        const string Bill = "FSSMANDANT FSSART FSSVAR FSSFARBE FSSGROE FSSAUFM FSSVERP FSSPOSTYP FSSPOS FSSMATKZ FSSMART FSSMVAR FSSMFARBE FSSMGROE FSSVERBR FSSVBME FSSVBFKT FSSVERL";
        const string Line = "ABPMANDANT ABPAUFKRS ABPAUFLFD ABPAUFPOS ABPART ABPVAR ABPFARBE ABPGROE ABPSOLLMENGE7 ABPANRKR ABPALFDNR FS05";

        /// <summary>
        /// The shipped mapping, read as RENRATIA.ResetSetInterface reads it.
        /// </summary>
        static DataSet Mapping()
        {
            // Starting from SETINTEXDB keeps its FSSTUELI and FSFARBEN tables, and the file's
            // tables are merged in beside them; ReadXml throws when the file is missing from
            // Report/Interface in the output folder.
            var map = new SETINTEXDB();
            var file = new DataSet();
            file.ReadXml(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Report", "Interface", "FSABMAPINTEX.XML"));
            map.Merge(file);
            return map;
        }

        static void BillRow(DataSet db, string colour, string postyp, string pos, string matkz, string material)
        {
            // The material colour is WHITE when the bill colour is blank and the bill colour
            // otherwise, so a '*' row keeps '*'; the consumption columns are the same on every
            // row.
            Db.Row(db, "FSSTUELI", Bill, "00", "TS1001", "1", colour, "", "", "", postyp, pos, matkz, material, "1",
                colour == "" ? "WHITE" : colour, "", "1500000", "KG", "1", "300");
        }

        static Db Database(string name, bool withFabric)
        {
            var db = new Db(name);
            var content = new DataSet();
            // Fabric F at 010 with colour '*' only when asked, a colourless label at 020, a
            // GREEN-only label at 030, a T row at 040 and a G row at 050; of the two routing
            // steps, only 020 has a supplier, 10000123, with SW.
            if (withFabric) BillRow(content, "*", "M", "010", "F", "JERSEY180");
            BillRow(content, "", "", "020", "M", "LABEL01");
            BillRow(content, "GREEN", "", "030", "M", "LABEL02");
            BillRow(content, "", "", "040", "T", "PRINT01");
            BillRow(content, "*", "", "050", "G", "YARN40");
            Db.Row(content, "APFOLGE", "APFMANDANT APFANRKR APFALFDNR APFAFOLGE APFLIEFNR APFLO APFLB", "00", "01", "000001", "010", "00000000", "TX", "01");
            Db.Row(content, "APFOLGE", "APFMANDANT APFANRKR APFALFDNR APFAFOLGE APFLIEFNR APFLO APFLB", "00", "01", "000001", "020", "10000123", "SW", "02");
            db.Write(content);
            return db;
        }

        /// <summary>
        /// Converts the lines of order AB-000200 of style TS1001: BLUE S=10, L=5 and RED S=7, L=3.
        /// </summary>
        static DataSet Convert(RENRATIAData data, out bool success)
        {
            var job = new DataSet();
            int pos = 0;
            foreach (var size in new[] { "BLUE S 10", "BLUE L 5", "RED S 7", "RED L 3" }.Select(s => s.Split(' ')))
                Db.Row(job, "ABPOS_EXT", Line, "00", "AB", "000200", (++pos).ToString(), "TS1001", "1", size[0], size[1], size[2], "01", "000001", "Y");
            data.SetExt = job;
            // The mapping is merged into the job set itself, so SetExt holds both the lines and
            // the mapping tables.
            data.SetExt.Merge(Mapping());
            success = true;
            string failreason = "";
            return data.ConvertToIntex(ref success, ref failreason);
        }

        [Fact]
        public void ConvertToIntex_builds_the_order_records_from_bill_and_routing()
        {
            bool success;
            DataSet result = Convert(Database("convert", true).Data(), out success);

            Assert.True(success);
            DataRow header = Assert.Single(result.Tables["ABKOPF"].Rows.Cast<DataRow>());
            Assert.Equal("AB000200", header["ABKAUFKRS"].ToString() + header["ABKAUFLFD"]);
            Assert.Equal(4, result.Tables["ABPOS"].Rows.Count);
            foreach (DataRow pos in result.Tables["ABPOS"].Rows)
            {
                // Every line takes the fabric's article and, from the '*' bill row, its own
                // colour; the supplier and SW come from routing step 020.
                Assert.Equal("JERSEY180", pos["ABPDMART"]);
                Assert.Equal(pos["ABPFARBE"], pos["ABPDMFARBE"]);
                Assert.Equal("10000123", pos["ABPLIEFNR"]);
                Assert.Equal("SW", pos["ABPZLO"]);
            }
            Assert.All(result.Tables["WDECK"].Rows.Cast<DataRow>(), r => Assert.Equal(1.545, double.Parse(r["WDVERBR"].ToString()), 9));
            Assert.Equal(4, result.Tables["WDECK"].Rows.Count);
            // Only the colourless label 020 is expected, once per line; the GREEN label at 030
            // fits neither BLUE nor RED.
            Assert.Equal(new[] { "020", "020", "020", "020" }, result.Tables["MDECK"].Rows.Cast<DataRow>().Select(r => r["MDPOS"].ToString()));
            // Sorted so that row order does not matter; with single-digit positions, string order
            // is the same as numeric order.
            Assert.Equal(new[] { "1 010", "1 020", "2 010", "2 020", "3 010", "3 020", "4 010", "4 020" }, result.Tables["ABFOLGE"].Rows
                .Cast<DataRow>().Select(r => r["ABFAUFPOS"] + " " + r["ABFAFOLGE"]).OrderBy(k => k));
            // One row per colour in line order; the double space is the empty M size.
            Assert.Equal(new[] { "BLUE 10  5", "RED 7  3" },
                result.Tables["ICC_ABPOSFS"].Rows.Cast<DataRow>().Select(r => r["FARBE"] + " " + r["S"] + " " + r["M"] + " " + r["L"]));
        }

        [Fact]
        public void ConvertToIntex_fails_a_style_whose_bill_has_no_fabric()
        {
            bool success;
            Db db = Database("convert_nofabric", false);
            RENRATIAData data = db.Data();
            Convert(data, out success);
            Assert.False(success);

            // The fabric put back, the same order converted again in that session gets its header.
            DataSet content = db.Read();
            BillRow(content, "*", "M", "010", "F", "JERSEY180");
            db.Write(content);
            DataSet result = Convert(data, out success);
            Assert.True(success);
            Assert.Equal(1, Db.Count(result, "ABKOPF", "ABKAUFLFD", "000200"));
        }

        [Fact]
        public void ConvertToLine_makes_one_numbered_line_per_size_with_a_quantity()
        {
            var data = new Db("lines").Data();
            data.SetExt = Mapping();
            var sheet = new DataSet();
            const string columns = "ABPAUFKRS ABPAUFLFD ABPART ABPVAR ABPFARBE ABPGROES ABPGROEM ABPGROEL ABPGROEXL ABPGROE ABPSOLLMENGE7 ABPANRKR ABPALFDNR";
            Db.Row(sheet, "ABPOS_MAT", columns, "AB", "000200", "TS1001", "1", "BLUE", "10", "0", "5", "", "", "", "01", "000001");
            Db.Row(sheet, "ABPOS_MAT", columns, "AB", "000200", "TS1001", "1", "RED", "", " ", "", "8", "", "", "01", "000001");

            var lines = (DataSet)Db.Call(data, "ConvertToLine", sheet, "FSAB1.xls");

            // Zero, blank and whitespace quantities give no line, and numbering runs on across
            // colours in sheet order: BLUE S and L take 1 and 2, and RED XL takes 3.
            Assert.Equal(new[] { "1 BLUE S 10", "2 BLUE L 5", "3 RED XL 8" }, lines.Tables["ABPOS_EXT"].Rows.Cast<DataRow>()
                .Select(r => r["ABPAUFPOS"] + " " + r["ABPFARBE"] + " " + r["ABPGROE"] + " " + r["ABPSOLLMENGE7"]));
        }
    }
}
