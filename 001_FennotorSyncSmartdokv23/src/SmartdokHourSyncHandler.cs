/*
 * Fetches hour registrations from the Smartdok WorkHours API over a date window and stages them as
 * rows in t..Import_TransMain, then runs the importer over pending staging rows. DoSync waits for
 * GetHours before it starts the importer. GetHours splits the hours into groups by WorkHourID and
 * passes each group to GetHourGroup. GetHourGroup checks every line and builds one deferred insert
 * per line, then runs those inserts, commits and marks the group as exported only when every line
 * passed. All of this shares one database transaction, tracked by _transactionIsActive, which each
 * group opens on its first line and closes by commit or rollback. ImportHoursFromSmartdok then
 * runs TransImport over staging rows whose Status is 0 or -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Common.Utils.ObjectExtensions;
using Fennotor.Connections.USInterop;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.Smartdok.ApiModels;
using Fennotor.Sync.Smartdok.Results;
using Fennotor.Sync.Smartdok.Services;
using Fennotor.Sync.Smartdok.Utils;
using Fennotor.Import;

namespace Fennotor.Sync.Smartdok {
    /// <summary>
    /// Sync handler of type 6. It holds one SmartdokClient, built from the connection info in the
    /// constructor and reused for every API call.
    /// </summary>
    internal class SmartdokHourSyncHandler : SyncHandler, IProjectSyncHandler, ISyncHandler, IDisposable {

        /// <summary>
        /// Value returned by the Type property.
        /// </summary>
        private const int HourSyncHandlerType = 6;
        /// <summary>
        /// Log source number passed to every MSLog.Write call in this class.
        /// </summary>
        private const int LogSourceType = 3;

        private readonly SmartdokSyncManager _syncManager;
        private readonly SmartdokClient _smartdokClient;
        /// <summary>
        /// True from BeginTransaction in GetHourResult until a commit or rollback clears it. A new
        /// transaction is only begun while this is false, so the lines of a group share one
        /// transaction.
        /// </summary>
        private bool _transactionIsActive;

        public override int Type { get { return HourSyncHandlerType; } }

        public SmartdokHourSyncHandler(ISyncManager syncManager) : base(syncManager) {
            Name = "SmartdokHoursSync";
            DisplayName = "HoursSynkronisering";
            Description = "Synkroniserer hours...";
            // The constructor needs a SmartdokSyncManager. With any other type the as-cast gives
            // null, and the next line throws.
            _syncManager = SyncManager as SmartdokSyncManager;
            _smartdokClient = new SmartdokClient(_syncManager.SyncConnectionInfo);
        }

        /// <summary>
        /// Blocks on GetHours so that every group's staging rows are written and committed before
        /// TransImport reads them. The returned status is always OK, and the outcome of each record
        /// travels in RecordResults.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args) {
            var timelistTask = GetHours();
            Task.WaitAll(timelistTask);

            // This method catches its own exceptions, except from its first UPDATE, so a failed
            // import only logs and does not change the returned status.
            ImportHoursFromSmartdok();

            return new SyncRegisterResult() {
                Status = SyncHandlerStatus.OK,
                StatusDescription = string.Empty,
                RecordResults = timelistTask.Result,
                LastChange = DateTime.Now
            };
        }

        /// <summary>
        /// The window runs from 85 days before now to 7 days after now. A run on the 100th day of
        /// the year covers days 15 through 107. Machine hours are requested unless
        /// IgnoreMachineHours is set.
        /// </summary>
        private async Task<SyncRecordResult[]> GetHours() {
            var includeMachineHours = !_syncManager.SyncConnectionInfo.IgnoreMachineHours;
            var fromDateStr = DateTimeUtils.DateTime2CustomStringFormat(DateTime.Now.AddDays(-85));
            var toDate = DateTimeUtils.DateTime2CustomStringFormat(DateTime.Now.AddDays(7));

            ApiResult<ResponseApiModel<HourModel>> getHoursResult =  await _smartdokClient.Get<ResponseApiModel<HourModel>, object>($"WorkHours?fromDate={fromDateStr}&toDate={toDate}&includeMachineHours={includeMachineHours}&includeWagesMarkedNoExport=true", null);

            var hours = getHoursResult.Data.Items; 
            // A null or empty list returns an empty result array. DoSync still runs the importer
            // afterwards.
            if (hours.IsNull() || !hours.Any()) {
                OnMessage("No new hours to synchronize!");
                return new SyncRecordResult[0];
            }

            OnMessage("Synchronization of hours starting!");


            // Lines that share a WorkHourID form one registration, so they are staged, committed
            // and marked together. For example, lines with IDs 5, 5 and 9 give the groups [5, 5]
            // and [9].
            var hoursGroups = hours.GroupBy(h => h.WorkHourID).Select(hg => hg.ToArray()).ToArray();

            var recordResults = new List<SyncRecordResult>();
            foreach (var hourGroup in hoursGroups) {
                SyncRecordResult[] hr;
                // Any exception from a group becomes a single ERROR record, so the loop goes on
                // with the next group.
                try {
                    hr = await GetHourGroup(hourGroup);
                } catch (Exception e) {
                    hr = new[] {new SyncRecordResult() {
                            PK = hourGroup,
                            Status = SyncHandlerStatus.ERROR,
                            StatusDescription = $"FEIL: En generisk feil oppstod under håndtering av WorkHourId {hourGroup}\n{e}"
                        }
                    };
                }

                recordResults.AddRange(hr);
            }

            // A transaction still open here belongs to a group that neither committed nor rolled
            // back. Rolling it back discards that group's uncommitted work before the results are
            // returned.
            if (_transactionIsActive) {
                _syncManager.Connection.RollbackTransaction();
                _transactionIsActive = false;
            }

            return recordResults.ToArray();
        }

        /// <summary>
        /// Returns one record per line, and each record's PK is the group's WorkHourID.
        /// </summary>
        private async Task<SyncRecordResult[]> GetHourGroup(HourModel[] hours) {
            // SingleOrDefault gives 0 for an empty group, which the check below rejects. It throws
            // on its own when the group holds more than one distinct ID.
            var timelisteID = hours
                .Select(h => h.WorkHourID)
                .Distinct()
                .SingleOrDefault();

            if (timelisteID == 0) {
                throw new Exception("WorkHourID is 0, or is not unique within group! Something is wrong here!");
            }

            // Picks the wage code of the last plain line: not a wage addition, not a unit addition
            // and without equipment. It is null when there is none. For lines "100" (plain) and
            // "200" (WageAddition) the result is "100".
            var mainGroupTimeart = hours
                .Where(h => !h.WageAddition)
                .Where(h => !h.UnitAddition)
                .Where(h => h.EquipmentId == 0)
                .Select(h => h.WageCode)
                .LastOrDefault();

            var mainGroupTimeartInt = 0;
            // The parsed code stays 0 when it is missing, not numeric or "0". Later that 0 makes
            // the code skip RecalcInvoiceableHours, and here it only logs an info message.
            if (_syncManager.SyncConnectionInfo.CalcInvHours) {
                if(!int.TryParse(mainGroupTimeart, out mainGroupTimeartInt) || mainGroupTimeartInt == 0) {
                    OnMessage(
                        $"INFO: Timegruppe med WorkHourId {hours.First().WorkHourID} inneholdt ikke en standard timelinje med WageCode ulik 0. Ingen rekalkulering vil foregå for denne registreringen.");
                }
            }
            
            var shouldBeImported = true;
            // GetSQLDefault returns 1 when a staging row already has this ImportExternalID, or the
            // default 0 otherwise.
            var existingHourGroup = _syncManager.Connection.GetSQLDefault(
                "SELECT 1 WHERE EXISTS(SELECT * FROM t..Import_TransMain WHERE ImportExternalID = @1);",
                0, timelisteID); 
            // For a group that is already staged, the lines are still checked, committed and
            // marked as exported in Smartdok, but none of their inserts run.
            if (existingHourGroup != 0) {
                OnMessage($"Group of hours already in db: shouldn't be imported... {timelisteID}");
                _syncManager.MSLog.Write(MSLogType.Warning, 0, LogSourceType, $"Group already in db: shouldn't be imported... {timelisteID}",
                            new MSLogEntry() { Description = "Already in db" },
                            false);
                shouldBeImported = false;
            }

            // Checks one line and returns either an OK result that holds a deferred insert or an
            // ERROR result. Nothing is written to staging here. It may begin a transaction or roll
            // one back.
            async Task<HourResult> GetHourResult(HourModel item) {
                //Local function
                HourResult Success(ImportFunc importFunc) => HourResult.Ok(
                        new SyncRecordResult() {
                            PK = timelisteID,
                            Status = SyncHandlerStatus.OK,
                            StatusDescription = null
                        },
                        importFunc
                    );

                //Local function
                HourResult Error(string statusDescription) => HourResult.Error(
                    new SyncRecordResult() {
                            PK = timelisteID,
                            Status = SyncHandlerStatus.ERROR,
                            StatusDescription = statusDescription
                        }
                    );

                // Only the first line processed while no transaction is open begins one. If
                // BeginTransaction throws, the flag stays false and this line becomes an ERROR.
                if (!_transactionIsActive) {
                    try {
                        _syncManager.Connection.BeginTransaction();
                        _transactionIsActive = true;
                        var message = $"BEGIN TRAN T1: timeart {mainGroupTimeartInt}, timeliste ID {timelisteID}";
                        OnMessage(message);
                        _syncManager.MSLog.Write(MSLogType.Info, 0, LogSourceType, message,
                            new MSLogEntry() {Description = $"Timeliste {item.WorkHourID}"},
                            false);
                    } catch (Exception e) {
                        OnMessage("BEGIN TRAN T1 ERROR: " + e);
                        var message2 = $"BEGIN TRAN T1: timeart. {mainGroupTimeartInt}, timeliste ID {timelisteID}";
                        _syncManager.MSLog.Write(MSLogType.Error, 0, LogSourceType, message2,
                            new MSLogEntry {
                                Description = $"BEGIN TRAN T1 ERROR: {e}"
                            },
                            false);
                        return Error(message2);
                    }
                }


                try {
                    string employeeNr = item.EmployeeNo;
                   
                    var projectNr = 0;
                    // TryParse leaves 0 on failure, so a ProjectNo that is empty, not numeric or
                    // "0" all reach this branch.
                    int.TryParse(item.ProjectNo, out projectNr);
                    if (projectNr == 0) {
                        var errorMsgConvProjNr =
                            $"ERROR: Failed to convert Projectnumber {item.ProjectNo} from {item.ProjectName}. Please verify Project and hour registration with ID {item.WorkHourID}";
                        OnMessage(errorMsgConvProjNr);
                        return Error(errorMsgConvProjNr);
                    }

                    var ordreNr = 0;
                    // Without a sub-project, the lowest order number for the project is used.
                    // GetFirstOrder gives 0 when the project has no orders, and that 0 becomes the
                    // order number.
                    if (string.IsNullOrWhiteSpace(item.SubProjectNo)) {
                        ordreNr = GetFirstOrder(projectNr);
                    } else {
                        // A SubProjectNo that is set must parse to a non-zero int. Otherwise the
                        // line is rejected and any open transaction is rolled back.
                        int.TryParse(item.SubProjectNo, out ordreNr);
                        if (ordreNr == 0) {
                            var errorMsgConvordreNr =
                                $"ERROR: Failed to convert ordernumber {item.SubProjectNo} from {item.SubProjectName}. Please verify order and hour registration with ID {item.WorkHourID}";
                            OnMessage(errorMsgConvordreNr);
                            _syncManager.MSLog.Write(MSLogType.Error, 0, LogSourceType, errorMsgConvordreNr);
                            CheckIfTransactionIsActiveAndRollbackIfSo(timelisteID);
                            return Error(errorMsgConvordreNr);
                        }
                    }

                    // A missing date is stored as 1 January 1990.
                    DateTime date = item.Date ?? new DateTime(1990, 1, 1);

                    var workingTimeTypeCode = 0;
                    // The wage code must parse to a non-zero int. The same number fills both
                    // stamklokkenr and workingTimeTypeCode.
                    int.TryParse(item.WageCode, out workingTimeTypeCode);
                    if (workingTimeTypeCode == 0) {
                        var errorMsgConvWorkingTimeCode =
                            $"ERROR: Failed to convert Wagecode {item.WageCode}. Please verify Wagecode and hour registration with ID {item.WorkHourID}";
                        OnMessage(errorMsgConvWorkingTimeCode);
                        _syncManager.MSLog.Write(MSLogType.Error, 0, LogSourceType, errorMsgConvWorkingTimeCode);
                        CheckIfTransactionIsActiveAndRollbackIfSo(timelisteID);
                        return Error(errorMsgConvWorkingTimeCode);
                    }
                    var stamklokkenr = workingTimeTypeCode;
                    var workingTimeName = item.WageName;
                    if (!int.TryParse(item.WageCode, out workingTimeTypeCode)) {
                        OnMessage("Get hours: Convert.ToInt32(item.WageCode); failed");
                    }

                    var comments = item.Comment;
                    // NetHours fills both orderedHours and netHours, and a null value becomes 0.
                    var orderedHours = item.NetHours ?? 0; //   FÆLT SOM SKAL STÅ I PRIS PR TIME  |   OrderedHours

                    var machineRef = item.EquipmentCode;
                    decimal fromHour, toHour;
                    // With CBtimeOnMachineHours off, a line that has an equipment code gets from
                    // and to times of 0. In all other cases the times come from the OrdinaryHours
                    // fields, with null as 0.
                    if (!_syncManager.SyncConnectionInfo.CBtimeOnMachineHours && !string.IsNullOrEmpty(machineRef)) {
                        fromHour = 0;
                        toHour = 0;
                    } else {
                        fromHour = item.OrdinaryHoursFrom ?? 0;
                        toHour = item.OrdinaryHoursTo ?? 0;
                    }

                    var netHours = item.NetHours ?? 0;
                    var overtimeHoursTotal = item.OrdinaryHours ?? 0; // FÆLT SOM SKAL STÅ I FAKTURERBARE TIMER | ActualHours  


                    var wageCode = item.WageCode;
                    var companyID = item.CompanyID;

                    int workDescriptionCode;
                    // A work description code that is not numeric does not reject the line. The
                    // Smartdok WorkDescriptionId takes its place, and an Error entry is logged.
                    if (!int.TryParse(item.WorkDescriptionCode, out workDescriptionCode)) {
                        workDescriptionCode = item.WorkDescriptionId;
                        _syncManager.MSLog.Write(MSLogType.Error, 0,
                            LogSourceType,
                            "Work description code couldn't be converted, so work description ID from smartdok has been added insteas",
                            new MSLogEntry {
                                Description = "hours " + item.WorkHourID
                            });
                    }
                    // Comments are cut to their first 250 characters, and null or empty comments
                    // are left as they are.
                    if (!string.IsNullOrEmpty(comments)) {
                        comments = comments.Length <= 250 ? comments : comments.Substring(0, 250);
                    }

                    //Hvis departement er satt, skal den være med i SQLinsert
                    var projDepartment = 0;
                    // A department is looked up in Smartdok for each line that has one. An unknown
                    // department rejects the line and rolls back. A Number that is not numeric
                    // leaves projDepartment at 0.
                    if (item.DepartmentIDHours != null) {
                        var departmentApiResult = await _smartdokClient.Get<DepartmentModel, object>($"/Departments/{item.DepartmentIDHours}", null);
                        var departmentApiModel = departmentApiResult.Data;
                        if (departmentApiModel == null) {
                            var errorMessage = $"INFO: Failed importing hour {timelisteID}: Smartdok Department {item.DepartmentIDHours} not found on Smartdok. Please make sure to verify the Department on the hour still exists on Smartdok.";
                            OnMessage(errorMessage);
                            CheckIfTransactionIsActiveAndRollbackIfSo(timelisteID);
                            return Error(errorMessage);
                        };
                        int.TryParse(departmentApiModel.Number, out projDepartment);
                    }

                    // Nothing is written yet. The object is only captured by the insert delegate
                    // built next.
                    var hoursObj = new HoursObject(timelisteID, employeeNr, projDepartment, date, stamklokkenr,
                        workingTimeTypeCode, companyID, comments, orderedHours, fromHour, toHour, workingTimeName,
                        projectNr, workDescriptionCode, netHours, overtimeHoursTotal, wageCode, machineRef, ordreNr);



                    //Do the import in a thread-safey element of code
                    var importFunc = new ImportFunc(() => {
                        // Runs later, from HourResult.Import. InsertIntoDB returning an empty
                        // string counts as success, and any other string is logged as failed SQL
                        // and turned into an exception.
                        try {
                            var newSQL = hoursObj.InsertIntoDB(_syncManager);
                            if (newSQL == "") {
                                _syncManager.MSLog.Write(MSLogType.Info, 0, LogSourceType,
                                    $"Add SQL to insert in DB {timelisteID}",
                                    new MSLogEntry {
                                        Description = newSQL
                                    });
                                OnMessage($"Hours imported: {timelisteID}");
                            } else {
                                OnMessage($"SQL for import failed: {timelisteID}\n{newSQL}");
                                _syncManager.MSLog.Write(MSLogType.Warning, 0, LogSourceType,
                                    $"SQL for import failed {timelisteID}",
                                    new MSLogEntry {
                                        Description = newSQL
                                    });
                                // The throw reaches the catch below, which rolls back and
                                // rethrows. The exception then leaves GetHourGroup and is caught
                                // per group in GetHours, so the whole group becomes one ERROR
                                // record and is neither committed nor marked.
                                throw new Exception($"SQL for import failed: {timelisteID}");
                            }
                        } catch (Exception e) {
                            var infoMsg =
                                $" Hours {timelisteID} couldn't be exported: timelisteID {timelisteID}, employeeNr {employeeNr}, workingTimeTypeCode {workingTimeTypeCode}, date {date}, fromHour {fromHour}, toHour {toHour}, order {ordreNr}, comments: {comments}, nethours {netHours}, machine {machineRef}, project {projectNr}.";
                            OnMessage($"Get hours {timelisteID}: \n could not be exported \n{e.Message}");
                            _syncManager.MSLog.Write(MSLogType.Error, 0, LogSourceType,
                                infoMsg, new MSLogEntry {
                                    Description = $"Get hours {timelisteID}: \n Impossible to check if hours are already in DB \n{e.Message}"
                                });
                            CheckIfTransactionIsActiveAndRollbackIfSo(timelisteID);
                            throw;
                        }
                    });

                    // The delegate is only kept for now. It runs after every line of the group has
                    // passed.
                    return Success(importFunc);
                } catch (Exception e) {
                    OnMessage($" Hours {item.WorkHourID} couldn't be exported ; Get hours total: \n\n" + e.Message);
                    _syncManager.MSLog.Write(MSLogType.Error, 0, LogSourceType,
                        $"Hours {item.WorkHourID}",
                        new MSLogEntry() {
                            Description = $"Get hours total {e}"
                        });
                    return Error(e.ToString());
                }
            }

            var hourResults = new List<HourResult>();

            // Lines are awaited one after another, so the transaction flag and the connection are
            // used by one line at a time.
            foreach(var item in hours) {
                var hourResult = await GetHourResult(item);
                hourResults.Add(hourResult);
            }

            // One failed line makes the whole group return its results without inserting,
            // recalculating, committing or marking as exported.
            if (hourResults.Any(hr => hr.RecordResult.Status != SyncHandlerStatus.OK)) {
                return hourResults.Select(hr => hr.RecordResult).ToArray();
            }
            //Do single-threaded Imports
            if (shouldBeImported) {
                // Inserts run in order on the current thread, and only after every line of the
                // group was checked.
                foreach (var item in hourResults) {
                    item.Import();
                }
            }

            // Order matters here. The recalculation runs inside the transaction so it commits
            // together with the inserts, and the group is marked as exported only after the
            // commit. If marking fails after the commit, the flag is already false, so the staged
            // rows stay, and the existence check skips them on a later run.
            try {
                if (_syncManager.SyncConnectionInfo.CalcInvHours) {
                    if (mainGroupTimeartInt != 0) {
                        RecalcInvoiceableHours(mainGroupTimeartInt, timelisteID);
                    }     
                }
                if (_transactionIsActive) {
                    _syncManager.Connection.CommitTransaction();
                    _transactionIsActive = false;
                    OnMessage($"COMMIT TRAN T1: timeart {mainGroupTimeartInt}, timeliste ID {timelisteID}");
                    _syncManager.MSLog.Write(MSLogType.Info, 0, LogSourceType,
                        $"COMMIT TRAN T1: timeart {mainGroupTimeartInt}, timeliste ID",
                        new MSLogEntry {
                            Description = $"COMMIT TRAN T1: timeart {timelisteID}"
                        });
                }

                // Sends a one-element array that holds the group's WorkHourID.
                await _smartdokClient.Post<ResponseApiModel<HourModel>, object>("/WorkHours/MarkAsExported", new[] { timelisteID } );

                OnMessage($"Mark hours as exported for record {timelisteID}");
                _syncManager.MSLog.Write(MSLogType.Info, 0, LogSourceType,
                    $"Mark hours as exported for record {timelisteID}",
                    new MSLogEntry {
                        Description = $"Timeart {mainGroupTimeartInt}"
                    });        
            } catch (Exception e) {
                OnMessage("Failed to mark hours - " + e.Message);
                _syncManager.MSLog.Write(MSLogType.Error, 0, LogSourceType,
                    "Failed to mark hours " + e.Message,
                    new MSLogEntry {
                        Description = "hours error"
                    });
                // A rollback happens here only when the failure came before the commit, from the
                // recalculation or the commit itself.
                if (_transactionIsActive) {
                    _syncManager.Connection.RollbackTransaction();
                    _transactionIsActive = false;
                    OnMessage($"ROLLBACK TRANSACTION! {timelisteID}\n{e.Message}");
                    _syncManager.MSLog.Write(MSLogType.Error, 0, LogSourceType,
                        $"ROLLBACK TRANSACTION! {timelisteID}",
                        new MSLogEntry {
                            Description = $"{e.Message}"
                        });
                }
            }

            // The OK records are returned even when marking failed, because the catch above only
            // logs.
            return hourResults.Select(hr => hr.RecordResult).ToArray();

        }
     
        /// <summary>
        /// Pairs a record result with its insert delegate. Ok and Error are the only ways to create
        /// one, so an ERROR result never carries a delegate.
        /// </summary>
        private struct HourResult {
            public SyncRecordResult RecordResult { get; }
            private readonly ImportFunc _importFunc;


            private HourResult(SyncRecordResult recordResult, ImportFunc importFunc) {
                RecordResult = recordResult;
                this._importFunc = importFunc;
            }

            /// <summary>
            /// Throws instead of running when the record is not OK or has no delegate.
            /// </summary>
            public void Import() {
                if (RecordResult.Status != SyncHandlerStatus.OK) {
                    throw new Exception("Attempted to import failed hour record!");
                }
                if(_importFunc == null) {
                    throw new Exception("Attempted to import an hour result that has no import function!");
                }

                _importFunc.Invoke();
            }

            public static HourResult Ok(SyncRecordResult recordResult, ImportFunc importFunc) {
                return new HourResult(recordResult, importFunc);
            }

            public static HourResult Error(SyncRecordResult recordResult) {
                return new HourResult(recordResult, null);
            }
            
        }

        /// <summary>
        /// Signature of the deferred insert built for each line and stored in HourResult.
        /// </summary>
        private delegate void ImportFunc();

        /// <summary>
        /// Does nothing when no transaction is open. It clears the flag after the rollback so the
        /// next line can begin a fresh transaction.
        /// </summary>
        private void CheckIfTransactionIsActiveAndRollbackIfSo(int timelisteID) {
            if (_transactionIsActive) {
                _syncManager.Connection.RollbackTransaction();
                _transactionIsActive = false;
                var message = $"ROLLBACK TRANSACTION!! Error. {timelisteID}";
                OnMessage(message);
                _syncManager.MSLog.Write(MSLogType.Error, 0, LogSourceType, message,
                    new MSLogEntry {
                        Description = "TransactionIsActive"
                    });
            }
        }

        /// <summary>
        /// Reads ToInvoice for the group's main activity, and only a non-zero value triggers the
        /// update.
        /// </summary>
        private void RecalcInvoiceableHours(int grouptimeart, int timelisteID) {
            var toInvoice = _syncManager.Connection.GetSQLDefault<Int16>(
                "SELECT ISNULL(ToInvoice, 0) AS ToInvoice FROM t..Activities WHERE ActivityID = @1;", 0, grouptimeart);
            //i ColumnDb brukes ikke BIT
            if (toInvoice.ToString() != "0") {

                OnMessage(
                    $"Hours will get recalculated. MachineWorkId (@1): {_syncManager.SyncConnectionInfo.MachineWorkId}; HourActivityRef (@2): {grouptimeart}; ImportExternalID (@3): {timelisteID}");

                // Sets InvoiceAmount on the group's main-activity rows to the main Amount minus
                // the sum of the machine-work rows that share its ImportExternalID and agent 1300,
                // with a floor of 0. For a main amount of 8 and machine rows of 3 and 2 the result
                // is 3, and for machine rows totalling 10 it is 0. @1 to @3 are bound in the order
                // the values are passed to Execute.
                var recalcInvoiceableHoursSQL = @"
DECLARE @MachineWorkId INT = @1;
DECLARE @GroupTimeart INT = @2;
DECLARE @TimelisteID INT = @3;

UPDATE t..Import_TransMain
SET InvoiceAmount = CASE
                        WHEN (SELECT TOP 1 Amount - ISNULL((SELECT SUM (ITM1.Amount) FROM t..Import_TransMain ITM1 WHERE ITM1.HourActivityRef = @MachineWorkId AND ImportAgentRef=1300 AND ImportExternalID = @TimelisteID),0) FROM t..Import_TransMain WHERE HourActivityRef = @GroupTimeart AND ImportAgentRef=1300 AND ImportExternalID = @TimelisteID) > 0
                            THEN (SELECT TOP 1 Amount - ISNULL((SELECT SUM (ITM1.Amount) FROM t..Import_TransMain ITM1 WHERE ITM1.HourActivityRef = @MachineWorkId AND ImportAgentRef=1300 AND ImportExternalID = @TimelisteID),0) FROM t..Import_TransMain WHERE HourActivityRef = @GroupTimeart AND ImportAgentRef=1300 AND ImportExternalID = @TimelisteID)
                        ELSE 0
                    END
WHERE HourActivityRef = @GroupTimeart AND ImportExternalID = @TimelisteID;";
                // A failure is only reported through OnMessage and is not rethrown, so the caller
                // still commits the group's inserts.
                try {

                    _syncManager.Connection.Execute(
                        recalcInvoiceableHoursSQL, _syncManager.SyncConnectionInfo.MachineWorkId, grouptimeart,
                        timelisteID);
                    var message = $"Invoiceable hours have been recalculated for group of hours {timelisteID}";
                    OnMessage(message);
                    _syncManager.MSLog.Write(MSLogType.Info, 0, LogSourceType,
                        message,
                        new MSLogEntry {
                            Description = ""
                        });
                } catch (Exception e) {
                    OnMessage("RecalcInvoiceableHours SQL har feilet: " + e.Message + "\n\n" + recalcInvoiceableHoursSQL);
                }

            }
        }

        /// <summary>
        /// Runs TransImport over staging rows with Status 0 or -1 and reports the last progress
        /// counts.
        /// </summary>
        private void ImportHoursFromSmartdok() {
            // Turns empty ArticleRef values into null before importing. This runs outside the try,
            // so its exceptions reach DoSync.
            _syncManager.Connection.Execute("UPDATE t..Import_TransMain SET ArticleRef=null WHERE ArticleRef = '';");

            OnMessage("Starting hours import...");

            try {
                var resultString = string.Empty;
                var rowsFailedTmp = 0;

                // Each progress event overwrites the summary, so only the last event's counts are
                // reported. The summary stays empty when no event fires.
                Action<ImportProgressEventArgs> updateprog = t => {
                    resultString = string.Format("{0} rows have been imported ; {1} rows failed ; {2} rows have been skipped\n",
                        t.RowsImported, t.RowsFailed, t.RowsSkipped);
                    rowsFailedTmp = t.RowsFailed;
                };
                var progressHandler = new EventHandler<ImportProgressEventArgs>((s, t) => { updateprog(t); });

                TransImport import = new TransImport(new USUniConnectionInfo(_syncManager.Connection.US)) { 
                    Where = { "Status IN (0,-1)" } 
                };
                import.ImportProgress += progressHandler;
                import.FetchData();
                import.Import();

                OnMessage(resultString);
                // Only the failed count from the last progress event decides whether the extra
                // hint is shown.
                if (rowsFailedTmp > 0) {
                    OnMessage("Check the importer to understand why not all the rows were imported");
                }

                import.ImportProgress -= progressHandler;

            } catch (Exception e) {
                var message = "ImportHoursFromSmartdok error: \n\n" + e.Message + "\n\nInnerException:\n" + e.InnerException?.Message;
                OnMessage(message);
                _syncManager.MSLog.Write(MSLogType.Error,
                    0, LogSourceType, message,
                new MSLogEntry() { Description = string.Empty });
            }
        }

        /// <summary>
        /// Returns the lowest Ordrenr whose dim1 equals the project number, or 0 when there is
        /// none.
        /// </summary>
        public int GetFirstOrder(int projectNr) {
            return _syncManager.Connection.GetList<int>(
                    "SELECT TOP 1 Ordrenr FROM c..ORDRE WHERE dim1 = @1 ORDER BY Ordrenr;", projectNr)
                .FirstOrDefault();
        }
    }
}
