/*
 * Pushes machine articles (ArticleType 3) from the local article table to the Smartdok Machines
 * API. DoSync selects the article numbers edited since the last sync, plus any retry IDs passed
 * in, and stores them in Sync_ids. It then blocks on ProcessEachSync, which reads each article
 * row, looks the machine up in Smartdok by internal number, and creates it with POST or updates it
 * with PUT. ProcessEachSync depends on DoSync having set SM, Sync_ids and a fresh RecordResults
 * list, and it adds one SyncRecordResult per ID to that list.
 */
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.Smartdok.ApiModels;
using Fennotor.Sync.Smartdok.Extensions;
using Fennotor.Sync.Smartdok.Results;
using Fennotor.Sync.Smartdok.Services;
using Fennotor.Sync.Smartdok.Utils;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Fennotor.Sync;
using Fennotor.Common.Utils;
using Fennotor.Common.Utils.MSLog;
using Newtonsoft.Json;

namespace Fennotor.Sync.Smartdok
{
    internal class SmartdokMachineSyncHandler : SyncHandler, IProjectSyncHandler, ISyncHandler, IDisposable
    {
        private string Statusdescription;
        /// <summary>
        /// SM is the sync manager cast in DoSync; ProcessEachSync reads the database connection and
        /// settings through it, and uses its own parameter for the client and the log.
        /// </summary>
        private string StrSql; private SmartdokSyncManager SM;
        private IList<string> Sync_ids;
        /// <summary>
        /// BiggestDT starts as the normalized incoming LastChange and is returned only on the
        /// query-failure path.
        /// </summary>
        private DateTime BiggestDT;
        private SyncHandlerStatus Shs;
        private List<SyncRecordResult> RecordResults;
        public override int Type => 5;
        public SmartdokMachineSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "SmartdokMachineeSync";
            DisplayName = "MachineSynkronisering";
            Description = "Machine synkronisering";
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            OnMessage("Machine: do sync ...");
            DateTime syncStarted = DateTime.Now;
            SM = SyncManager as SmartdokSyncManager;
            Shs = SyncHandlerStatus.OK;
            Sync_ids = null;
            DateTime CompareDT = DateTimeUtils.MakeSqlDateValid(args.LastChange);
            BiggestDT = CompareDT;
            // The normalized last-change time becomes parameter @1, passed as a formatted string
            // that the SQL converts back with style 121.
            List<object> sqlParams = new List<object> { DateTimeUtils.DateTime2CustomStringFormat(CompareDT) };
            // The WHERE clause ends inside an open parenthesis that both branches below close, so
            // the ID list joins the date test with OR inside one group and ArticleType = 3 applies
            // to both.
            StrSql = @"
SELECT VR.Varenr FROM c..VARER VR WHERE VR.ArticleType =3
AND (CONVERT(DATETIME, vr.LastEdit, 121) > CONVERT(DATETIME,@1,121)
";
            if (args.IncludeIDs.Count > 0)
            {
                // Cast throws if any included record is not a SyncFailedRecord, and this happens
                // outside the try below.
                List<object> idValues = args.IncludeIDs.Cast<SyncFailedRecord>().Select(x => (object)x.ID).ToList();
                // Parameter names start at @2 because @1 is the date, so IDs A and B give "@2,@3",
                // and sqlParams becomes [date, A, B] in matching order.
                string IDs = string.Join(",", idValues.Select((x, i) => "@" + (i + 2)));
                sqlParams.AddRange(idValues);
                StrSql = StrSql + $" OR vr.Varenr IN ({IDs}))";
            }
            else { StrSql = StrSql + ")"; }
            try
            {
                // If the query fails, the handler returns Error right away and reports the
                // incoming time as LastChange rather than syncStarted.
                Sync_ids = SM.Connection.GetList<string>(StrSql, sqlParams.ToArray());
            }
            catch (Exception ex)
            {
                OnMessage("Prosesserer ansatt failed: " + ex);
                Shs = SyncHandlerStatus.Error;
                Statusdescription = ex.ToString();
                return new SyncRegisterResult
                {
                    Status = Shs,
                    StatusDescription = Statusdescription,
                    RecordResults = RecordResults,
                    LastChange = BiggestDT
                };
            }
            // Each run starts a new list, which ProcessEachSync appends to.
            RecordResults = new List<SyncRecordResult>();
            if (Sync_ids.Count > 0)
            {
                // WaitAll blocks the caller until every ID is handled; per-ID exceptions are
                // caught inside the loop.
                Task MachineDoWork = ProcessEachSync(SM);
                Task.WaitAll(MachineDoWork);
            }

            // Status stays OK here even if single records failed; those failures appear only in
            // RecordResults. LastChange is syncStarted, taken before the query, so rows edited
            // during the run fall into the next window.
            return new SyncRegisterResult
            {
                Status = Shs,
                StatusDescription = Statusdescription,
                RecordResults = RecordResults,
                LastChange = syncStarted
            };
        }
        public async Task ProcessEachSync(SmartdokSyncManager sm)
        {
            // A single client serves the whole loop.
            var client = new SmartdokClient(sm.SyncConnectionInfo);
            OnMessage("Machine Upload started");
            foreach (string id in Sync_ids)
            {
                SyncRecordResult rr = new SyncRecordResult
                {
                    PK = id
                };
                try
                {
                    // StatusBool is 0 only when Status equals 280101; a NULL status becomes 0
                    // through ISNULL, which does not match, so it yields 1, meaning active.
                    IDictionary<string, object> Data = SM.Connection.GetDict(@"
SELECT TOP 1 VR.Varenr as Mnr
, VR.Varenavn1 as Mname
, VR.Varenavn2 as Mdesc1
, VR.Varenavn2 as Mdesc2
, VR.Status as Status
, Case WHEN ISNULL(VR.Status, 0)=280101 then 0 else 1 end AS StatusBool
FROM c..VARER VR
WHERE VR.ArticleType =3
and VR.Varenr = @1", id);

                    string uniMachineId = Data["Mnr"].ToString();
                    
                    // The lookup is by internal number, and only the first match is used.
                    var response = await client.Get<ResponseApiModel<EquipmentModel>, object>(
                        $"/Machines?internalNumber={uniMachineId}&all=true");
                    EquipmentModel EquipmentInfo = response.Data.Items.FirstOrDefault();                    
                    bool Is_New;
                    if (EquipmentInfo == null)
                    {
                        EquipmentInfo = new EquipmentModel();
                        Is_New = true;
                    }
                    else { Is_New = false; }
                    string machineName = Data["Mname"].ToString();
                    string machineDesc1 = Data["Mdesc1"].ToString();
                    bool machineStatus = Convert.ToInt32(Data["StatusBool"]) == 1;
                    
                    // With NumInMachineName on, id 1001 and name "Drill" give "1001 Drill";
                    // otherwise the name is just "Drill".
                    EquipmentInfo.Name = SM.SyncConnectionInfo.NumInMachineName ? uniMachineId + " " + machineName : machineName;

                    EquipmentInfo.Description = machineDesc1;
                    EquipmentInfo.SerialNumber = uniMachineId;
                    EquipmentInfo.Code = uniMachineId;
                    // InternalNumber and IsActive are set only when creating; an update keeps
                    // Smartdok's InternalNumber.
                    if (Is_New)
                    {
                        EquipmentInfo.InternalNumber = uniMachineId; 
                        EquipmentInfo.IsActive = machineStatus;
                        var result = await client.Post<ResponseApiModel<EquipmentModel>, object>(
                            $"/Machines",
                            EquipmentInfo);

                        // On failure, continue skips the success lines, but the finally block
                        // still records rr.
                        if (!result.IsOk)
                        {
                            var errorData = result.DeserializeAsDataError();
                            var error = errorData != null
                                ? $"ErrorCode: {errorData.Code} - {errorData.Error}: {errorData.Message}"
                                : result.ErrorMessage ?? "";

                            OnMessage(
                                $"ERROR: A problem occured while attempting to create employee {EquipmentInfo.InternalNumber} {EquipmentInfo.Name}:\n{error}");
                            rr.Status = SyncHandlerStatus.Error;
                            rr.StatusDescription = errorData?.Message ?? error;
                            continue;
                        }
                        OnMessage($"Machine {EquipmentInfo.InternalNumber} {EquipmentInfo.Name} has been successfully created on Smartdok");
                        sm.MSLog.Write(MSLogType.Info, 0, 3, $"Machine {EquipmentInfo.InternalNumber} {EquipmentInfo.Name} has been successfully created on Smartdok", new MSLogEntry { Description = uniMachineId +" --- "+ machineName });
                    }
                    else
                    {
                        // If the machine is active locally but inactive in Smartdok, the code only
                        // logs a message and the PUT keeps it inactive. If it is inactive locally,
                        // it is forced inactive. If it is active on both sides, nothing changes.
                        if (machineStatus & !EquipmentInfo.IsActive)
                        {
                            OnMessage($"INFO: Machine {EquipmentInfo.InternalNumber} {EquipmentInfo.Name} is not active in SmartDok. Please make sure to manually activate the machine in SmartDok if you wish to use it.");
                        }
                        else if (!machineStatus)
                        {
                            EquipmentInfo.IsActive = false;
                        }
                            // The PUT sends back the whole fetched model with the changed fields.
                            var result = await client.Put<EquipmentModel, object>(
                            $"/Machines/{EquipmentInfo.Id}",
                            EquipmentInfo);
                        if (!result.IsOk)
                        {
                            var errorData = result.DeserializeAsDataError();
                            var error = errorData != null
                                ? $"ErrorCode: {errorData.Code} - {errorData.Error}: {errorData.Message}"
                                : result.ErrorMessage ?? "";

                            OnMessage(
                                $"ERROR: A problem occured while attempting to update department {EquipmentInfo.InternalNumber} {EquipmentInfo.Name}:\n{error}");
                            rr.Status = SyncHandlerStatus.Error;
                            rr.StatusDescription = errorData?.Message ?? error;
                            continue;
                        }
                        OnMessage($"Machine {EquipmentInfo.InternalNumber} {EquipmentInfo.Name} has been successfully updated!");
                        sm.MSLog.Write(MSLogType.Info, 0, 3, $"Machine {EquipmentInfo.InternalNumber} {EquipmentInfo.Name} has been successfully updated!", new MSLogEntry { Description = EquipmentInfo.InternalNumber + " --- " + EquipmentInfo.Name });
                    }



                    rr.Status = SyncHandlerStatus.OK;
                    rr.StatusDescription = "";
                    continue;
                }
                catch (Exception e)
                {
                    var error = $"Processing Machine: {id} fatal error!  Make sure your username/password are correct in the settings.\n{e}";
                    OnMessage(error);
                    // The message includes the full exception, so it is cut to 255 characters for
                    // the record.
                    rr.StatusDescription = error.Left(255);
                    rr.Status = SyncHandlerStatus.Error;
                    continue;
                }
                finally
                {
                    // The finally block runs on every path through the try, including each
                    // continue and the catch, so each ID adds exactly one result.
                    RecordResults.Add(rr);
                }
            }
        }
    }
}
