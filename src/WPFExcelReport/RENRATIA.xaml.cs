/*
 * This WPF view turns production jobs into records for an Oracle-backed system and uploads them on
 * a background thread. SetUp receives the connection and proxy and loads a field mapping from an
 * XML file. Each save click loads a job, copies it into a queue and starts a BackgroundWorker if
 * one isn't already active. The worker drains the queue, and each job is merged with the mapping,
 * converted, listed in listABPOS through the Dispatcher and written by RENRATIA2INTEX. A separate
 * Excel load fills SetData and lists items whose FS05 flag is "N", and a delete button removes an
 * order by its key fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ReflectionStudio.Components.UserControls;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows;
using System.Windows.Forms;
using System.Data.OracleClient;
using INTEX.DataBase;
using System.Data;
using INTEX.DataBase.Tools;



namespace WPFExcelReport
{
    /// <summary>
    /// RENRATIA.xaml 的交互逻辑
    /// </summary>
    public partial class RENRATIA : DocumentBase
    {
        /// <summary>
        /// Filled on the UI thread by btnSaveWork_Click and emptied on the worker thread by
        /// AutoRun, which is why a concurrent queue is used.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentQueue<System.Data.DataSet> JobQueue;
        /// <summary>
        /// Built by ResetSetInterface from FSABMAPINTEX.XML, with its ABPOS_EXT and ABPOS_MAT rows
        /// cleared; it is merged into every job before conversion and into the Excel load set.
        /// </summary>
        private System.Data.DataSet SetMap;
        /// <summary>
        /// Set before each RunWorkerAsync call, and cleared when the worker completes or when
        /// AutoRun throws; a save click starts the worker only while this is false.
        /// </summary>
        private bool IsRunning = false;

        /// <summary>
        /// Resolved from the XAML resources on every access, so it yields null when no resource
        /// with that key is found.
        /// </summary>
        public INTEX.DataBase.SETINTEXDB SetData { get { return (INTEX.DataBase.SETINTEXDB)TryFindResource("SetData"); } }
        private string Today
        {
            get
            {
                // Builds yyyyMMdd, where the "00" prefix lets a two-character right slice give
                // "03" for month 3 and "11" for month 11; it needs m_Data, which SetUp creates.
                return DateTime.Now.Year.ToString()
                    + m_Data.Right("00" + System.DateTime.Now.Month.ToString(), 2)
                    + m_Data.Right("00" + System.DateTime.Now.Day.ToString(), 2);
            }
        }

        #region 公共数据源
        // 定义Intex用的界面设置

        public INTEX.DataBase.SETINTEXDB Set4ITX { get { return (INTEX.DataBase.SETINTEXDB)TryFindResource("Set4ITX"); } }
        /// <summary>
        /// Collects the output of every converted job, because AutoConvert merges each job into it
        /// without clearing, so its ABKOPF listing also includes rows from earlier jobs.
        /// </summary>
        public INTEX.DataBase.SETINTEXDB SetVITX { get { return (INTEX.DataBase.SETINTEXDB)TryFindResource("SetVITX"); } }

        //订单上的CollectionViewSource
        private CollectionViewSource vwVAFARBEN_EXT { get { return (CollectionViewSource)TryFindResource("vwVAFARBEN_EXT"); } }
        private DataRow dwVAFARBEN_EXT
        {
            get
            {
                // A view that hasn't been created yet, or that has no current item, yields null
                // instead of throwing.
                if (vwVAFARBEN_EXT.View == null) return null;
                if (vwVAFARBEN_EXT.View.CurrentItem == null) return null;
                // The cast assumes the bound items are DataRowView, which holds when the source is
                // a DataTable or DataView.
                return ((DataRowView)vwVAFARBEN_EXT.View.CurrentItem).Row;
            }
        }
        //Excel上载后的CollectionViewSource
        private CollectionViewSource vwABPOS_MAT { get { return (CollectionViewSource)TryFindResource("vwABPOS_MAT"); } }
        private DataRow dwABPOS_MAT
        {
            get
            {
                // Same null handling as dwVAFARBEN_EXT, applied to the view of the Excel-loaded
                // rows.
                if (vwABPOS_MAT.View == null) return null;
                if (vwABPOS_MAT.View.CurrentItem == null) return null;
                return ((DataRowView)vwABPOS_MAT.View.CurrentItem).Row;
            }
        }
        #endregion
        #region 传入参数
        /// <summary>
        /// OracleDB and proxy come from SetUp's "OracleDB" and "proxy" entries and are passed to
        /// every helper object created in this class.
        /// </summary>
        public OracleConnection OracleDB;
        public SqlConnection SqlServerDB;
        public IntexReptServBLClient proxy;
        private Dictionary<string, object> dicParamater;
        private INTEXDBC INTEXDBC;
        /// <summary>
        /// Holds the job most recently read by LoadJob; btnSaveWork_Click merges it into a fresh
        /// DataSet before queueing, so the next load can't alter a queued job.
        /// </summary>
        public DataSet SetExt;
        /// <summary>
        /// Created lazily by whichever of Convert2Intex, Upload2Intex or butDelete_Click needs it
        /// first, with the same connection, proxy and eight-space argument as m_Data.
        /// </summary>
        private RENRATIA2INTEX m_wintex;
        private RENRATIAData m_Data;
        private BackgroundWorker bgWorker;
        #endregion

        /// <summary>
        /// Shared by all jobs; AutoConvert resets both at the start of each job and passes them by
        /// ref to the conversion.
        /// </summary>
        private bool success = true; private string failreason = "";

        private string root = System.IO.Path.Combine(ReflectionStudio.Core.PathHelper.ApplicationPath,
                              "Report\\Interface\\");
        public OracleCommand orlReadCommand = new OracleCommand();


        // 定义Intex用的界面变量
        private bool isrun = true;
        private string UserID = "";
        public RENRATIA()
        {
            this.InitializeComponent();
            this.Name = "成衣生产计划";
            // The queue is created here so it already exists by the time SetUp runs or the window
            // loads.
            JobQueue = new System.Collections.Concurrent.ConcurrentQueue<DataSet>();
        }
        #region UI Events

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {

                // The worker is created only here, so a save click before the window has loaded
                // would have no worker to start.
                bgWorker = new BackgroundWorker();
                bgWorker.DoWork += bgWorker_DoWork;
                bgWorker.RunWorkerCompleted += bgWorker_RunWorkerCompleted;

                // Routes messages from the shared EventDispatcher to this view's log dock.
                ReflectionStudio.Core.Events.EventDispatcher.Instance.OnMessage += _LogExplorerDock.OnMessage;

            }
            catch (System.Exception ex)
            {
                ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            }
        }
        /// <summary>
        /// Cleared when the worker finishes, so the next save starts a new run. A job enqueued
        /// after the worker last found the queue empty starts that run at once.
        /// </summary>
        private void bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            //退出线程后的动作
            IsRunning = false;
            if (JobQueue.Count > 0) { IsRunning = true; bgWorker.RunWorkerAsync(); }
        }
        private void bgWorker_DoWork(object sender, DoWorkEventArgs e)
        {

            // Callers normally set the flag before RunWorkerAsync already; this covers any start
            // that skipped that step.
            if (IsRunning == false) IsRunning = true;
            AutoRun();
        }
        public override void SetUp(Dictionary<string, object> dicParamater)
        {
            try
            {
                using (new ReflectionStudio.Core.Helpers.LongOperation(this, "读取符合条件的记录"))
                {
                    // Base setup runs first, then the parameters are stored. m_Data and INTEXDBC
                    // need OracleDB and proxy, so those two are read before the helpers are
                    // created.
                    base.SetUp(dicParamater);
                    this.dicParamater = dicParamater;
                    // A missing key or a value of the wrong type throws here; the catch only logs
                    // it, and the rest of the setup, including the mapping load, is skipped.
                    OracleDB = (System.Data.OracleClient.OracleConnection)dicParamater["OracleDB"];
                    proxy = (IntexReptServBLClient)dicParamater["proxy"];
                    m_Data = new RENRATIAData(OracleDB, proxy, "        ");
                    INTEXDBC = new INTEXDBC(OracleDB, proxy);

                    txtUserID.Text = (String)dicParamater["User"];
                    txtPassword.Password = (String)dicParamater["Pwd"];
                    
                    // Loads the mapping that Convert2Intex and butExcelLoad_Click merge into their
                    // sets.
                    ResetSetInterface();
                    SetExt = new DataSet();
                }
            }
            catch (System.Exception ex)
            {
                ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            }
        }


        private void btnLogIn_Click(object sender, RoutedEventArgs e)
        {
            
            {
                string mandt = txtMANDANT.Text.ToUpper();
                // The upper-cased user ID is padded with eight spaces and cut to eight characters,
                // so "abc" becomes "ABC" followed by five spaces.
                string uid = m_Data.Left(txtUserID.Text.ToUpper() + "        ", 8);
                System.Security.SecureString pw = txtPassword.SecurePassword;
                // The yellow background stays if LogIn returns a set without tables; it turns
                // green only on success.
                txtLogIn.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Yellow);

                DataSet sSRHADBM_EXT = m_Data.LogIn(mandt, uid, pw);
                if (sSRHADBM_EXT.Tables.Count > 0)
                {
                    // Expects the first table to hold at least one row; the HRSPRKZ column
                    // supplies the language code stored in m_Data.
                    DataRow dwSRHADBM_EXT = sSRHADBM_EXT.Tables[0].Rows[0];
                    txtSPRACHKZ.Text = dwSRHADBM_EXT["HRSPRKZ"].ToString();
                    UserID = uid;
                    m_Data.UserID = uid;
                    // Same yyyyMMdd format as Today, stored as the working date used by m_Data.
                    m_Data.WorkingDate = DateTime.Now.Year.ToString()
                        + m_Data.Right("00" + DateTime.Now.Month.ToString(), 2) + m_Data.Right("00" + DateTime.Now.Day.ToString(), 2);
                    m_Data.MANDANT = mandt;
                    m_Data.SPRACHKZ = txtSPRACHKZ.Text.Trim();

                    txtLogIn.Text = DateTime.Now.ToLocalTime().ToString() + ": " + uid + "已登录";
                    txtLogIn.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                }
            }
            
        }
        private void btnSaveWork_Click(object sender, RoutedEventArgs e)
        {
            DataSet item = new DataSet();
            // LoadJob replaces SetExt, and the merge into the new item copies its rows, so each
            // queued job is independent of later loads.
            LoadJob();
            item.Merge(SetExt);
            JobQueue.Enqueue(item);

            {
                // While a run is active, the new job is picked up either by AutoRun's loop or by
                // the completion handler's restart.
                if (IsRunning == true) return;
                if (IsRunning == false)
                {
                    IsRunning = true;
                    bgWorker.RunWorkerAsync();
                }
            }

        }

        private void dlgVAFARBEN_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var dgvSender = sender as System.Windows.Controls.ItemsControl;
                var view = CollectionViewSource.GetDefaultView(dgvSender.ItemsSource);
                if (e.AddedItems.Count > 0)
                {
                    var ssvWline = e.AddedItems[0];
                }
            }
            catch (System.Exception ex)
            {
                ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            }

        }
        private void dlgABPOS_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var dgvSender = sender as System.Windows.Controls.ItemsControl;
                var view = CollectionViewSource.GetDefaultView(dgvSender.ItemsSource);
                if (e.AddedItems.Count > 0)
                {
                    var ssvWline = e.AddedItems[0];
                }
            }
            catch (System.Exception ex)
            {
                ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            }

        }
        #endregion
        #region Core Function



        public void Convert2Intex(ref bool success, ref string failreason, ref DataSet jobdata)
        {
            DataSet setTemp = new DataSet();
            try
            {
                // m_Data works on the job set itself, so merging the mapping adds the mapping
                // tables to jobdata.
                m_Data.SetExt = jobdata;
                m_Data.SetExt.Merge(SetMap);
                setTemp = m_Data.ConvertToIntex(ref success, ref failreason);
                if (!success) return;
                // jobdata is replaced by the converted set only when conversion succeeds; on
                // failure it keeps the job and mapping tables.
                jobdata.Clear();
                jobdata.Merge(setTemp);
                if (m_wintex == null)
                {
                    m_wintex = new RENRATIA2INTEX(OracleDB, proxy, "        ");
                }
            }
            catch (System.Exception ex)
            {
                // An exception marks the job as failed but leaves failreason as it was.
                success = false;
                ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            }
        }
        public bool Upload2Intex(ref DataSet jobdata)
        {
            bool success = true;
            try
            {
                if (m_wintex == null)
                {
                    m_wintex = new RENRATIA2INTEX(OracleDB, proxy, "        ");
                }
                // Loads the converted set into the writer; the result of Execute becomes the
                // return value, and an exception returns false.
                m_wintex.ReSet(jobdata, null);
                success = m_wintex.Execute(null);
            }
            catch (System.Exception ex)
            {
                success = false;
                ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            }
            return success;


        }




        public void ResetSetInterface()
        {
            SetMap = new INTEX.DataBase.SETINTEXDB();
            DataSet ssmMapping = new DataSet();
            string sf = System.IO.Path.Combine(ReflectionStudio.Core.PathHelper.ApplicationPath,
                              "Report\\Interface\\FSABMAPINTEX.XML");
            ssmMapping.ReadXml(sf);
            SetMap.Merge(ssmMapping);
            // These two tables are emptied so the mapping adds only its structure, not rows, to
            // every job or Excel set it is merged into.
            if (SetMap.Tables.Contains("ABPOS_EXT")) SetMap.Tables["ABPOS_EXT"].Clear();
            if (SetMap.Tables.Contains("ABPOS_MAT")) SetMap.Tables["ABPOS_MAT"].Clear();
        }
        #endregion
        #region 工作中心部分


        public void LoadJob()
        {
            try
            {
                // If GetJob throws, SetExt stays an empty set, and btnSaveWork_Click still queues
                // that empty job.
                SetExt = new DataSet();
                DataSet iSetExt = m_Data.GetJob();
                SetExt.Merge(iSetExt);
            }
            catch (System.Exception ex)
            {
                ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            }
        }

        /// <summary>
        /// Runs on the BackgroundWorker thread and handles jobs one at a time in queue order. An
        /// exception here ends the loop; any jobs left in the queue start the worker again when it
        /// completes.
        /// </summary>
        public void AutoRun()
        {
            try
            {
                DataSet JobData = new DataSet();
                if (isrun)
                {
                    // Count is checked again on each pass, so jobs added during a run are handled
                    // in that same run.
                    while (JobQueue.Count > 0)
                    {
                        JobQueue.TryDequeue(out JobData);
                        AutoConvert(JobData);
                    }
                }


            }
            catch (System.Exception ex)
            {
                IsRunning = false;
                ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            }
        }

        public DataSet ReadFile(string filePath)
        {

            DataSet setM = new DataSet();
            try
            {
                // A missing file or a read error returns an empty DataSet rather than throwing.
                if (File.Exists(filePath))
                {
                    setM.ReadXml(filePath);

                }
            }
            catch (System.Exception ex)
            {
                ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            }
            return setM;
        }
        public void AutoConvert(DataSet jobdata)
        {
            try
            {
                // Each job starts with a clean result so that a failure in one job doesn't carry
                // over to the next.
                success = true; failreason = "";
                ReflectionStudio.Core.Events.EventDispatcher.Instance.RaiseStatus("开始转换:",
                              ReflectionStudio.Core.Events.StatusEventType.Working);
                // Controls are touched only through Dispatcher.Invoke, because this runs on the
                // worker thread; Invoke waits until the UI update is done.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    listABPOS.Text = "";
                    if (jobdata.Tables.Contains("ABPOS_EXT") && jobdata.Tables["ABPOS_EXT"].Rows.Count > 0)
                        listABPOS.Text += "共转换:" + jobdata.Tables["ABPOS_EXT"].Rows.Count + "生产单;" + System.Environment.NewLine;
                }));

                Convert2Intex(ref success, ref failreason, ref jobdata);
                // The merge happens before success is checked, so the ABKOPF list shows whatever
                // jobdata holds after the conversion attempt.
                SetVITX.Merge(jobdata);
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (SetVITX.Tables.Contains("ABKOPF") && SetVITX.Tables["ABKOPF"].Rows.Count > 0)
                    {
                        foreach (DataRow dr in SetVITX.Tables["ABKOPF"].Rows)
                        {
                            listABPOS.Text += dr["ABKAUFKRS"].ToString() + "-" + dr["ABKAUFLFD"].ToString() + ";" + System.Environment.NewLine;
                        }
                    }
                }));

                // Upload runs only after a successful conversion, and the Saving status is raised
                // only when Execute returns true.
                if (success)
                {
                    if (Upload2Intex(ref jobdata))
                        ReflectionStudio.Core.Events.EventDispatcher.Instance.RaiseStatus("保存到Intex:", ReflectionStudio.Core.Events.StatusEventType.Saving);
                }
            }
            catch (System.Exception ex)
            {
                ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            }
        }
        #endregion



        private void butExcelLoad_Click(object sender, RoutedEventArgs e)
        {

            // A fresh set containing only the mapping is handed to m_Data before the Excel data is
            // loaded into it.
            m_Data.SetExt = new DataSet();
            m_Data.SetExt.Merge(SetMap);
            DataSet iSetExt = m_Data.LoadExcelData();



            // The old rows are cleared before the merge so repeated loads don't pile rows up;
            // AcceptChanges then marks the merged rows as unchanged.
            if (SetData.Tables.Contains("ABPOS_EXT")) SetData.Tables["ABPOS_EXT"].Clear();
            if (SetData.Tables.Contains("ABPOS_MAT")) SetData.Tables["ABPOS_MAT"].Clear();
            SetData.Merge(iSetExt);
            SetData.AcceptChanges();
            if (vwVAFARBEN_EXT.View != null) vwVAFARBEN_EXT.View.MoveCurrentToFirst();
            if (vwABPOS_MAT.View != null) vwABPOS_MAT.View.MoveCurrentToFirst();
            if (SetData.Tables.Contains("ABPOS_MAT"))
            {
                dlgABPOS_EXT.ItemsSource = SetData.Tables["ABPOS_MAT"].DefaultView;

                listGS08N.Text = "";
                
                // Selects rows whose trimmed FS05 is "N"; each one is listed as
                // ABPART_ABPVAR_ABPFARBE under the prompt to check that item's BOM.
                var query = from row in SetData.Tables["ABPOS_MAT"].AsEnumerable()
                            where row["FS05"].ToString().Trim() == "N"
                            select row;
  
                if(query.Count()>0)
                {
                    listGS08N.Text = "请检查以下品种的BOM" + Environment.NewLine;
                }
                else
                {
                    listGS08N.Text = "歪瑞古德，所有品种的BOM都有啦！";                    
                }
                foreach (DataRow dr in query)
                {
                    listGS08N.Text += dr["ABPART"].ToString() + "_"
                        +dr["ABPVAR"].ToString()+"_"+ dr["ABPFARBE"].ToString()+Environment.NewLine;
                }
            }
        }
        private void butDelete_Click(object sender, EventArgs e)
        {
            try
            {
                // Only the exact value "N" blocks the delete; any other text, including an empty
                // box, lets it proceed.
                if (txtDelete.Text.ToString().Trim() == "N")
                {
                    System.Windows.MessageBox.Show("如果你确认删除，请将标志改为Y");
                    return;
                }

                if (m_wintex == null)
                {
                    m_wintex = new RENRATIA2INTEX(OracleDB, proxy, "        ");
                }

                string mandant = "00", aufkrs, aufauftrn;

                // The order type is right-aligned in two characters ("A" becomes " A") and the
                // number is zero-padded to six ("123" becomes "000123"); the client is fixed at
                // "00".
                aufkrs = m_Data.Right("  " + txtABPAUFKRS.Text.ToString().Trim(), 2);
                aufauftrn = m_Data.Right("000000" + txtABPAUFLFD.Text.ToString().Trim(), 6);

                m_wintex.Delete(mandant, aufkrs, aufauftrn);
                // The flag is reset after a delete, so each delete needs a fresh confirmation.
                txtDelete.Text = "N";
            }
            catch (System.Exception ex)
            {
                ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            }
        }
        private void btnQuery_Click(object sender, EventArgs e)
        {
        }
        private void btnPrint_Click(object sender, EventArgs e)
        {
        }

    }
}
