/*
 * Writes prepared order tables from an in-memory DataSet into the INTEX database and can remove
 * one order's records again. ReSet supplies SetData and reads header values from the first
 * INTEXMAP row. Execute then lazily creates the INTEXDBC helper and saves order headers, then
 * positions, clearing each position's dependent rows, and then the dependent tables in a fixed
 * order. Delete removes one order's records once a position query returns an ABPOS table. ReSet
 * and Delete log errors through Tracer and do not rethrow; Execute lets them propagate.
 */
using System.Data;
using System.Data.OracleClient;
using System.Windows.Forms;
using ReflectionStudio.Core.Events;
using INTEX.DataBase.Tools;
using System;
using System.Linq;
using System.Xml.Linq;
using lib = INTEX.DataBase.Tools;
namespace WPFExcelReport
{
    public class RENRATIA2INTEX : BaseFunction
    {
        public OracleConnection OracleDB;
        private INTEXDBC INTEXDBC;
        /// <summary>
        /// Returns the last num characters, e.g. Right("007", 2) gives "07". If num exceeds the
        /// length or str is null, the exception is swallowed and str comes back unchanged.
        /// </summary>
        public string Right(string str, int num)
        {
            try
            {
                int lng = str.Length;
                str = str.Substring(lng - num, num);
            }
            catch (Exception ex)
            {
            }
            return str;

        }
        /// <summary>
        /// Pads with spaces, then cuts to num characters, e.g. Left("AB", 4) gives "AB  ". A null
        /// str comes back null. If num is out of range for the padded text, the padded string is
        /// returned rather than the input.
        /// </summary>
        public string Left(string str, int num)
        {
            try
            {
                int lng = str.Length;
                str += "                                                                                ";
                str = str.Substring(0, num);
            }
            catch (Exception ex)
            {
            }
            return str;
        }
        public string ApplicationPath
        {
            get
            {
                return System.IO.Path.GetDirectoryName(Application.ExecutablePath);
            }
        }
        public DataSet SetData = new DataSet();
        public DataSet SetDispo = new DataSet();
        /// <summary>
        /// Both are fixed when the object is built and are not refreshed later.
        /// </summary>
        public DateTime tomorrow = DateTime.Now.AddDays(1.0);
        public DateTime yesterday = DateTime.Now.AddDays(-1.0);
        /// <summary>
        /// These defaults hold until ReSet finds an INTEXMAP row. ITXDATE is overwritten again on
        /// every Execute call.
        /// </summary>
        public string ITXMANDANT = "00";
        public string ITXDBVERSION = "50.24";
        public string ITXUSER = "ITXVVVK ";
        public string ITXDATE = "20120723";
        public string ITXVKKRS = "C0";
        public string ITXVKLFD = "100227";
        public string today = "";
        /// <summary>
        /// userID defaults to eight spaces and goes to the base class together with the connection
        /// and proxy.
        /// </summary>
        public RENRATIA2INTEX(OracleConnection _OracleDB, IntexReptServBLClient _proxy, string userID = "        ")
            : base(_OracleDB, _proxy, userID)
        {
          OracleDB = _OracleDB;
          proxy = _proxy;
        }
        public bool Execute(XDocument xdoc = null)
        {
            // Created on first use so that Execute and Delete can share one helper built from
            // OracleDB and proxy.
            if (INTEXDBC == null)
            {
                INTEXDBC = new INTEXDBC(OracleDB, proxy);
            }
            DateTime Today = DateTime.Now;
            // Builds yyyyMMdd with two-digit month and day, e.g. month 7 gives Right("007", 2) =
            // "07".
            today = Today.Year.ToString() + Right("00" + Today.Month.ToString(), 2) + Right("00" + Today.Day.ToString(), 2);
            ITXDATE = today;
            #region Save
            if (SetData.Tables.Contains("ABKOPF"))
            {
                foreach (DataRow abkopf in SetData.Tables["ABKOPF"].Rows)
                {
                    EventDispatcher.Instance.RaiseStatus("开始创建ABKOPF:" + abkopf["ABKAUFKRS"].ToString() + "_" + abkopf["ABKAUFLFD"].ToString(), StatusEventType.BUSY);
                    INTEXDBC.SaveABKOPF(abkopf, "50.24");
                }
            }
            // These keep the values of the last ABPOS row processed and label the later status
            // messages. They stay empty when no ABPOS table exists.
            string client = "";
            string krs = "";
            string lfd = "";
            string pos = "";
            if (SetData.Tables.Contains("ABPOS"))
            {
                foreach (DataRow abpos in SetData.Tables["ABPOS"].Rows)
                {
                    EventDispatcher.Instance.RaiseStatus("开始创建ABPOS:" + abpos["ABPAUFKRS"].ToString() + "_" + abpos["ABPAUFLFD"].ToString() + "_" + abpos["ABPAUFPOS"].ToString(), ReflectionStudio.Core.Events.StatusEventType.BUSY);
                    client = abpos["ABPMANDANT"].ToString();
                    krs = abpos["ABPAUFKRS"].ToString();
                    lfd = abpos["ABPAUFLFD"].ToString();
                    pos = abpos["ABPAUFPOS"].ToString();
                    // After each position is saved, its dependent rows are deleted with mode 1.
                    // Because all later Save loops run afterwards, the saved GAAUF, MDECK, WDECK,
                    // FDECK and ABFOLGE rows replace what was stored before.
                    INTEXDBC.SaveABPOS(abpos, "50.24");
                    INTEXDBC.DeleteABFOLGE(client, krs, lfd, pos, 1);
                    INTEXDBC.DeleteGAAUF(client, krs, lfd, pos, 1);
                    INTEXDBC.DeleteMDECK(client, krs, lfd, pos, 1);
                    INTEXDBC.DeleteWDECK(client, krs, lfd, pos, "",1);
                    INTEXDBC.DeleteFDECK(client, krs, lfd, pos, "", "",1);
                }
            }
            if (SetData.Tables.Contains("ABPR"))
            {
                foreach (DataRow abpr in SetData.Tables["ABPR"].Rows)
                {
                    // The message shows the last position's key, not the key of the ABPR row being
                    // saved.
                    EventDispatcher.Instance.RaiseStatus("开始创建ABPR:" + krs + lfd + pos, ReflectionStudio.Core.Events.StatusEventType.BUSY);
                    INTEXDBC.SaveABPR(abpr, "50.24");
                }
            }
            if (SetData.Tables.Contains("ABAUFM"))
            {
                foreach (DataRow abaufm in SetData.Tables["ABAUFM"].Rows)
                {
                    EventDispatcher.Instance.RaiseStatus("开始创建ABAUFM:", ReflectionStudio.Core.Events.StatusEventType.BUSY);
                    INTEXDBC.SaveABAUFM(abaufm, "50.24");
                }
            }
            if (SetData.Tables.Contains("GAAUF"))
            {
                foreach (DataRow gaauf in SetData.Tables["GAAUF"].Rows)
                {
                    EventDispatcher.Instance.RaiseStatus("开始创建GAAUF:" + krs + lfd + pos, ReflectionStudio.Core.Events.StatusEventType.BUSY);
                    INTEXDBC.SaveGAAUF(gaauf, "50.24");
                }
            }
            if (SetData.Tables.Contains("WDECK"))
            {
                foreach (DataRow wdeck in SetData.Tables["WDECK"].Rows)
                {
                    EventDispatcher.Instance.RaiseStatus("开始创建WDECK:" + krs + lfd + pos, ReflectionStudio.Core.Events.StatusEventType.BUSY);
                    INTEXDBC.SaveWDECK(wdeck, "50.24");
                }
            }
            if (SetData.Tables.Contains("FDECK"))
            {
                foreach(DataRow fdeck in SetData.Tables["FDECK"].Rows)
                {
                     EventDispatcher.Instance.RaiseStatus("开始创建FDECK:" + krs + lfd + pos, ReflectionStudio.Core.Events.StatusEventType.BUSY);
                    INTEXDBC.SaveFDECK(fdeck, "50.24");
                }
            }
            if (SetData.Tables.Contains("MDECK"))
            {
                foreach (DataRow mdeck in SetData.Tables["MDECK"].Rows)
                {
                    EventDispatcher.Instance.RaiseStatus("开始创建MDECK:" + krs + lfd + pos, ReflectionStudio.Core.Events.StatusEventType.BUSY);
                    INTEXDBC.SaveMDECK(mdeck, "50.24");
                }
            }
            if (SetData.Tables.Contains("ABFOLGE"))
            {
                foreach (DataRow abfolge in SetData.Tables["ABFOLGE"].Rows)
                {
                    EventDispatcher.Instance.RaiseStatus("开始创建染纱ABFOLGE:" + krs + lfd + pos, ReflectionStudio.Core.Events.StatusEventType.BUSY);
                    INTEXDBC.SaveABFOLGE(abfolge, "50.24");
                }
            }
            // This table is saved without a status message.
            if (SetData.Tables.Contains("ICC_ABPOSFS"))
            {
                foreach (DataRow abposfs in SetData.Tables["ICC_ABPOSFS"].Rows)
                {
                    INTEXDBC.SaveICC_ABPOSFS(abposfs, "50.24");
                }
            }
            // Reached only when every save returns; there is no try block here, so a failing save
            // throws to the caller instead of returning false.
            return true;
            #endregion
        }
        public void ReSet(DataSet setData, DataSet setDispo)
        {
            try
            {
                SetData = setData;
                SetDispo = setDispo;
                // The user ID is set even when no INTEXMAP table follows.
                this.UserID = "INTEX   ";
                // A missing or empty INTEXMAP table leaves the ITX fields at their current values;
                // only the first row is read.
                if (!SetData.Tables.Contains("INTEXMAP"))
                {
                    return;
                }
                if (SetData.Tables["INTEXMAP"].Rows.Count == 0)
                {
                    return;
                }
                DataRow row = SetData.Tables["INTEXMAP"].Rows[0];
                ITXMANDANT = row["ITXMANDANT"].ToString();
                ITXVKKRS = row["ITXVKKRS"].ToString();
                ITXVKLFD = row["ITXVKLFD"].ToString();
                ITXUSER = row["ITXUSER"].ToString();
                ITXDATE = row["ITXDATE"].ToString();
                ITXDBVERSION = row["ITXDBVERSION"].ToString();
            }
            catch (Exception ex)
            {
                // Fields assigned before the failure keep their new values.
                Tracer.Error(ex.StackTrace, ex);
            }
        }
        public void Delete(string client, string krs, string lfd)
        {
            try
            {
                if (INTEXDBC == null)
                {
                    INTEXDBC = new INTEXDBC(OracleDB, proxy);
                }
                // Passes null for the position. Without an ABPOS table in the result, nothing is
                // deleted.
                DataSet abposDataSet = INTEXDBC.QueryABPOS(client, krs, lfd, null);
                if (!abposDataSet.Tables.Contains("ABPOS"))
                {
                    return;
                }
                // Position-level deletes receive "000" with mode 2. Dependent tables are removed
                // before ABPOS, ABAUFM, ABPR and the ABKOPF header. The header and ICC_ABPOSFS are
                // deleted by client, krs and lfd only.
                string pos = "000";
                INTEXDBC.DeleteABFOLGE(client, krs, lfd, pos, 2);
                INTEXDBC.DeleteGAAUF(client, krs, lfd, pos, 2);
                INTEXDBC.DeleteMDECK(client, krs, lfd, pos, 2);
                INTEXDBC.DeleteWDECK(client, krs, lfd, pos,"", 2);
                INTEXDBC.DeleteFDECK(client, krs, lfd, pos, "", "",2);
                INTEXDBC.DeleteABPOS(client, krs, lfd, pos,2);
                INTEXDBC.DeleteICC_ABAUFM(client, krs, lfd, pos, null,2);
                INTEXDBC.DeleteABAUFM(client, krs, lfd, pos,2);
                INTEXDBC.DeleteABPR(client, krs, lfd, pos, 2);
                INTEXDBC.DeleteABKOPF(client, krs, lfd);
                INTEXDBC.DeleteICC_ABPOSFS(client, krs, lfd);

            }
            catch (Exception ex)
            {
                // Deletes that finished before the exception are not undone.
                Tracer.Error(ex.StackTrace, ex);
            }
        }

    }
}
