// Stand-in for the sync host's SDK (Fennotor.Sync): the base class and types that the Smartdok
// handlers are written against, and a public Sync by which a host runs a handler.
using System;
using System.Collections.Generic;

namespace Fennotor.Sync
{
    public interface ISyncManager
    {
        IList<ISyncHandler> SyncHandlers { get; }
    }

    public interface ISyncHandler : IDisposable
    {
        string DisplayName { get; }
        int Type { get; }
        event EventHandler<string> Message;
        SyncRegisterResult Sync(SyncRegisterArgs args);
    }

    public interface IProjectSyncHandler : ISyncHandler
    {
    }

    public abstract class SyncHandler : ISyncHandler
    {
        protected SyncHandler(ISyncManager syncManager)
        {
            SyncManager = syncManager;
        }

        public ISyncManager SyncManager { get; }
        public string Name { get; protected set; }
        public string DisplayName { get; protected set; }
        public string Description { get; protected set; }
        public abstract int Type { get; }

        /// <summary>Raised with each message the handler gives; the host shows them.</summary>
        public event EventHandler<string> Message;

        protected void OnMessage(string message) => Message?.Invoke(this, message);

        protected abstract SyncRegisterResult DoSync(SyncRegisterArgs args);

        public SyncRegisterResult Sync(SyncRegisterArgs args) => DoSync(args);

        public virtual void Dispose()
        {
        }
    }

    public class SyncRegisterArgs
    {
        /// <summary>When the register was last synced: what changed after it is synced.</summary>
        public DateTime LastChange { get; set; }

        /// <summary>The records that failed last time, to be synced again.</summary>
        public IList<SyncFailedRecord> IncludeIDs { get; set; } = new List<SyncFailedRecord>();
    }

    public class SyncFailedRecord
    {
        public object ID { get; set; }
    }

    public class SyncRegisterResult
    {
        public SyncHandlerStatus Status { get; set; }
        public string StatusDescription { get; set; }
        public IList<SyncRecordResult> RecordResults { get; set; }
        public DateTime LastChange { get; set; }
    }

    public class SyncRecordResult
    {
        public object PK { get; set; }
        public SyncHandlerStatus Status { get; set; }
        public string StatusDescription { get; set; }
    }

    public enum SyncHandlerStatus
    {
        OK,
        Error,
        Failed,
        ERROR
    }

    public enum SyncHandlerType
    {
        AnsattSync = 3
    }
}

namespace Fennotor.Sync.Utils
{
    public enum MSLogTopics
    {
        Active
    }
}
