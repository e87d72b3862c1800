// Stand-in for the ERP library's mapping engine: each map row fills one field of a target record,
// from the source row handed in, from the first row of a table of SetExt, or with a fixed value.
using System;
using System.Data;
using System.Data.OracleClient;
using INTEX.DataBase.Tools;

namespace Intex.Tools
{
    public class Convert2Intex
    {
        public DataSet SetExt;
        /// <summary>
        /// The row of standard values; the first row of SetExt's INTEXMAP unless one is handed in.
        /// </summary>
        public DataRow dwIntexStd;

        public Convert2Intex(DataSet SetExt, DataRow dwIntexStd, OracleConnection OracleDB, IntexReptServBLClient proxy)
        {
            this.SetExt = SetExt;
            this.dwIntexStd = dwIntexStd ?? SetExt.Tables["INTEXMAP"].Rows[0];
        }

        /// <summary>
        /// Writes one value into target[map["FIELD"]], adding a string column when the target's
        /// table lacks it. SOURCE blank reads SFIELD of the source row, else of the first row of that
        /// table of SetExt (none when the table is missing or empty); SFIELD blank takes VALUE.
        /// </summary>
        public void GetCovnertValue(ref DataRow target, DataRow map, DataRow source)
        {
            string field = map["FIELD"].ToString().Trim();
            string table = map["SOURCE"].ToString().Trim();
            string sfield = map["SFIELD"].ToString().Trim();
            object value = map["VALUE"].ToString();
            if (sfield != "")
            {
                DataRow from = table == "" ? source
                    : SetExt.Tables.Contains(table) && SetExt.Tables[table].Rows.Count > 0 ? SetExt.Tables[table].Rows[0] : null;
                value = from == null ? DBNull.Value : from[sfield];
            }
            if (!target.Table.Columns.Contains(field)) target.Table.Columns.Add(field, typeof(string));
            target[field] = value;
        }
    }
}
