// Stand-in for the ERP's data access on its Oracle database: the database is the DataSet XML file
// "<Data Source>.xml" in the program folder. Every call reads the file, every Save and Delete writes
// it back; a missing file is an empty database. Values are strings, and key values compare with
// trailing blanks ignored, as fixed-width CHAR keys do.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OracleClient;
using System.IO;
using System.Linq;

namespace INTEX.DataBase.Tools
{
    /// <summary>
    /// Each query and each change holds one shared lock from reading the file to writing it, so
    /// calls on different threads of one process never interleave their reads and writes. Queries
    /// return copies of the matching rows. Save first adds any column the saved row brings, then
    /// overwrites the row whose key values match or appends a new one.
    /// </summary>
    public class INTEXDBC
    {
        private static readonly object Gate = new object();

        /// <summary>
        /// Each table's key: group, order prefix, order number, position where it has positions,
        /// then the columns that tell several rows of one position apart.
        /// </summary>
        private static readonly Dictionary<string, string[]> Keys = new Dictionary<string, string[]>
        {
            { "HRSTAMM", new[] { "HRMANDANT", "HRBENID" } },
            { "APFOLGE", new[] { "APFMANDANT", "APFANRKR", "APFALFDNR", "APFAFOLGE" } },
            { "ABKOPF", new[] { "ABKMANDANT", "ABKAUFKRS", "ABKAUFLFD" } },
            { "ABPOS", new[] { "ABPMANDANT", "ABPAUFKRS", "ABPAUFLFD", "ABPAUFPOS" } },
            { "ABPR", new[] { "ARMANDANT", "ARAUFKRS", "ARAUFLFD", "ARAUFPOS" } },
            { "ABAUFM", new[] { "ABAMANDANT", "ABAAUFKRS", "ABAAUFLFD", "ABAAUFPOS" } },
            { "GAAUF", new[] { "GAMANDANT", "GAAUFKRS", "GAAUFLFD", "GAAUFPOS", "GAPOS" } },
            { "WDECK", new[] { "WDMANDANT", "WDAUFKRS", "WDAUFLFD", "WDAUFPOS", "WDPOS" } },
            { "FDECK", new[] { "FDMANDANT", "FDAUFKRS", "FDAUFLFD", "FDAUFPOS", "FDKZ", "FDPOS" } },
            { "MDECK", new[] { "MDMANDANT", "MDAUFKRS", "MDAUFLFD", "MDAUFPOS", "MDPOS" } },
            { "ABFOLGE", new[] { "ABFMANDANT", "ABFAUFKRS", "ABFAUFLFD", "ABFAUFPOS", "ABFAFOLGE" } },
            { "ICC_ABPOSFS", new[] { "MANDANT", "KRS", "LFD", "FARBE" } },
            { "ICC_ABAUFM", new[] { "MANDANT", "KRS", "LFD", "POS", "ART" } },
        };

        private readonly string file;

        public INTEXDBC(OracleConnection OracleDB, IntexReptServBLClient proxy)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = OracleDB.ConnectionString };
            file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, builder["Data Source"] + ".xml");
        }

        public DataSet QueryFSSTUELI(DataRow dwData, int mode) { return QueryByRow("FSSTUELI", dwData); }
        public DataSet QueryFSFARBEN(DataRow dwData, int mode) { return QueryByRow("FSFARBEN", dwData); }
        public DataSet QueryAPFOLGE(string mandant, string anrkr, string alfdnr) { return Query("APFOLGE", mandant, anrkr, alfdnr); }
        public DataSet QueryABPOS(string mandant, string krs, string lfd, string pos) { return Query("ABPOS", mandant, krs, lfd, pos); }

        internal DataSet QueryUser(string mandant, string user)
        {
            DataSet result = Query("HRSTAMM", mandant, user);
            if (result.Tables[0].Rows.Count == 0) result.Tables.Clear();
            return result;
        }

        public void SaveABKOPF(DataRow dwData, string version) { Save("ABKOPF", dwData); }
        public void SaveABPOS(DataRow dwData, string version) { Save("ABPOS", dwData); }
        public void SaveABPR(DataRow dwData, string version) { Save("ABPR", dwData); }
        public void SaveABAUFM(DataRow dwData, string version) { Save("ABAUFM", dwData); }
        public void SaveGAAUF(DataRow dwData, string version) { Save("GAAUF", dwData); }
        public void SaveWDECK(DataRow dwData, string version) { Save("WDECK", dwData); }
        public void SaveFDECK(DataRow dwData, string version) { Save("FDECK", dwData); }
        public void SaveMDECK(DataRow dwData, string version) { Save("MDECK", dwData); }
        public void SaveABFOLGE(DataRow dwData, string version) { Save("ABFOLGE", dwData); }
        public void SaveICC_ABPOSFS(DataRow dwData, string version) { Save("ICC_ABPOSFS", dwData); }

        // mode 1: the rows of that position; mode 2: the whole order's. A blank extra string
        // narrows nothing.
        public void DeleteABFOLGE(string mandant, string krs, string lfd, string pos, int mode) { Delete("ABFOLGE", mode, mandant, krs, lfd, pos); }
        public void DeleteGAAUF(string mandant, string krs, string lfd, string pos, int mode) { Delete("GAAUF", mode, mandant, krs, lfd, pos); }
        public void DeleteMDECK(string mandant, string krs, string lfd, string pos, int mode) { Delete("MDECK", mode, mandant, krs, lfd, pos); }
        public void DeleteABPOS(string mandant, string krs, string lfd, string pos, int mode) { Delete("ABPOS", mode, mandant, krs, lfd, pos); }
        public void DeleteABAUFM(string mandant, string krs, string lfd, string pos, int mode) { Delete("ABAUFM", mode, mandant, krs, lfd, pos); }
        public void DeleteABPR(string mandant, string krs, string lfd, string pos, int mode) { Delete("ABPR", mode, mandant, krs, lfd, pos); }
        public void DeleteWDECK(string mandant, string krs, string lfd, string pos, string wdpos, int mode) { Delete("WDECK", mode, mandant, krs, lfd, pos, wdpos); }
        public void DeleteFDECK(string mandant, string krs, string lfd, string pos, string fdkz, string fdpos, int mode) { Delete("FDECK", mode, mandant, krs, lfd, pos, fdkz, fdpos); }
        public void DeleteICC_ABAUFM(string mandant, string krs, string lfd, string pos, string art, int mode) { Delete("ICC_ABAUFM", mode, mandant, krs, lfd, pos, art); }
        public void DeleteABKOPF(string mandant, string krs, string lfd) { Delete("ABKOPF", 2, mandant, krs, lfd, null); }
        public void DeleteICC_ABPOSFS(string mandant, string krs, string lfd) { Delete("ICC_ABPOSFS", 2, mandant, krs, lfd, null); }

        private DataSet Load()
        {
            var db = new DataSet("INTEX");
            if (File.Exists(file)) db.ReadXml(file);
            return db;
        }

        private void Change(Action<DataSet> change)
        {
            lock (Gate)
            {
                DataSet db = Load();
                change(db);
                db.AcceptChanges();
                db.WriteXml(file, XmlWriteMode.WriteSchema);
            }
        }

        private static string Value(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) ? row[column].ToString().TrimEnd() : "";
        }

        /// <summary>
        /// True when every key value that is not null equals the row's value in that key column.
        /// </summary>
        private static bool Match(DataRow row, string[] columns, IList<string> values)
        {
            for (int i = 0; i < values.Count; i++)
                if (values[i] != null && Value(row, columns[i]) != values[i].TrimEnd()) return false;
            return true;
        }

        /// <summary>
        /// The matching rows in a DataSet holding the table under its own name, even when empty.
        /// </summary>
        private DataSet Query(string table, Func<DataRow, bool> match)
        {
            var result = new DataSet();
            lock (Gate)
            {
                DataSet db = Load();
                if (!db.Tables.Contains(table))
                {
                    result.Tables.Add(table);
                    return result;
                }
                DataTable rows = db.Tables[table].Clone();
                foreach (DataRow row in db.Tables[table].Rows)
                    if (match(row)) rows.ImportRow(row);
                result.Tables.Add(rows);
            }
            return result;
        }

        private DataSet Query(string table, params string[] values)
        {
            return Query(table, row => Match(row, Keys[table], values));
        }

        /// <summary>
        /// Rows that match every column the caller set in the key row.
        /// </summary>
        private DataSet QueryByRow(string table, DataRow key)
        {
            var set = key.Table.Columns.Cast<DataColumn>().Where(c => key[c] != DBNull.Value).ToList();
            return Query(table, row => Match(row, set.Select(c => c.ColumnName).ToArray(), set.Select(c => key[c].ToString()).ToList()));
        }

        /// <summary>
        /// Replaces the row with the same key, or adds it.
        /// </summary>
        private void Save(string table, DataRow data)
        {
            Change(db =>
            {
                DataTable target = db.Tables.Contains(table) ? db.Tables[table] : db.Tables.Add(table);
                foreach (DataColumn c in data.Table.Columns)
                    if (!target.Columns.Contains(c.ColumnName)) target.Columns.Add(c.ColumnName, typeof(string));
                string[] keys = Keys[table];
                string[] values = keys.Select(k => data[k].ToString()).ToArray();
                DataRow row = target.Rows.Cast<DataRow>().FirstOrDefault(r => Match(r, keys, values)) ?? target.Rows.Add();
                foreach (DataColumn c in data.Table.Columns)
                    row[c.ColumnName] = data[c] == DBNull.Value ? (object)DBNull.Value : data[c].ToString();
            });
        }

        private void Delete(string table, int mode, string mandant, string krs, string lfd, string pos, params string[] narrow)
        {
            var values = new List<string> { mandant, krs, lfd, mode == 1 ? pos : null };
            values.AddRange(narrow.Select(s => string.IsNullOrWhiteSpace(s) ? null : s));
            Change(db =>
            {
                if (!db.Tables.Contains(table)) return;
                foreach (DataRow row in db.Tables[table].Select())
                    if (Match(row, Keys[table], values)) row.Delete();
            });
        }
    }
}
