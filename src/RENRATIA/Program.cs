using System;
using System.Collections.Generic;
using System.Data.OracleClient;
using System.Text.RegularExpressions;
using System.Windows;
using INTEX.DataBase.Tools;

namespace RENRATIA
{
    /// <summary>
    /// The host's part: connects, sets the report document up and shows it in a window.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var app = new Application();
            // OracleConnection refuses the OLE DB provider part of the setting.
            string cs = Regex.Replace(Properties.Settings.Default.ConnectionString, @"Provider=[^;]*;?", "");
            var login = new OracleConnectionStringBuilder(cs);
            var doc = new WPFExcelReport.RENRATIA();
            doc.SetUp(new Dictionary<string, object>
            {
                { "OracleDB", new OracleConnection(cs) },
                { "proxy", new IntexReptServBLClient() },
                { "User", login.UserID },
                { "Pwd", login.Password },
            });
            app.Run(new Window { Title = doc.Name, Content = doc });
        }
    }
}
