// Stand-in for the Uni ERP's import of registered hours (Fennotor.Import): reads the rows of
// t..Import_TransMain that match Where, and gives each Status 1 where its employee and order
// exist in the ERP, else -1.
using System;
using System.Collections.Generic;
using System.Data;
using Fennotor.Connections.USInterop;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Import
{
    public class ImportProgressEventArgs : EventArgs
    {
        public int RowsImported { get; set; }
        public int RowsFailed { get; set; }
        public int RowsSkipped { get; set; }
    }

    public class TransImport
    {
        private readonly IUniClientConnection _connection;
        private DataTable _rows;

        public TransImport(USUniConnectionInfo connectionInfo)
        {
            _connection = ConnectionHelper.CreateUniClientConnectionFromUS(connectionInfo.US);
        }

        /// <summary>Conditions on t..Import_TransMain, joined by AND.</summary>
        public List<string> Where { get; } = new List<string>();

        public event EventHandler<ImportProgressEventArgs> ImportProgress;

        public void FetchData()
        {
            var where = Where.Count > 0 ? " WHERE " + string.Join(" AND ", Where) : "";
            _rows = _connection.ExecuteDataTable("SELECT ID, EmployeeRef, OrderRef FROM t..Import_TransMain" + where);
        }

        public void Import()
        {
            var progress = new ImportProgressEventArgs();
            foreach (DataRow row in _rows.Rows)
            {
                var known = _connection.GetSQLDefault(
                    "SELECT 1 WHERE EXISTS(SELECT * FROM c..tl_Employee WHERE EmployeeNumber = @1) AND EXISTS(SELECT * FROM c..ORDRE WHERE Ordrenr = @2)",
                    0, row["EmployeeRef"], row["OrderRef"]) == 1;
                _connection.Execute("UPDATE t..Import_TransMain SET Status = @1 WHERE ID = @2", known ? 1 : -1, row["ID"]);
                if (known) progress.RowsImported++;
                else progress.RowsFailed++;
            }
            ImportProgress?.Invoke(this, progress);
        }
    }
}
