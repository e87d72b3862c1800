// Stand-in for the ERP library IntexDB: the typed DataSet, the report service's client and the
// base of the report's data classes, as far as the report document calls them.
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;
using System.Security;
using ExcelX.ExcelLib;

namespace INTEX.DataBase
{
    /// <summary>
    /// The ERP's DataSet, with the tables whose key rows the report builds.
    /// </summary>
    public class SETINTEXDB : DataSet
    {
        public SETINTEXDB()
        {
            Tables.Add("FSSTUELI").Columns.AddRange(new[] { new DataColumn("FSSMANDANT"), new DataColumn("FSSART") });
            Tables.Add("FSFARBEN").Columns.AddRange(new[] { new DataColumn("FSFMANDANT"), new DataColumn("FSFART"),
                new DataColumn("FSFVAR"), new DataColumn("FSFFARBE") });
        }

        public DataTable FSSTUELI { get { return Tables["FSSTUELI"]; } }
        public DataTable FSFARBEN { get { return Tables["FSFARBEN"]; } }
    }
}

namespace INTEX.DataBase.Tools
{
    /// <summary>
    /// The report service's client; the report only hands it on.
    /// </summary>
    public class IntexReptServBLClient
    {
    }

    public class BaseFunction
    {
        public OracleConnection OracleDB;
        public IntexReptServBLClient proxy;
        public string UserID = "        ";
        public ExcelAgent exAgent;
        public string MANDANT = "00";
        public string SPRACHKZ = "";
        public string WorkingDate = "";

        public BaseFunction()
        {
        }

        public BaseFunction(OracleConnection _OracleDB, IntexReptServBLClient _proxy, string userID = "        ")
        {
            OracleDB = _OracleDB;
            proxy = _proxy;
            UserID = userID;
        }

        public BaseFunction(Dictionary<string, object> dicParamater)
            : this((OracleConnection)dicParamater["OracleDB"], (IntexReptServBLClient)dicParamater["proxy"])
        {
        }

        /// <summary>
        /// The last num characters; the string unchanged when it is shorter, null as null.
        /// </summary>
        public string Right(string str, int num)
        {
            return str == null || num > str.Length ? str : str.Substring(str.Length - num);
        }

        /// <summary>
        /// The first num characters, filled with spaces: Left("AB",4) gives "AB  ".
        /// </summary>
        public string Left(string str, int num)
        {
            return str == null ? null : str.PadRight(num).Substring(0, num);
        }

        /// <summary>
        /// The user's row of the user table in a one-table DataSet; no table when the group and
        /// user are unknown. The stand-in database keeps no passwords.
        /// </summary>
        public DataSet LogIn(string mandant, string user, SecureString pw)
        {
            return new INTEXDBC(OracleDB, proxy).QueryUser(mandant, user);
        }
    }
}
