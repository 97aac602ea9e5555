/*
 * A window holding one checkbox that reads and writes the sync flag for one order in the
 * SmartdokOrderActive table. The host passes the order number to SetOrder, which enables the box
 * and loads its state. Each later check or uncheck writes the flag back: it updates the order's
 * row if one exists and inserts one if not. A checked box always means SyncActive=0 and an
 * unchecked box means 1, both when loading and when saving. When a row is updated, getSyncDT
 * supplies its SyncDate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Fennotor.Interop.UniV3.UserConnections;

namespace SmartdokOrderTab
{
    /// <summary>
    /// Interaction logic for SmartdokOrderForm.xaml
    /// </summary>
    public partial class SmartdokOrderForm : System.Windows.Window
    {
        private IUniClientConnection Connection;
        int OrdreNr = -1;
        /// <summary>
        /// Set while LoadCB assigns IsChecked. That assignment raises Checked or Unchecked, and the
        /// handlers use this flag so a load does not write back to the database.
        /// </summary>
        bool LoadingCB;

        public SmartdokOrderForm(IUniClientConnection conn)
        {
            Connection = conn;
            InitializeComponent();
        }

        private void CheckBox_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Does nothing until an order is set, because -1 means no order.
            if (OrdreNr != -1 && !LoadingCB)
            {
                string sql = "SELECT * from t..SmartdokOrderActive WHERE OrderRef=@1";
                // The SELECT only tests whether a row exists, so that the code can choose between
                // UPDATE and INSERT.
                if (Connection.ExecuteDataTable(sql, OrdreNr).Rows.Count > 0)
                {
                    sql = "UPDATE t..SmartdokOrderActive SET SyncActive=0, SyncDate=@1, LastEdit=@2 WHERE OrderRef=@3";
                    Connection.ExecuteDataTable(sql, getSyncDT(), System.DateTime.Now, OrdreNr);
                }
                else 
                {
                    // A new row gets the fixed date 1990-01-01, which is the same value getSyncDT
                    // falls back to.
                    sql = "INSERT INTO t..SmartdokOrderActive(SyncActive, SyncDate, OrderRef, LastEdit) VALUES (0, '1990-01-01', @1, @2)";
                    Connection.ExecuteDataTable(sql, OrdreNr, System.DateTime.Now);
                }
            }
        }

        private void CheckBox_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (OrdreNr != -1 && !LoadingCB)
            {
                string sql = "SELECT * from t..SmartdokOrderActive WHERE OrderRef=@1";
                if (Connection.ExecuteDataTable(sql, OrdreNr).Rows.Count > 0)
                {
                    sql = "UPDATE t..SmartdokOrderActive SET SyncActive=1, SyncDate=@1, LastEdit=@2 WHERE OrderRef=@3";
                    Connection.ExecuteDataTable(sql, getSyncDT(), System.DateTime.Now, OrdreNr);
                }
                else
                {
                    sql = "INSERT INTO t..SmartdokOrderActive(SyncActive, SyncDate, OrderRef, LastEdit) VALUES (1, '1990-01-01', @1, @2)";
                    Connection.ExecuteDataTable(sql, OrdreNr, System.DateTime.Now);
                }
            }
        }

        public void SetOrder(Int32 ordernr)
        {
            if (ordernr != -1)
                CB.IsEnabled = true;
            else
                CB.IsEnabled = false;
            OrdreNr = ordernr;

            // Only positive numbers keep the box enabled. For example, 0 first enables it on the
            // check above and then disables it here, without loading.
            if (OrdreNr > 0)
                LoadCB();
            else
                CB.IsEnabled = false;
            
        }
        private void CheckBox_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (OrdreNr != -1)
                LoadCB();
            else
            {
                CB.IsEnabled = false;
                CB.IsChecked = false;
            }
        }

        private void LoadCB()
        {
            System.Collections.Generic.IDictionary<string, object> res = Connection.GetDict("SELECT SyncActive from t..SmartdokOrderActive WHERE OrderRef=@1", OrdreNr);
            CB.IsEnabled = true;
            // The flag is cleared only after the try/catch, so it is cleared on both paths.
            LoadingCB = true;
            try
            {
                string act = (res["SyncActive"] ?? "").ToString();
                CB.IsChecked = act == "0";
            }
            catch
            {
                // Any exception while reading SyncActive leaves the box unchecked.
                CB.IsChecked = false;
            }
            LoadingCB = false;
        }

        /// <summary>
        /// Reads LastCompleted from the first sync register status row. The lookup goes from the
        /// first enabled SyncSettings of type 10009 to its register settings with RegisterRef 3. If
        /// no settings row is found, settID is -1.
        /// </summary>
        private System.DateTime getSyncDT()
        {
            // Hent første RegSett med riktig synkcode
            int settID = Connection.GetSQLDefault<int>("select TOP 1 ID from t..SyncSettings where Enable=1 and SyncTypeRef=10009;", -1);

            // Hent registersettings for ordre samt statusid
            System.Collections.Generic.IDictionary<string, object> res = Connection.GetDict("SELECT TOP 1 * FROM t..SyncRegisterStatus WHERE SyncRegisterSettingsRef = (SELECT TOP 1 x.ID FROM t..SyncRegisterSettings AS x WHERE x.SyncSettingsRef = @1 AND x.RegisterRef = @2)", settID, 3);
            // If the value is missing or is not a DateTime, the cast throws and the catch returns
            // the default date.
            try
            {
                return (System.DateTime)res["LastCompleted"];
            }
            catch
            {
                return new System.DateTime(1990, 1, 1, 0, 0, 0);
            }
        }

        private void Webpage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            
            // Opens the web address through the shell's default handler.
            System.Diagnostics.Process.Start("http://www.Smartdok.no");

        }






    }

}
