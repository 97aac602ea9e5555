using System;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Interop.UniV3;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync;
using Fennotor.Sync.Smartdok;
using Microsoft.AspNetCore.Builder;
using SmartdokServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fennotor.Sync.Smartdok.Tests
{
    /// <summary>
    /// The ERP database (MariaDB from stubs/mariadb.sh), emptied, and the Smartdok stand-in
    /// server in-process on a free loopback port; runs a handler as the host does.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        /// <summary>
        /// The Type of each sync handler; Run picks the handler by it.
        /// </summary>
        public const int Departments = 4, Employees = 2, Orders = 3, Machines = 5, Hours = 6;

        private static readonly US Us = new US
        {
            ConnectionString = "Server=127.0.0.1;User ID=smartdok;Password=smartdok",
            ClientNo = 1
        };

        private readonly WebApplication _server;

        /// <summary>
        /// All tests share one database, which is why parallel runs are turned off. Each harness
        /// empties the tables first so no rows carry over.
        /// </summary>
        public Harness()
        {
            // Port 0 lets the system pick a free port. The bound address is only known after the
            // start, so Settings are built after it.
            _server = Server.Build(new[] { "--urls", "http://127.0.0.1:0" }, Smartdok);
            _server.StartAsync().Wait();
            // These match the credentials the server is given below. Changing Password makes every
            // request get 401.
            Settings = new SmartdokSyncConnectionInfo { BaseUrl = _server.Urls.First(), UserName = "uni", Password = "secret" };
            foreach (var table in new[] { "c..ORDRE", "c..VARER", "c..tl_Employee", "c..c_Name", "c..c_Phone", "c..c_Email", "y..Dimensjon",
                "y..LN_EmployeeDetails", "t..Import_TransMain", "t..Activities", "t..SmartdokOrderActive" })
                Db.Execute("DELETE FROM " + table);
        }

        /// <summary>
        /// Property initializers run before the constructor body, so this already exists when Build
        /// takes it.
        /// </summary>
        public SmartdokData Smartdok { get; } = new SmartdokData { UserName = "uni", Password = "secret" };
        public SmartdokSyncConnectionInfo Settings { get; }
        public IUniClientConnection Db { get; } = ConnectionHelper.CreateUniClientConnectionFromUS(Us);
        public List<string> Messages { get; } = new List<string>();

        /// <summary>Called with each message as the handler gives it, while the sync runs.</summary>
        public Action<string> OnMessage { get; set; }

        /// <summary>Runs the handler of that type once; <paramref name="retry"/> are the failed records passed back.</summary>
        public SyncRegisterResult Run(int type, DateTime lastChange = default, params object[] retry)
        {
            // A new manager per run reads Settings as they are now, so tests may change them after
            // construction.
            var syncManager = new SmartdokSyncManager(ConnectionHelper.CreateUniClientConnectionFromUS(Us), Settings);
            var handler = syncManager.SyncHandlers.Single(h => h.Type == type);
            handler.Message += (sender, message) =>
            {
                Messages.Add(message);
                OnMessage?.Invoke(message);
            };
            // A default LastChange takes every record. IncludeIDs re-sync the given keys even when
            // they are older than LastChange.
            return handler.Sync(new SyncRegisterArgs
            {
                LastChange = lastChange,
                IncludeIDs = retry.Select(id => new SyncFailedRecord { ID = id }).ToList()
            });
        }

        public void Dispose() => _server.StopAsync().Wait();
    }
}
