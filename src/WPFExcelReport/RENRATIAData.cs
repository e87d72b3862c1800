/*
 * Loads order workbooks, passes their data through a chain of folders, and maps their lines into
 * record tables. LoadExcelData reads each workbook in EXCEL whose name starts with FSAB and turns
 * its S, M, L and XL quantity columns into one ABPOS_EXT line per size. It then checks that each
 * style has a bill of material, and writes an accepted workbook to an XML file in 01Temp, into its
 * sheets, and to a P_ copy. GetJob moves those XML files through 02Incoming to 03Done, reading one
 * per call. ConvertToIntex maps the ABPOS_EXT lines held in SetExt into order, material, routing
 * and size records, using the map tables in SetExt and the Convert2Intex mapper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.OracleClient;
using System.IO;
using ReflectionStudio.Core;
using ReflectionStudio.Core.Events;
using ExcelX.ExcelLib;
using INTEX.DataBase;
using INTEX.DataBase.Tools;
using System.Windows.Forms;
using Intex.Tools;
namespace WPFExcelReport
{
    /// <summary>
    /// Derives from BaseFunction, from which exAgent, OracleDB, proxy and Left are inherited. The
    /// spreadsheet agent exAgent is shared by LoadExcelData, SaveExcel and ResetSetDispo.
    /// LoadExcelData releases it and sets it to null in its finally block, and ResetSetDispo does
    /// the same right after its load.
    /// </summary>
    public class RENRATIAData:BaseFunction
    {
        public string ApplicationPath
        {
            get
            {

                // Application.ExecutablePath is the full path of the running program file, so this
                // yields the folder that holds it.
                return System.IO.Path.GetDirectoryName(Application.ExecutablePath);   
            }
        }
        
        /// <summary>
        /// Takes at most one job per call. First every file in 01Temp is moved to 02Incoming, then
        /// only the first file found in 02Incoming is moved to 03Done and read. Any others wait for
        /// later calls.
        /// </summary>
        public DataSet GetJob()
        {

            // dsRes receives the XML read from disk, and dsTemp is what is returned. When no file
            // is waiting, or the move or the read fails, the result is an empty DataSet.
            DataSet dsRes = new DataSet();
            DataSet dsTemp = new DataSet();

            try
            {

                string folder1 = @"C:\IntexReport\Data\YCAFSAB\01Temp";

                // Each move keeps the file name and swaps only the 01Temp folder segment.
                // File.Move throws when the target name already exists in 02Incoming. The catch
                // below then ends the call, so the remaining files stay in 01Temp and no job is
                // read this time.
                string[] Files = Directory.GetFiles(folder1);
                foreach (string file in Files)
                {
                    string filepath = file.Replace(@"\01Temp\", @"\02Incoming\");

                    System.IO.File.Move(file, filepath);


                }


                string folder = @"C:\IntexReport\Data\YCAFSAB\02Incoming";
                // Directory.GetFiles gives no guaranteed order, so the file taken is the first one
                // the file system returns, not necessarily the oldest.
                Files = Directory.GetFiles(folder);
                if (Files.Length > 0)
                {
                    string file = Files[0];
                    // The file is moved before it is read, so a file that fails to parse does not
                    // stay in 02Incoming and block the files behind it.
                    string filepath = file.Replace(@"\02Incoming\", @"\03Done\");
                    System.IO.File.Move(file, filepath);
                    // ReadXml infers the tables from the file SaveExcel wrote, normally ABPOS_MAT
                    // and ABPOS_EXT, and Merge copies them into the returned set.
                    dsRes.ReadXml(filepath);
                    dsTemp.Merge(dsRes);

                }

            }
            catch (Exception ex)
            {

                // Failures are only traced. A file that reached 03Done before a read error is not
                // picked up again by later calls, because only 02Incoming is scanned.
                ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            }

            return dsTemp;


        }
    
        /// <summary>
        /// Looks up each ABPOS_MAT line's style, variant and colour in FSFARBEN and, when a row
        /// comes back, writes a note into COMMENTS of the matching lines. The key fields get spaces
        /// appended and then pass through Left with the widths 20, 3 and 10, while the lines keep
        /// their own values. The returned set is a copy made by Merge, and the notes stay in src as
        /// well.
        /// </summary>
        DataSet CheckABPART(ref Boolean IsSuccess, DataSet src , string file)
        {
            DataSet srcBK = new DataSet();
             DataSet RT = new DataSet();
                 var q1 = from dwVA10 in src.Tables["ABPOS_MAT"].AsEnumerable()
                            select new { ABPART = dwVA10.Field<string>("ABPART"), ABPVAR = dwVA10.Field<string>("ABPVAR"), ABPFARBE = dwVA10.Field<string>("ABPFARBE") };

                

                    foreach (var x in q1)
                    {

                        string ABPART = Left(x.ABPART + "            ", 20);
                        string ABPVAR = Left(x.ABPVAR + "                      ", 3);
                        string ABPFARBE = Left(x.ABPFARBE + "               ", 10);
                        DataRow dwRow = this.INTEXDB.FSFARBEN.NewRow();
                        dwRow["FSFMANDANT"] = "00";
                        dwRow["FSFART"] = ABPART;
                        dwRow["FSFVAR"] = ABPVAR;
                        dwRow["FSFFARBE"] = ABPFARBE;
                        // The query runs in mode 1 with the row as key, and its answer is used
                        // only for whether it has a first table with at least one row.
                        RT = this.INTEXDBC.QueryFSFARBEN(dwRow, 1);
                        if (RT.Tables.Count != 0)
                            if (RT.Tables[0].Rows.Count != 0)
                            {
                                DataRow dwSTUELI = RT.Tables[0].Rows[0];
                                var q2 = from row in src.Tables["ABPOS_MAT"].AsEnumerable()
                                         where row["ABPART"] == x.ABPART & row["ABPVAR"] == x.ABPVAR & row["ABPFARBE"] == x.ABPFARBE
                                         select row;
                                if (q2.Count() > 0)
                                {
                                    foreach (DataRow row in q2)
                                    {
                                        row["COMMENTS"] = "款式档案存在";
                                    }
                                }  else
                                {
                                    EventDispatcher.Instance.RaiseStatus( "款式:" +
                                         ABPART + "色号" + ABPFARBE + "未定义"
                                        , StatusEventType.Debug);
                                }

                            }
                    }

            srcBK.Merge(src);
            return srcBK;
        }
        /// <summary>
        /// Marks each ABPOS_MAT line with FS05 "Y" when its style has a bill of material in
        /// FSSTUELI and "N" when not, and copies the "Y" to every ABPOS_EXT line of that style. A
        /// style without a bill clears IsSuccess and raises a status message. IsSuccess is never
        /// set back to true here. Both tables need an FS05 column: writing to a missing column
        /// throws, and ConsolidateData then fails the check.
        /// </summary>
        DataSet CheckFS05(ref Boolean IsSuccess, DataSet src, string file)
        {
            DataSet srcBK = new DataSet();
            DataSet RT = new DataSet();
            var q1 = from dwABPOS in src.Tables["ABPOS_MAT"].AsEnumerable()
                     select new { ABPART = dwABPOS.Field<string>("ABPART") };
          
            // processed lists the padded styles already queried, each followed by ";", so a style
            // shared by several lines is looked up and marked only once.
            string processed = "";
            foreach(var style in q1)
            {
                string ABPART = Left(style.ABPART + "            ", 20);
                if (!processed.Contains(ABPART + ";"))
                {
                    processed = processed + ABPART + ";";
                    DataRow dwRow = this.INTEXDB.FSSTUELI.NewRow();
                    dwRow["FSSMANDANT"] = "00";
                    dwRow["FSSART"] = ABPART;
                    // The query runs in mode 2. The answer has to contain a table named FSSTUELI,
                    // otherwise reading it below throws and ends the whole check.
                    RT = this.INTEXDBC.QueryFSSTUELI(dwRow, 2);
                    // Lines are matched on the trimmed style, so "A1" and "A1   " count as the
                    // same style.
                    var q2 = from row in src.Tables["ABPOS_MAT"].AsEnumerable()
                             where row["ABPART"].ToString().Trim() == ABPART.Trim()
                             select row;
                    foreach (DataRow row in q2)
                    {
                        // "N" is written first and replaced when the bill exists, so every line of
                        // a checked style ends with one of the two values.
                        row["FS05"] = "N" ;
                        var q3 = from rowg in RT.Tables["FSSTUELI"].AsEnumerable()
                                 where rowg["FSSART"].ToString().Trim() == row["ABPART"].ToString().Trim() 
                                 select row;

                        if (q3.Count() > 0)
                        {
                            row["FS05"] = "Y";
                            // The per-size lines that ConvertToLine made for the same style get
                            // the same mark. Only "Y" is copied, and lines of a style without a
                            // bill keep whatever FS05 they had.
                            var q4 = from rowb in src.Tables["ABPOS_EXT"].AsEnumerable()
                                     where rowb["ABPART"].ToString().Trim() == row["ABPART"].ToString().Trim()
                                     select rowb;
                            foreach (DataRow rowb in q4)
                            {
                                rowb["FS05"] = "Y";

                            }
                        }
                        else
                        {
                            IsSuccess = false;
                            EventDispatcher.Instance.RaiseStatus("款式:" +
                                                    row["ABPART"].ToString().Trim() + "BOM 未定义"
                                                   , StatusEventType.Debug);
                        }
                    }
               
                }

            }
            srcBK.Merge(src);
            return srcBK;
         }
        DataSet ConvertToLine(DataSet src, String file)
        {
            double x = 0;
            DataSet result = new DataSet();
            DataSet srcSW = new DataSet();
            // A fresh mapper is built from the current SetExt before any mapping, because
            // Convert2ABPOS_EXT works through this field. dwIntexStd is then taken from it.
            Convert2Intex = new Convert2Intex(SetExt, dwIntexStd, OracleDB, proxy);
            dwIntexStd = Convert2Intex.dwIntexStd;
            if (src.Tables.Contains("ABPOS_EXT"))
                {
                    // Lines that came in with the workbook are dropped, so ABPOS_EXT is made only
                    // from the size columns.
                    src.Tables["ABPOS_EXT"].Clear();
                }
            // dicPos holds the last position used per order key, which is the trimmed ABPAUFKRS
            // followed by the trimmed ABPAUFLFD. processed mirrors its keys with ";" separators,
            // so Add, which throws on a repeated key, is called once per key.
            Dictionary <string , int > dicPos = new  Dictionary <string , int>();
            string order = "";
            string processed = "";
            int pos = 1;
            var q4 = from dwMTX in src.Tables["ABPOS_MAT"].AsEnumerable()
                     select dwMTX;
            foreach (DataRow dwMTX in q4)
            {
                string sizes = dwMTX["ABPGROES"].ToString();
                order = dwMTX["ABPAUFKRS"].ToString().Trim() + dwMTX["ABPAUFLFD"].ToString().Trim();
                if (!(";" + processed).Contains(";" + order + ";"))
                {
                    processed = processed + order + ";";
                    dicPos.Add(order, 0);

                }
                // Example: a line of order 10/55 with S 10, M 0, L 5 and XL blank gives two lines,
                // S with 10 at position 1 and L with 5 at position 2. The next line of the same
                // order starts at position 3, however many rows lie between.
                if (sizes.Trim() != "")
                {
                    x = Convert.ToDouble(sizes);
                    if (x > 0)
                    {
                        // The size code and quantity are written onto the source row itself, which
                        // is what the mapping reads. After the loop the row keeps the values of
                        // its last positive size.
                        dwMTX["ABPGROE"] = "S";
                        dwMTX["ABPSOLLMENGE7"] = dwMTX["ABPGROES"];
                        // Convert2ABPOS_EXT returns a set whose first table has exactly one row,
                        // so Tables[0].Rows[0] is the new line.
                        srcSW = Convert2ABPOS_EXT(dwMTX);
                        pos = dicPos[order];
                        pos++;
                        dicPos[order] = pos;
                        srcSW.Tables[0].Rows[0]["ABPAUFPOS"] = pos;
                        // Merge appends the line to result's ABPOS_EXT table, which the first
                        // merge creates.
                        result.Merge(srcSW);
                    }
                }
                sizes = dwMTX["ABPGROEM"].ToString();
                if (sizes.Trim() != "")
                {
                    x = Convert.ToDouble(sizes);
                    if (x > 0)
                    {
                        dwMTX["ABPGROE"] = "M";
                        dwMTX["ABPSOLLMENGE7"] = dwMTX["ABPGROEM"];
                        srcSW = Convert2ABPOS_EXT(dwMTX);
                        pos = dicPos[order];
                        pos++;
                        dicPos[order] = pos;
                        srcSW.Tables[0].Rows[0]["ABPAUFPOS"] = pos;
                        result.Merge(srcSW);
                    }
                }
                sizes = dwMTX["ABPGROEL"].ToString();
                if (sizes.Trim() != "")
                {
                    x = Convert.ToDouble(sizes);
                    if (x > 0)
                    {
                        dwMTX["ABPGROE"] = "L";
                        dwMTX["ABPSOLLMENGE7"] = dwMTX["ABPGROEL"]; 
                        srcSW = Convert2ABPOS_EXT(dwMTX);
                        pos = dicPos[order];
                        pos++;
                        dicPos[order] = pos;
                        srcSW.Tables[0].Rows[0]["ABPAUFPOS"] = pos;
                        result.Merge(srcSW);
                    }
                }
                sizes = dwMTX["ABPGROEXL"].ToString();
                if (sizes.Trim() != "")
                {
                    x = Convert.ToDouble(sizes);
                    if (x > 0)
                    {
                        dwMTX["ABPGROE"] = "XL";
                        dwMTX["ABPSOLLMENGE7"] = dwMTX["ABPGROEXL"]; 
                        srcSW = Convert2ABPOS_EXT(dwMTX);
                        pos = dicPos[order];
                        pos++;
                        dicPos[order] = pos;
                        srcSW.Tables[0].Rows[0]["ABPAUFPOS"] = pos;
                        result.Merge(srcSW);
                    }
                }
                

            }





            // result holds only the new ABPOS_EXT lines, or no table at all when no size value was
            // positive.
            return result;

        }

/// <summary>
/// Runs the style checks on src and returns their output. A set without an ABPOS_MAT table, or with
/// an empty one, comes back as a copy with IsSuccess cleared, so the caller saves nothing for it.
/// </summary>
DataSet ConsolidateData(ref Boolean IsSuccess, DataSet src, string file)
        {
            DataSet result = new DataSet();
            DataSet srcBK = new DataSet();
            bool check1 = false;
            bool check05 = true;
            try
            {
                if (!src.Tables.Contains("ABPOS_MAT"))
                {
                    result.Merge(src);
                    IsSuccess = false;
                    return result;
                }
                if (src.Tables["ABPOS_MAT"].Rows.Count == 0)
                {
                    result.Merge(src);
                    IsSuccess = false;
                    return result;
                }
               
                if (check1)
                {
                    srcBK = CheckABPART(ref IsSuccess, src, file);
                    result.Merge(srcBK);
                }
                if (check05)
                {
                    // CheckFS05 can clear IsSuccess, and the copy it returns, carrying the FS05
                    // marks, becomes the result.
                    srcBK = CheckFS05(ref IsSuccess,src, file );
                    result.Merge(srcBK);
                }
            }
            catch (Exception ex)
            {
                // An exception fails the check, so the file is not saved with a partial result.
                IsSuccess = false;
                ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            }
                return result;
 
            
        
        }
        /// <summary>
        /// Stores one accepted workbook's data in three places: an XML file in 01Temp for GetJob,
        /// the ABPOS_MAT and ABPOS_EXT sheets of the workbook open in exAgent, and a copy of the
        /// workbook named with a P_ prefix in fileroot. The source workbook is then deleted. The
        /// copy's name no longer starts with FSAB, so LoadExcelData does not load it again.
        /// </summary>
        void SaveExcel(DataSet src, string ShortName, string file, string fileroot  )
        {

            #region 拷贝数据
            // The XML name is the workbook name with ".xls" replaced by an underscore, the current
            // file time and ".XML". For example, FSAB01.xls becomes FSAB01_, then the file time
            // digits, then .XML.
            string tempFilename = @"C:\IntexReport\Data\YCAFSAB\01Temp\" + ShortName.Replace (".xls","_" + DateTime.Now.ToFileTime ().ToString () + ".XML");
            if (File.Exists(tempFilename))
                File.Delete(tempFilename);
            if (src != null)
            {
              
                src.WriteXml(tempFilename);
            }

            #endregion
            exAgent.SetCurrentSheet("ABPOS_MAT");

            // Each table is written starting at row 3, column 1 of the sheet with the same name.
            exAgent.DataTableToExcel(src.Tables["ABPOS_MAT"], 3, 1);
            exAgent.SetCurrentSheet("ABPOS_EXT");
            exAgent.DataTableToExcel(src.Tables["ABPOS_EXT"], 3, 1);
            
            
            // The workbook is saved and closed before File.Copy runs, so the copy is taken from
            // the saved file.
            exAgent.Save("");
            exAgent.Close();
            exAgent.SetCurrentSheet("ABPOS_MAT");
            // An older copy of the same name is deleted first, since File.Copy without overwrite
            // throws when the target exists.
            if (File.Exists(fileroot + @"\P_" + ShortName))
                File.Delete(fileroot + @"\P_" + ShortName);
            File.Copy(file, fileroot + @"\P_" + ShortName);
            File.Delete(file);
                            
            EventDispatcher.Instance.RaiseStatus("装载:" +
                                    ShortName + "完成"
                                   , StatusEventType.Debug);


        }

        /// <summary>
        /// Creates the folder tree that LoadExcelData and GetJob use, from the root down, and
        /// leaves existing folders as they are. Workbooks to load go into EXCEL, and the XML files
        /// pass from 01Temp through 02Incoming to 03Done.
        /// </summary>
        void CheckDirectory()
        {
            string fileroot = @"C:\IntexReport";
            if (!Directory.Exists(fileroot))
                            Directory.CreateDirectory(fileroot);
            fileroot = @"C:\IntexReport\Data";
            if (!Directory.Exists(fileroot))
                            Directory.CreateDirectory(fileroot);
            fileroot = @"C:\IntexReport\Data\YCAFSAB";
            if (!Directory.Exists(fileroot))
                            Directory.CreateDirectory(fileroot);
            fileroot = @"C:\IntexReport\Data\YCAFSAB\EXCEL";
            if (!Directory.Exists(fileroot))
                            Directory.CreateDirectory(fileroot);
             fileroot = @"C:\IntexReport\Data\YCAFSAB\01Temp";
            if (!Directory.Exists(fileroot))
                            Directory.CreateDirectory(fileroot);
             fileroot = @"C:\IntexReport\Data\YCAFSAB\02Incoming";
            if (!Directory.Exists(fileroot))
                            Directory.CreateDirectory(fileroot);
            fileroot = @"C:\IntexReport\Data\YCAFSAB\03Done";
            if (!Directory.Exists(fileroot))
                            Directory.CreateDirectory(fileroot);
        }
        /// <summary>
        /// Loads every workbook in the EXCEL folder whose name starts with "FSAB". Each one goes
        /// through these steps in this order: read, drop old lines, expand sizes into lines, check
        /// bills, then save and archive. The return value holds the data of the last file
        /// processed, and of the files before it back to the first one that failed.
        /// </summary>
        public DataSet LoadExcelData()
        {
            DataSet result = new DataSet();
            DataSet srcBK = new DataSet();
            // IsSuccess is only ever cleared inside the loop, never set back to true. After one
            // workbook fails, no later workbook in the same call is saved, and their data keeps
            // collecting in result.
            Boolean IsSuccess = true  ;

            try
            {
                CheckDirectory();
                

                #region 差订单所有EXCEL文件
                string fileroot = @"C:\IntexReport\Data\YCAFSAB\EXCEL";
                // Only the top level of EXCEL is scanned.
                string[] files = Directory.GetFiles(fileroot);
                foreach (string file in files)
                {
                    // The short name is the text after the last backslash, such as FSAB01.xls.
                    // StartsWith is case-sensitive, so only an upper-case FSAB prefix is loaded,
                    // and the P_ copies written by SaveExcel are passed over.
                    string ShortName = file.Substring(file.LastIndexOf(@"\") + 1);
                    if (ShortName.StartsWith("FSAB"))
                    {
                        EventDispatcher.Instance.RaiseStatus("装载:" +
                                                 ShortName + "开始"
                                                , StatusEventType.Debug);
                        // The agent is opened on the first matching workbook and kept for the rest
                        // of the loop. SaveExcel closes it but does not set it to null.
                        if (exAgent == null)
                        {
                            exAgent = new ExcelAgent(file);
                        }

                        if (File.Exists(file))
                        {
                            srcBK = new DataSet();
                            srcBK = exAgent.LoadDataTableDef(file, "", 50);
                            // ABPOS_EXT lines read from the workbook are dropped, because
                            // ConvertToLine builds them again from the size columns.
                            if (srcBK.Tables.Contains("ABPOS_EXT"))
                            {
                                srcBK.Tables["ABPOS_EXT"].Clear();
                            }

                            // A saved workbook's data is not carried into the next one.
                            if (IsSuccess) result = new DataSet();
                            result.Merge(srcBK);
                          
                            // ConvertToLine returns only the new ABPOS_EXT lines, and these are
                            // added to the same result as the workbook's tables.
                            srcBK = ConvertToLine(srcBK, file);
                            result.Merge(srcBK);
                                                        
                            // The check runs on the merged result: this file's data, and after a
                            // failure that of the earlier files, which are then not saved.
                            srcBK = ConsolidateData(ref IsSuccess, result, file);
                            if (IsSuccess)
                            {
                                // result is rebuilt from the checked copy alone, so the saved data
                                // carries the FS05 marks.
                                result = new DataSet();

                                result.Merge(srcBK);
                                // Only a workbook that passed the check is written out and copied;
                                // a failed one stays in EXCEL under its own name.
                                SaveExcel(result, ShortName, file, fileroot);
                              
                            }
                        }
                    }
                }

            }


            #endregion
            catch (Exception ex)
            {
                // An exception, such as one from a non-numeric size value, ends the loop for all
                // remaining workbooks, and result keeps what had been merged so far.
                ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            }
            finally
            {
                // This runs whether or not the loop failed, so the spreadsheet process is ended
                // and the next load starts with a new agent.
                if (exAgent != null)
                {
                    exAgent.Save("");
                    exAgent.Close();
                    exAgent.Dispose();
                    exAgent.KillExcelProcess();
                    GC.Collect();
                    exAgent = null;
                }
            }

            return result;
        }
        /// <summary>
        /// Builds the order header record from a finished line. The other Convert2 mappers follow
        /// the same pattern: Convert2Intex.GetCovnertValue applies, one by one, the rows of a
        /// SetExt map table whose FILE equals the target table name to a new row of an empty table
        /// with that name. That single row is returned in a new DataSet. Convert2Intex has to be
        /// set first, and a missing map table makes AsEnumerable throw.
        /// </summary>
        public DataSet Convert2ABKOPF(DataRow dwData)
        {
            DataSet result = new DataSet();

            DataTable dtMap = SetExt.Tables["ABKOPF_MAP"];
            DataTable dtRecord = new DataTable();
            dtRecord.TableName = "ABKOPF";
            DataRow drRecord = dtRecord.NewRow();
            var q = from dwMap in dtMap.AsEnumerable()
                    where dwMap["FILE"].ToString().Trim() == "ABKOPF"
                    select dwMap;
            foreach (DataRow dwMap in q)
            {
                Convert2Intex.GetCovnertValue(ref drRecord, dwMap, dwData);
            }

            dtRecord.Rows.Add(drRecord);
            EventDispatcher.Instance.RaiseStatus("转换生产单头AB04:" +
                        dwData["ABPAUFKRS"].ToString() + "-" + dwData["ABPAUFLFD"].ToString()
                       , StatusEventType.Info);


            // Merge copies the table into the returned set, so callers can merge the results of
            // many lines into one table of that name.
            result.Merge(dtRecord);
            return result;

        }
        /// <summary>
        /// Maps one ICC_ABPOSFS record from an ABPOS line. Convert2ABPOS calls it once per order
        /// and colour, and then writes each line's quantity into the column named after the line's
        /// size.
        /// </summary>
        public DataSet Convert2ABPOSFS(DataRow dwData)
        {
            DataSet result = new DataSet();

            DataTable dtMap = SetExt.Tables["ICC_ABPOSFS_MAP"];
            DataTable dtRecord = new DataTable();
            dtRecord.TableName = "ICC_ABPOSFS";
            DataRow drRecord = dtRecord.NewRow();
            var q = from dwMap in dtMap.AsEnumerable()
                    where dwMap["FILE"].ToString().Trim() == "ICC_ABPOSFS"
                    select dwMap;
            foreach (DataRow dwMap in q)
            {
                Convert2Intex.GetCovnertValue(ref drRecord, dwMap, dwData);
            }

            dtRecord.Rows.Add(drRecord);


            result.Merge(dtRecord);
            return result;

        }
        /// <summary>
        /// Maps a size-expanded ABPOS_MAT row to one ABPOS_EXT line. ConvertToLine sets ABPGROE and
        /// ABPSOLLMENGE7 on the row before calling it.
        /// </summary>
        public DataSet Convert2ABPOS_EXT(DataRow dwData)
        {
            DataSet result = new DataSet();

            DataTable dtMap = SetExt.Tables["ABPOS_EXT_MAP"];
            DataTable dtRecord = new DataTable();
            dtRecord.TableName = "ABPOS_EXT";
            DataRow drRecord = dtRecord.NewRow();
            var q = from dwMap in dtMap.AsEnumerable()
                    where dwMap["FILE"].ToString().Trim() == "ABPOS_EXT"
                    select dwMap;
            foreach (DataRow dwMap in q)
            {
                Convert2Intex.GetCovnertValue(ref drRecord, dwMap, dwData);
            }

            dtRecord.Rows.Add(drRecord);


            result.Merge(dtRecord);
            return result;

        }
        /// <summary>
        /// Maps the ABPR record of one order line. dwData must have ABPAUFKRS, ABPAUFLFD and
        /// ABPAUFPOS columns, or building the status text throws.
        /// </summary>
        public DataSet Convert2ABPR(DataRow dwData)
        {
            DataSet result = new DataSet();

            DataTable dtMap = SetExt.Tables["ABPR_MAP"];
            DataTable dtRecord = new DataTable();
            dtRecord.TableName = "ABPR";
            DataRow drRecord = dtRecord.NewRow();
            var q = from dwMap in dtMap.AsEnumerable()
                    where dwMap["FILE"].ToString().Trim() == "ABPR"
                    select dwMap;
            EventDispatcher.Instance.RaiseStatus("转换ABPR:" +
                      dwData["ABPAUFKRS"].ToString() + "-" + dwData["ABPAUFLFD"].ToString () +
                      "-" + dwData["ABPAUFPOS"].ToString ()
                     , StatusEventType.Info);
            foreach (DataRow dwMap in q)
            {
                Convert2Intex.GetCovnertValue(ref drRecord, dwMap, dwData);
            }

            dtRecord.Rows.Add(drRecord);


            result.Merge(dtRecord);
            return result;

        }
        /// <summary>
        /// Builds the routing records of one order line: one ABFOLGE record for each APFOLGE row
        /// found under client "00" for the line's ABPANRKR and ABPALFDNR. When the query returns no
        /// table, the result is an empty set.
        /// </summary>
        public DataSet Convert2ABFOLGE(DataRow dwABPOS)
        {
            DataSet result = new DataSet();
            try
            {
                DataTable tbTemp;
                // SetExt.Merge adds a copy of tbTemp, so afterwards the table is looked up by name
                // instead of used through tbTemp. Because it is cleared on later calls, ABPOS_NEW
                // holds exactly the current line while the routing is mapped.
                if (!SetExt.Tables.Contains("ABPOS_NEW"))
                {
                    tbTemp = dwABPOS.Table.Clone();
                    tbTemp.TableName = "ABPOS_NEW";
                    SetExt.Merge(tbTemp);
                }
                else
                {
                    SetExt.Tables["ABPOS_NEW"].Clear();
                }
                DataRow drTemp = SetExt.Tables["ABPOS_NEW"].NewRow();
                // ItemArray copies values by position into the layout cloned on the first call,
                // and an array longer than that layout throws.
                drTemp.ItemArray = dwABPOS.ItemArray;
                SetExt.Tables["ABPOS_NEW"].Rows.Add(drTemp);
                string ANRKR = dwABPOS["ABPANRKR"].ToString();
                string ALFDNR = dwABPOS["ABPALFDNR"].ToString();

                DataSet dsAPFOLGE = INTEXDBC.QueryAPFOLGE("00", ANRKR, ALFDNR);
                if (dsAPFOLGE.Tables.Count == 0)
                    return result;
                DataTable dtAPFOLGE = dsAPFOLGE.Tables[0];
                dtAPFOLGE.TableName = "APFOLGE";

                DataTable dwIntexMAP = SetExt.Tables["ABFOLGE_MAP"];
                DataTable dtRecord = new DataTable();
                dtRecord.TableName = "ABFOLGE";
                DataRow drRecord = dtRecord.NewRow();
                var q = from dwMap in dwIntexMAP.AsEnumerable()
                        where dwMap["FILE"].ToString().Trim() == "ABFOLGE"
                        select dwMap;
                EventDispatcher.Instance.RaiseStatus("转换ABFOLGE:",
                       StatusEventType.Info);
                // The map rows are applied once per APFOLGE row, and a new row is started after
                // each add, so record n takes its values from APFOLGE row n. For example, three
                // routing steps give three ABFOLGE rows.
                foreach (DataRow drItemX in dtAPFOLGE.Rows)
                {
                    foreach (DataRow dwMap in q)
                    {

                        Convert2Intex.GetCovnertValue(ref drRecord, dwMap, drItemX);
                    }

                    dtRecord.Rows.Add(drRecord);
                    drRecord = dtRecord.NewRow();
                }

                result.Merge(dtRecord);
            }
            catch (Exception ex)
            {
                // Errors are only traced, and the result may then hold no ABFOLGE table; the
                // line is then converted without routing.
                ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            }

            return result;

        }
        /// <summary>
        /// Maps the ABAUFM record of one order line from ABAUFM_MAP.
        /// </summary>
        public DataSet Convert2ABAUFM(DataRow dwData)
        {
            DataSet result = new DataSet();

            DataTable dtMap = SetExt.Tables["ABAUFM_MAP"];
            DataTable dtRecord = new DataTable();
            dtRecord.TableName = "ABAUFM";
            DataRow drRecord = dtRecord.NewRow();
            var q = from dwMap in dtMap.AsEnumerable()
                    where dwMap["FILE"].ToString().Trim() == "ABAUFM"
                    select dwMap;
            foreach (DataRow dwMap in q)
            {
                Convert2Intex.GetCovnertValue(ref drRecord, dwMap, dwData);
            }

            dtRecord.Rows.Add(drRecord);


            result.Merge(dtRecord);
            return result;

        }
        /// <summary>
        /// Maps a bill row of material kind T into an FDECK record using FDECKB_MAP. Convert2FDECKZ
        /// writes to the same FDECK table name from FDECKZ_MAP, so when both are merged into one
        /// set, their rows share a single FDECK table.
        /// </summary>
        public DataSet Convert2FDECKB(DataRow dwData)
        {
            DataSet result = new DataSet();

            DataTable dtMap = SetExt.Tables["FDECKB_MAP"];
            DataTable dtRecord = new DataTable();
            dtRecord.TableName = "FDECK";
            DataRow drRecord = dtRecord.NewRow();
            var q = from dwMap in dtMap.AsEnumerable()
                    where dwMap["FILE"].ToString().Trim() == "FDECK"
                    select dwMap;
            foreach (DataRow dwMap in q)
            {
                Convert2Intex.GetCovnertValue(ref drRecord, dwMap, dwData);
            }

            dtRecord.Rows.Add(drRecord);


            result.Merge(dtRecord);
            return result;

        }
        /// <summary>
        /// Maps the FDECK record that Convert2ABPOS makes for each line before its bill lookup,
        /// using FDECKZ_MAP.
        /// </summary>
        public DataSet Convert2FDECKZ(DataRow dwData)
        {
            DataSet result = new DataSet();

            DataTable dtMap = SetExt.Tables["FDECKZ_MAP"];
            DataTable dtRecord = new DataTable();
            dtRecord.TableName = "FDECK";
            DataRow drRecord = dtRecord.NewRow();
            var q = from dwMap in dtMap.AsEnumerable()
                    where dwMap["FILE"].ToString().Trim() == "FDECK"
                    select dwMap;
            foreach (DataRow dwMap in q)
            {
                Convert2Intex.GetCovnertValue(ref drRecord, dwMap, dwData);
            }

            dtRecord.Rows.Add(drRecord);


            result.Merge(dtRecord);
            return result;

        }
        /// <summary>
        /// Used by Convert2ABPOS for bill rows of material kind M. Only the line is passed in, and
        /// at that moment the bill row itself sits alone in SetExt's FSSTUELI_EXT.
        /// </summary>
        public DataSet Convert2MDECK (DataRow dwData)
        {
            DataSet result = new DataSet();

            DataTable dtMap = SetExt.Tables["MDECK_MAP"];
            DataTable dtRecord = new DataTable();
            dtRecord.TableName = "MDECK";
            DataRow drRecord = dtRecord.NewRow();
            var q = from dwMap in dtMap.AsEnumerable()
                    where dwMap["FILE"].ToString().Trim() == "MDECK"
                    select dwMap;
            foreach (DataRow dwMap in q)
            {
                Convert2Intex.GetCovnertValue(ref drRecord, dwMap, dwData);
            }

            dtRecord.Rows.Add(drRecord);


            result.Merge(dtRecord);
            return result;
 
        }
        /// <summary>
        /// Used for bill rows of kind F. Convert2ABPOS reads WDART, WDVAR and WDFARBE back from
        /// this record for a main position, so WDECK_MAP has to fill those columns.
        /// </summary>
        public DataSet Convert2WDECK(DataRow dwData)
        {
            DataSet result = new DataSet();

            DataTable dtMap = SetExt.Tables["WDECK_MAP"];
            DataTable dtRecord = new DataTable();
            dtRecord.TableName = "WDECK";
            DataRow drRecord = dtRecord.NewRow();
            var q = from dwMap in dtMap.AsEnumerable()
                    where dwMap["FILE"].ToString().Trim() == "WDECK"
                    select dwMap;
            foreach (DataRow dwMap in q)
            {
                Convert2Intex.GetCovnertValue(ref drRecord, dwMap, dwData);
            }

            dtRecord.Rows.Add(drRecord);


            result.Merge(dtRecord);
            return result;

        }
        /// <summary>
        /// Used for bill rows of kind G. The record table is named GAAUF, while its map table is
        /// GAAUF733_MAP.
        /// </summary>
        public DataSet Convert2GAAUF733(DataRow dwData)
        {
            DataSet result = new DataSet();

            DataTable dtMap = SetExt.Tables["GAAUF733_MAP"];
            DataTable dtRecord = new DataTable();
            dtRecord.TableName = "GAAUF";
            DataRow drRecord = dtRecord.NewRow();
            var q = from dwMap in dtMap.AsEnumerable()
                    where dwMap["FILE"].ToString().Trim() == "GAAUF"
                    select dwMap;
            foreach (DataRow dwMap in q)
            {
                Convert2Intex.GetCovnertValue(ref drRecord, dwMap, dwData);
            }

            dtRecord.Rows.Add(drRecord);


            result.Merge(dtRecord);
            return result;

        }
        /// <summary>
        /// Holds "KRS+LFD;" keys of the orders that already have a header. Convert2ABPOS also uses
        /// it for "KRS+LFD+colour;" keys. It is emptied when Convert2ABPOS starts and after the header pass.
        /// </summary>
        public string processed = "";
        public string ITXMANDANT = "00";
        public string ITXDBVERSION = "50.24";
        public string ITXUSER = "INTEXMAP";
        public string ITXDATE = "20120723";
        public string ITXLOOMTYPE = "T610  ";
        /// <summary>
        /// ITXFART, ITXGART and ITXBART hold 20 spaces and the colour fields hold 10, the same
        /// widths CheckABPART passes to Left for the style and colour keys.
        /// </summary>
        public string ITXFART = "                    ";
        public string ITXGART = "                    ";
        public string ITXBART = "                    ";
        public string ITXFVAR = "  ";
        public string ITXGVAR = "  ";
        public string ITXBVAR = "1 ";
        public string ITXFCOLOR = "          ";
        public string ITXGCOLOR = "          ";
        public string ITXBCOLOR = "          ";
        public string ITXFFINISH = "          ";
        public string ITXCADID = "1";

    public string ITXWBLO = "TX";
public string ITXWBLB = "01";
    /// <summary>
    /// Supplies empty rows in the layouts of FSFARBEN and FSSTUELI, which the checks and
    /// Convert2ABPOS fill in as query keys.
    /// </summary>
    SETINTEXDB INTEXDB = new SETINTEXDB();

        /// <summary>
        /// Row of standard values, taken from Convert2Intex each time a new mapper is built.
        /// Convert2ABPOS writes the order fields ITXABKRS and ITXABLFD into it.
        /// </summary>
        DataRow dwIntexStd;
        /// <summary>
        /// Shared mapper. ConvertToLine and ConvertToIntex each replace it before mapping, and
        /// every Convert2 method depends on it.
        /// </summary>
        public Convert2Intex Convert2Intex;
    /// <summary>
    /// Holds the map tables, the ABPOS_EXT lines to convert, and the scratch tables ABPOS_NEW and
    /// FSSTUELI_EXT. Only the connection constructor creates it empty, and ConvertToIntex merges
    /// its output back into it.
    /// </summary>
    public DataSet SetExt;
        /// <summary>
        /// Database query helper, created only by the constructor that takes an OracleConnection.
        /// The other two constructors leave it null, so the checks and Convert2ABPOS need that
        /// constructor.
        /// </summary>
        INTEXDBC INTEXDBC;

 

        public string CADCHAR = " ";
        public string ITXCHAR = " ";
        

public Dictionary<String , object> CADTable  = new Dictionary<string,object>();

public RENRATIAData ()
{

}
/// <summary>
/// Prepares the instance for conversion. SetExt starts empty and has to be filled with map tables
/// and ABPOS_EXT lines before ConvertToIntex is called. userID defaults to eight spaces.
/// </summary>
public RENRATIAData (OracleConnection _OracleDB,IntexReptServBLClient _proxy, string userID = "        ")
            : base(_OracleDB, _proxy, userID)
        {
            SetExt = new DataSet();
            INTEXDBC = new INTEXDBC(_OracleDB, _proxy);
        }
    public RENRATIAData(Dictionary<String, object> DicGlobalPara)
            : base(DicGlobalPara)
        {
        }
        /// <summary>
        /// Rebuilds PRODSETUP.XML from the PRODSETUP.xls workbook in Report\Interface under the
        /// application path, then returns the set as LoadSetDispo reads it back. When the workbook
        /// is missing, an empty set is returned and the XML file is left as it was.
        /// </summary>
        public DataSet ResetSetDispo(string setID = "")
        {
            DataSet dsDispo = new DataSet();
            DataSet dsTemp = new DataSet();
            try
            {
                string path = Path.Combine(ReflectionStudio.Core.PathHelper.ApplicationPath, @"Report\Interface\" + "PRODSETUP.xls");
                if (!File.Exists(path))
                {
                    return dsDispo;
                }
                if (exAgent == null)
                {
                    exAgent = new ExcelAgent(path);
                }
                dsTemp = exAgent.LoadDataTableDef(path, "", 100);
                // The agent is let go at once, so no later load finds it bound to this workbook.
                exAgent.Close();
                exAgent.Dispose();
                exAgent.KillExcelProcess();
                exAgent = null;

                path = Path.Combine(ReflectionStudio.Core.PathHelper.ApplicationPath, @"Report\Interface\" + "PRODSETUP.XML");
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                dsTemp.WriteXml(path);
                dsTemp = new DataSet();
                // Reading the new file back means the caller gets exactly what later LoadSetDispo
                // calls will return.
                dsTemp = LoadSetDispo(setID);
                dsDispo.Merge(dsTemp);

            }
            catch (Exception ex)
            {
                ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            }
            return dsDispo;
        }



        /// <summary>
        /// Reads the setup last written by ResetSetDispo. With no file, or one that cannot be read,
        /// the result is empty. ReadXml infers the tables from the file's content.
        /// </summary>
        public DataSet LoadSetDispo(string setID = "")
        {
            DataSet dsDispo = new DataSet();
            DataSet dsTemp = new DataSet();
            try
            {
                string path = Path.Combine(ReflectionStudio.Core.PathHelper.ApplicationPath, @"Report\Interface\" + "PRODSETUP.XML");
                if (!File.Exists(path))
                {
                    return dsDispo;
                }
                dsTemp.ReadXml(path);
                dsDispo.Merge(dsTemp);

            }
            catch (Exception ex)
            {
                ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            }
            return dsDispo;
        }

        /// <summary>
        /// Writes one table to DATADISPO.XML under Report\Interface, replacing any earlier file.
        /// Merge copies tbDispo into a new set, so the caller's table stays outside that set.
        /// </summary>
        public void SaveSetDispo(DataTable tbDispo)
        {
            DataSet dsTemp = new DataSet();
            try
            {
                dsTemp.Merge(tbDispo);
                string path = Path.Combine(ReflectionStudio.Core.PathHelper.ApplicationPath, @"Report\Interface\" + "DATADISPO.XML");
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                dsTemp.WriteXml(path);
            }
            catch (Exception ex)
            {
                ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            }
        }

        /// <summary>
        /// Converts the ABPOS_EXT lines in SetExt into record tables and returns the ones listed
        /// below that Convert2ABPOS produced. success is only ever set to false here, so the caller
        /// passes it in as true.
        /// </summary>
        public DataSet ConvertToIntex(ref bool success, ref string failreason)
        {
            DataSet resultDS = new DataSet();
            DataSet ds = new DataSet();

            try
            {
                // A new mapper is built from the current SetExt, so it works with the map tables
                // as they are now.
                Convert2Intex = new Convert2Intex(SetExt,dwIntexStd,OracleDB,proxy);
                dwIntexStd = Convert2Intex.dwIntexStd;

                // A SetExt without an ABPOS_EXT table throws here, and the catch reports it as a
                // failure. Zero lines give an empty result with success unchanged.
                if (SetExt.Tables["ABPOS_EXT"].Rows.Count >0)
                {
                    ds=Convert2ABPOS();
                    // The whole output is merged into SetExt as well, so SetExt holds tables such
                    // as ABPOS after this call.
                    SetExt.Merge(ds);
                       if (ds.Tables.Contains("ABPOS"))
                    {
                    resultDS.Merge(ds.Tables["ABPOS"]);
                    }
                    if (ds.Tables.Contains("ABKOPF"))
                    {
                    resultDS.Merge(ds.Tables["ABKOPF"]);
                    }
                    if (ds.Tables.Contains("ABPR"))
                    {
                    resultDS.Merge(ds.Tables["ABPR"]);
                    }
                    if (ds.Tables.Contains("ABAUFM"))
                    {
                    resultDS.Merge(ds.Tables["ABAUFM"]);
                    }
                    if (ds.Tables.Contains("GAAUF"))
                    {
                    resultDS.Merge(ds.Tables["GAAUF"]);
                    }
                    if (ds.Tables.Contains("WDECK"))
                    {
                    resultDS.Merge(ds.Tables["WDECK"]);
                    }
                    if (ds.Tables.Contains("MDECK"))
                    {
                    resultDS.Merge(ds.Tables["MDECK"]);
                    }
                    if (ds.Tables.Contains("FDECK"))
                    {
                    resultDS.Merge(ds.Tables["FDECK"]);
                    }
                    if (ds.Tables.Contains("ABFOLGE"))
                    {
                        resultDS.Merge(ds.Tables["ABFOLGE"]);
                    }
                    if (ds.Tables.Contains("ICC_ABPOSFS"))
                    {
                        resultDS.Merge(ds.Tables["ICC_ABPOSFS"]);
                    }

                }
            
            }
            catch (Exception ex)
            {
                
                // Any exception lands here, including the missing main fabric raised by
                // Convert2ABPOS. When Convert2ABPOS itself throws, resultDS stays empty, because
                // ds is assigned only when it returns.
                success = false;
                EventDispatcher.Instance.RaiseStatus("异常终止"
                       , StatusEventType.Debug);
              ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            }
          return resultDS ;
        }



        /// <summary>
        /// For each ABPOS_EXT line with a style, variant or colour, builds an ABPOS record with its
        /// ABPR, ABAUFM and FDECK records, one material record per applying bill row, and its
        /// routing. The first line of each order also gets an ABKOPF header. A second pass builds
        /// one ICC_ABPOSFS record per order and colour that holds the quantity per size. Lines
        /// whose style returns no bill table are skipped, and a line without a main fabric row
        /// throws, which ends the conversion.
        /// </summary>
        public DataSet Convert2ABPOS()
        {
            processed = "";
            DataSet srcResult = new DataSet();
            DataSet srcTemp = new DataSet();
            DataTable dwABPOSMAP = SetExt.Tables["ABPOS_MAP"];
            DataTable dwABPOS = new DataTable();
            dwABPOS.TableName = "ABPOS";
            Boolean hasAB04 = false;
            String color = ""; string size = "";
            DataRow rowABPOS = dwABPOS.NewRow();
           
           

            string prkr = "";string prlfd = "";
            var q4 = from dwMap in dwABPOSMAP.AsEnumerable()
                     where dwMap["FILE"].ToString().Trim() == "ABPOS"
                     select dwMap;
            var q5 = from dwABPOS_EXT in SetExt.Tables["ABPOS_EXT"].AsEnumerable()
                     select dwABPOS_EXT;
            foreach (DataRow row in q5)
            {
                // hasAB04 is set only for the line that opens an order. It decides whether an
                // ABKOPF header is made and whether the order key is taken back when the bill is
                // missing.
                hasAB04 = false;
                // Every line gets client "00" on the SetExt row itself before it is mapped.
                row["ABPMANDANT"] = "00";
                // A line whose style, variant and colour are all blank is skipped and produces no
                // record.
                if ((row["ABPART"].ToString().Trim() + row["ABPVAR"].ToString().Trim() + row["ABPFARBE"].ToString().Trim()) != "")
                {
                    prkr = row["ABPAUFKRS"].ToString(); prlfd = row["ABPAUFLFD"].ToString();
                    // The order key is ABPAUFKRS followed by ABPAUFLFD as stored, untrimmed. A ";"
                    // is put in front of processed so the first key in the string is matched the
                    // same way as the others.
                    if (!(";" + processed).Contains(";" + prkr + prlfd  + ";"))
                    {
                        processed = processed + prkr + prlfd + ";";

                        hasAB04 = true;
                        // The order number goes into the standard row, and the INTEX_MAP row for
                        // ITXABLFD is applied with no source row. All values are then copied into
                        // the first INTEXMAP row of the mapper's SetExt, so that row carries the
                        // new order fields too.
                        dwIntexStd["ITXABKRS"] = row["ABPAUFKRS"].ToString();
                        
                        var q7 = from dwMap in SetExt.Tables["INTEX_MAP"].AsEnumerable()
                                 where dwMap["FILE"].ToString().Trim() == "INTEXMAP" & dwMap["FIELD"].ToString().Trim() == "ITXABLFD"
                                 select dwMap;
                        foreach (DataRow dwMap in q7)
                        {
                            Convert2Intex.GetCovnertValue(ref dwIntexStd, dwMap, null);
                         
                        }
                        Convert2Intex.SetExt.Tables["INTEXMAP"].Rows[0].ItemArray = dwIntexStd.ItemArray;
                    }
                    EventDispatcher.Instance.RaiseStatus("转换AB05:" +
                        row ["ABPART"].ToString () + "-" + row["ABPFARBE"].ToString()
                       , StatusEventType.Info);
                    // rowABPOS is replaced only after it is added or the line is skipped, so every
                    // map row writes into the same record.
                    foreach (DataRow dwMap in q4)
                    {
                        Convert2Intex.GetCovnertValue(ref rowABPOS, dwMap, row);
                    }

                    //  ABPR  ABAUFM
                    EventDispatcher.Instance.RaiseStatus("转换ABPR"
                      , StatusEventType.Info);

                    // ABPR, ABAUFM and the FDECKZ record are made for each line that reaches this
                    // point, before its bill is looked up.
                    srcTemp = Convert2ABPR(rowABPOS);
                    srcResult.Merge(srcTemp);

                    EventDispatcher.Instance.RaiseStatus("转换Convert2ABAUFM"
                     , StatusEventType.Info);
                    srcTemp = Convert2ABAUFM(rowABPOS);
                    srcResult.Merge(srcTemp);

                    EventDispatcher.Instance.RaiseStatus("转换Convert2FDECKZ"
                     , StatusEventType.Info);
                    srcTemp = Convert2FDECKZ(rowABPOS);
                    srcResult.Merge(srcTemp);

                    if (SetExt.Tables.Contains("FSSTUELI_EXT"))
                    {
                        SetExt.Tables["FSSTUELI_EXT"].Clear();
                    }
                    DataRow dwRow = this.INTEXDB.FSSTUELI.NewRow();
                    dwRow["FSSMANDANT"] = "00";
                    dwRow["FSSART"] = row["ABPART"] ;
                    
                    // The bill is queried in mode 3 with the style exactly as stored on the line.
                    // A reply without any table counts as no bill. A table with no rows lets the
                    // line go on, and it then throws for lack of a main fabric.
                    srcTemp = this.INTEXDBC.QueryFSSTUELI(dwRow , 3);
                    if (srcTemp.Tables.Count == 0)
                    {
                        // The order's key is taken back so its next line gets the header, and the
                        // next line starts on a fresh row.
                        if (hasAB04) processed = processed.Remove(processed.Length - (prkr + prlfd + ";").Length);
                        rowABPOS = dwABPOS.NewRow();
                        continue;
                    }
                    srcTemp.Tables[0].TableName = "FSSTUELI_EXT";
                    DataTable dtFSSTUE = srcTemp.Tables[0];
                    color = row["ABPFARBE"].ToString ();
                    size = row["ABPGROE"].ToString ();
                    Boolean hasMainFAB = false;
                    double cPaiDuan = Convert.ToDouble  ( row["ABPSOLLMENGE7"].ToString()) ;

                    // dwFSST is a detached row that takes each bill row's values in turn, so the
                    // recalculated FSSVERBR below leaves the queried rows unchanged.
                    DataRow  dwFSST = dtFSSTUE.NewRow();
                    foreach (DataRow item in dtFSSTUE.Rows)
                    {
                        dwFSST.ItemArray = item.ItemArray;
                        
                        string FSSVAR = dwFSST["FSSVAR"].ToString();
                        string FSSFARBE = dwFSST["FSSFARBE"].ToString().Trim();
                        string FSSGROE = dwFSST["FSSGROE"].ToString();
                        string FSSAUFM = dwFSST["FSSAUFM"].ToString();
                        string FSSVERP = dwFSST["FSSVERP"].ToString();
                        string FSSPOSTYP = dwFSST["FSSPOSTYP"].ToString();

                        string FSSPOS = dwFSST["FSSPOS"].ToString();
                        string FSSMATKZ = dwFSST["FSSMATKZ"].ToString();
                        string FSSMART = dwFSST["FSSMART"].ToString();
                        string FSSMVAR = dwFSST["FSSMVAR"].ToString();
                        string FSSMFARBE = dwFSST["FSSMFARBE"].ToString();
                        string FSSMGROE = dwFSST["FSSMGROE"].ToString();
                        string FSSVERBR = dwFSST["FSSVERBR"].ToString();
                        string FSSVBME = dwFSST["FSSVBME"].ToString();
                        string FSSVBFKT = dwFSST["FSSVBFKT"].ToString();

                        string FSSVERL = dwFSST["FSSVERL"].ToString();

                        FSSVERBR = (Convert.ToDouble(FSSVERBR) * Convert.ToDouble (FSSVBFKT) * 0.000001 * (1 + Convert.ToDouble(FSSVERL) * 0.0001 )).ToString();
                        dwFSST["FSSVERBR"]  = FSSVERBR;
                        EventDispatcher.Instance.RaiseStatus("处理原料需求"
                   + FSSMART + FSSMVAR + FSSMFARBE + 
               
                         ""
                       , StatusEventType.Info);
                        // While this bill row is handled, SetExt's FSSTUELI_EXT holds only this
                        // row. When FSSFARBE is "*", the row's FSSMFARBE is replaced by the line's
                        // colour.
                        if (SetExt.Tables.Contains("FSSTUELI_EXT"))
                        {
                            SetExt.Tables["FSSTUELI_EXT"].Clear();
                        }
                        DataTable dwFSST_MERGE = dtFSSTUE.Clone();
                        DataRow dwMAIN = dwFSST_MERGE.NewRow();
                        dwMAIN.ItemArray = dwFSST.ItemArray;
                        if (FSSFARBE.Trim() == "*")
                        {
                            dwMAIN["FSSMFARBE"] = color;

                        }
                        dwFSST_MERGE.Rows.Add(dwMAIN);
                        SetExt.Merge(dwFSST_MERGE);
              
                        // A bill row applies when its colour and its size are each blank, "*", or
                        // equal to the line's after trimming. For a red line of size M, a row with
                        // colour "*" and size L is skipped, and one with blank colour and size M
                        // is used.
                        if (FSSFARBE.Trim() != "")
                            if (FSSFARBE.Trim() != "*")
                                if (FSSFARBE.Trim() != color.Trim ())
                                    continue;
                        if (FSSGROE.Trim() != "")
                            if (FSSGROE.Trim() != "*")
                                if (FSSGROE.Trim() != size.Trim())
                                    continue;
                        // FSSMATKZ is compared as stored, so a code with trailing spaces matches
                        // no case and adds no record.
                        switch (FSSMATKZ)
                        {
                            case "G":
                                srcTemp = Convert2GAAUF733(rowABPOS);
                                srcResult.Merge(srcTemp);
                                break;
                            case "F":
                                hasMainFAB = true;
                                srcTemp = Convert2WDECK(rowABPOS);
                                // A main position (FSSPOSTYP "M") copies the article, variant and
                                // colour of the new WDECK record onto the line, and a later such
                                // row overwrites an earlier one.
                                if (FSSPOSTYP == "M")
                                {

                                    rowABPOS["ABPDMART"] = srcTemp.Tables[0].Rows[0]["WDART"].ToString();
                                    rowABPOS["ABPDMVAR"] = srcTemp.Tables[0].Rows[0]["WDVAR"].ToString();
                                    rowABPOS["ABPDMFARBE"] = srcTemp.Tables[0].Rows[0]["WDFARBE"].ToString();
                                }
                                srcResult.Merge(srcTemp);
                                break;
                            case "M":
                                srcTemp = Convert2MDECK(rowABPOS);
                                srcResult.Merge(srcTemp);
                                break;
                            case "T":
                                srcTemp = Convert2FDECKB(rowABPOS);
                                srcResult.Merge(srcTemp);
                                break;
                            default:
                                break;






                        }

                    }
                    // Every line needs at least one applying bill row of kind F. This throw ends
                    // the whole conversion, and ConvertToIntex then reports failure.
                    if (!hasMainFAB)
                    {
                        throw new Exception("没有主面料?");
                    }
                    EventDispatcher.Instance.RaiseStatus("流程Convert2ABFOLGE"
                       , StatusEventType.Info);
                    srcTemp = Convert2ABFOLGE(rowABPOS);
                    srcResult.Merge(srcTemp);
                    // Routing steps whose ABFLIEFNR is not "00000000" copy ABFLIEFNR, ABFLO and
                    // ABFLB into ABPLIEFNR, ABPZLO and ABPZLB, and with several such steps the
                    // last one wins. Steps with 00000000, 00012345 and 00067890 leave 00067890. A
                    // result without an ABFOLGE table gives no steps.
                    var rows = from abfolge in (srcTemp.Tables.Contains("ABFOLGE") ? srcTemp.Tables["ABFOLGE"].AsEnumerable() : Enumerable.Empty<DataRow>())
                               where  abfolge["ABFLIEFNR"].ToString() !="00000000"
                               select abfolge;
                    foreach (DataRow abfolgeRow in rows)
                    {
                        rowABPOS["ABPLIEFNR"] = abfolgeRow["ABFLIEFNR"].ToString();
                        rowABPOS["ABPZLO"] = abfolgeRow["ABFLO"].ToString ();
                        rowABPOS["ABPZLB"] = abfolgeRow["ABFLB"].ToString ();
                    }
                    // The line is added only after all its records are made, and the header is
                    // built from the finished line, so ABKOPF gets the routing and main fabric
                    // values.
                    dwABPOS.Rows.Add(rowABPOS);
                    if (hasAB04)
                    {
                        EventDispatcher.Instance.RaiseStatus("生产单头信息Convert2ABKOPF"
                      , StatusEventType.Info);
                        srcTemp = Convert2ABKOPF(rowABPOS);
                        srcResult.Merge(srcTemp);
                    }
                    rowABPOS = dwABPOS.NewRow();
                }


            }
            // Merge puts a copy named ABPOS into srcResult. The local table is renamed to
            // ABPOS_INT only afterwards, which leaves that copy's name unchanged.
            srcResult.Merge(dwABPOS);
            dwABPOS.TableName = "ABPOS_INT";


            // processed is reused for the second pass with "KRS+LFD+colour;" keys, so each order
            // and colour gets one ICC_ABPOSFS record, made from its first line.
            processed = "";
            DataSet dsABPOS_BS = new DataSet();
            foreach (DataRow drABPOS in dwABPOS.Rows)
                    {
                        prkr = drABPOS["ABPAUFKRS"].ToString();
                        prlfd = drABPOS["ABPAUFLFD"].ToString();
                        color = drABPOS["ABPFARBE"].ToString();
                        size = drABPOS["ABPGROE"].ToString().Trim();
                        string cPaiDuan = drABPOS["ABPSOLLMENGE7"].ToString();
                        if (!(";" + processed).Contains(";" + prkr + prlfd + color + ";"))
                        {
                            processed = processed + prkr + prlfd + color + ";";
                         srcTemp = Convert2ABPOSFS(drABPOS);
                            dsABPOS_BS.Merge(srcTemp);
                            
                            }
                        // Each line writes its quantity into the column named after its trimmed
                        // size, if the record table has such a column. Red lines of one order with
                        // S 10 and L 5 fill S with 10 and L with 5 in the same record. KRS, LFD
                        // and FARBE are compared untrimmed with the line's values.
                        var q6 = from row in dsABPOS_BS.Tables["ICC_ABPOSFS"].AsEnumerable()
                                 where row["KRS"].ToString() == prkr & row["LFD"].ToString() == prlfd
                                 & row["FARBE"].ToString() == color
                                 select row;
                        foreach (DataRow dr in q6)
                        {
                            if (dr.Table.Columns.Contains(size))
                            dr[size] = cPaiDuan;
                        }
                    }



                    // The ICC_ABPOSFS records join srcResult last. When no line was added,
                    // dsABPOS_BS has no table and nothing is added.
                    srcResult.Merge(  dsABPOS_BS);
            return srcResult;
        }


    }
}
