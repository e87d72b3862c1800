using System;
using System.Data;
using System.Data.OracleClient;
using System.IO;
using System.Reflection;
using INTEX.DataBase.Tools;
using WPFExcelReport;

namespace RENRATIA.Tests
{
    /// <summary>
    /// A stand-in database of the test's own name in the program folder, and the report's classes
    /// joined to it as RENRATIA.SetUp joins them.
    /// </summary>
    public class Db
    {
        public readonly string Name;
        public readonly OracleConnection OracleDB;
        public readonly IntexReptServBLClient Proxy = new IntexReptServBLClient();

        public Db(string name)
        {
            Name = name;
            OracleDB = new OracleConnection("Data Source=" + name + ";User ID=intex");
            if (File.Exists(FileName)) File.Delete(FileName);
        }

        public string FileName { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Name + ".xml"); } }

        public RENRATIAData Data() { return new RENRATIAData(OracleDB, Proxy, "        "); }

        public RENRATIA2INTEX Writer() { return new RENRATIA2INTEX(OracleDB, Proxy, "        "); }

        public void Write(DataSet content) { content.WriteXml(FileName, XmlWriteMode.WriteSchema); }

        public DataSet Read()
        {
            var db = new DataSet();
            if (File.Exists(FileName)) db.ReadXml(FileName);
            return db;
        }

        /// <summary>
        /// Adds a row of string values to the named table, creating the table and its columns.
        /// </summary>
        public static DataRow Row(DataSet set, string table, string columns, params string[] values)
        {
            DataTable t = set.Tables.Contains(table) ? set.Tables[table] : set.Tables.Add(table);
            string[] names = columns.Split(' ');
            foreach (string name in names)
                if (!t.Columns.Contains(name)) t.Columns.Add(name, typeof(string));
            DataRow row = t.NewRow();
            for (int i = 0; i < names.Length; i++) row[names[i]] = values[i];
            t.Rows.Add(row);
            return row;
        }

        /// <summary>
        /// Calls a private method of the data class, which LoadExcelData calls on Windows.
        /// </summary>
        public static object Call(object data, string method, params object[] args)
        {
            MethodInfo m = data.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
            return m.Invoke(data, args);
        }

        public static int Count(DataSet set, string table, string column, string value)
        {
            if (!set.Tables.Contains(table)) return 0;
            return set.Tables[table].Select(column + " = '" + value + "'").Length;
        }
    }
}
