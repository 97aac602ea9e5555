/*
 * Pushes local orders to a remote project API as sub-projects, one order at a time. DoSync picks
 * order numbers from the local database: orders linked to an activation row with SyncActive 0,
 * with a nonzero dimension match, and either edited after the last sync or named for retry. It
 * stores them in fields and then runs ProcessEachSync to completion. For each order,
 * ProcessEachSync finds the parent project remotely, then creates or updates the sub-project and
 * may switch the project's active flag. It also stamps the local sync date and adds one result per
 * order to RecordResults. DoSync must set Sync_ids and RecordResults before ProcessEachSync runs,
 * because the loop reads both fields.
 */
using Fennotor.Common;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Sync.Smartdok.ApiModels;
using Fennotor.Sync.Smartdok.Extensions;
using Fennotor.Sync.Smartdok.Services;
using Fennotor.Sync.Smartdok.Utils;
using Fennotor.Sync.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fennotor.Common.Utils;

namespace Fennotor.Sync.Smartdok
{
    class SmartdokOrderSyncHandler : SyncHandler, IProjectSyncHandler
    {
        /// <summary>
        /// Holds the selection query that DoSync rebuilds on every run.
        /// </summary>
        private string StrSql;
        SmartdokSyncManager SM;
        /// <summary>
        /// The order numbers selected by DoSync; ProcessEachSync walks them in order.
        /// </summary>
        IList<int> Sync_ids;
        /// <summary>
        /// The watermark is returned as LastChange only when the selection query fails, so the next
        /// run starts from the same point again.
        /// </summary>
        DateTime BiggestDT;
        SyncHandlerStatus Shs;
        string Statusdescription = "";
        /// <summary>
        /// Gets exactly one entry per processed order, added in the finally block of
        /// ProcessEachSync.
        /// </summary>
        List<SyncRecordResult> RecordResults;

        public override int Type
        {
            get
            {
                return (int)SyncHandlerType.AnsattSync;
            }
        }

        public SmartdokOrderSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "SmartdokOrdereSync";
            DisplayName = "OrderSynkronisering";
            Description = "Order synkronisering!!";
        }

        /// <summary>
        /// Resets the per-run state, builds and runs the selection, then blocks on ProcessEachSync.
        /// On success it reports syncStarted as the new LastChange.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            OnMessage("Order: do sync...");
            // This is taken before the query runs. The next run compares LastEdit with it
            // strictly, so edits made during this run are picked up next time.
            DateTime syncStarted = DateTime.Now;
            SM = SyncManager as SmartdokSyncManager;
            RecordResults = new List<SyncRecordResult>();
            Shs = SyncHandlerStatus.OK;
            Sync_ids = null;
            DateTime lastSyncDate = args.LastChange.MakeSqlDateValid();

            BiggestDT = lastSyncDate;
            // The LEFT JOIN plus ISNULL drops orders whose dim1 has no row in the dimension table.
            // The date condition's parenthesis is left open here and closed by one of the branches
            // below.
            StrSql = @"
SELECT o.Ordrenr
FROM c..ORDRE o
INNER JOIN t..SmartdokOrderActive oa ON oa.OrderRef=o.Ordrenr
LEFT JOIN y..Dimensjon AS d ON d.Dimtall = o.dim1 AND d.DimType = 1
WHERE oa.OrderRef=o.Ordrenr
AND ISNULL(d.DimTall, 0) <> 0
AND oa.SyncActive=0
AND (CONVERT(DATETIME, o.LastEdit, 121) > CONVERT(DATETIME,'" + 
                        lastSyncDate.DateTime2CustomStringFormat() + @"',121)
"    ;

            // Retry IDs are ORed inside the open parenthesis, so they skip only the date test and
            // still need the join and SyncActive filters. For IDs 12 and 15 the tail becomes
            // "...,121) OR o.Ordrenr IN (12,15))". Cast throws if any item is not a
            // SyncFailedRecord, and this runs outside the try.
            if (args.IncludeIDs.Count > 0)
            {

                string myIds = string.Join (",", args.IncludeIDs.Cast <SyncFailedRecord>().Select (x => x.ID));
                StrSql += " OR o.Ordrenr IN (" + myIds + "))";
            }
            else
            {
                // With no retry IDs, this only closes the date condition.
                StrSql += ")";
            }

            // On query failure the result carries Error, the exception text, an empty
            // RecordResults and the unchanged watermark.
            try
            {
                Sync_ids = SM.Connection.GetList<int>(StrSql, "");
            }
            catch (Exception ex)
            {
                OnMessage("Prosesserer ansatt failed: " + ex.ToString());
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
            // With no selected orders, no client is created and the run returns OK with
            // syncStarted.
            if (Sync_ids.Count > 0)
            {
                Task syncTask = ProcessEachSync(SM);

                Task.WaitAll(syncTask);
            }

            // Shs is not changed after the query succeeds, so per-order failures show only in
            // RecordResults.
            return new SyncRegisterResult
            {
                Status = Shs,
                StatusDescription = Statusdescription,
                RecordResults = RecordResults,
                LastChange = syncStarted
            };
        }

        /// <summary>
        /// Returns true when some order with dim1 equal to projectNumber is not ended (ms_avsluttet
        /// 0 or null) and has an activation row with syncactive 0. The query yields 1 only when
        /// such a row exists. Any exception is swallowed and reported as false.
        /// </summary>
        public bool ProjectHasActiveOrders(int projectNumber)
        {
            try
            {
                var sql = $@"
SELECT 1 where exists(SELECT * FROM c..ORDRE o INNER JOIN t..SmartdokOrderActive smoa ON smoa.OrderRef=o.Ordrenr
WHERE (o.ms_avsluttet=0 OR o.ms_avsluttet IS NULL) AND smoa.syncactive=0 AND o.dim1={projectNumber})";

                var val = SM.Connection.GetSQL<int>(sql);
                if (val > 0)
                {
                    OnMessage("order still have active siblings");
                    return true;
                }
                    
            }
            catch
            {
                OnMessage("we couldn't find any order for your project");
            }

            return false;
        }

        /// <summary>
        /// One client serves the whole run. Each remote call is awaited before the next, so orders
        /// are handled strictly one after another.
        /// </summary>
        public async Task ProcessEachSync(SmartdokSyncManager sm)
        {
            var sdc = new SmartdokClient(sm.SyncConnectionInfo);
            OnMessage("Order Upload started");
            foreach (int id in Sync_ids)
            {
                // Every continue below still runs the finally block, so each order gets exactly
                // one result.
                SyncRecordResult curSrr = new SyncRecordResult { PK = id };
                try
                {
                    // get the order
                    var orderRes = sm.Connection.GetDict(
                        @"SELECT TOP 1 OD.Ordrenr as unr
                                                    , OD.Fritekst as name2
                                                    , OD.Kommentarer as name
                                                    , OD.dim1 as pnr
                                                    , OD.Fritekst as comment
                                                    , ISNULL(OD.ms_avsluttet, 0) as ended
                                                    FROM c..ORDRE OD
                                                    WHERE OD.Ordrenr = @1", id);
                    // These are unboxing casts; a null or non-int column throws, and the catch
                    // turns that into an error result.
                    var projectNo = (int)orderRes["pnr"];
                    var orderNo = (int)orderRes["unr"];
                    var orderName = orderRes["name"].ToString();
                    var orderComment = orderRes["comment"].ToString();
                    // ISNULL maps a missing end flag to 0, so such orders count as active.
                    var isActive = orderRes["ended"].ToString() == "0";

                    // Get the parent project from Smartdok
                    var projRes = await sdc.Get<ResponseApiModel<ProjectModel>, object>($"/Projects?projectNumber={projectNo}&all=true", null);
                    // A failed project lookup skips the order, and nothing is written remotely.
                    if (!projRes.IsOk)
                    {
                        string fetchError = $"Error fetching project {projectNo} from Smartdok: {projRes.ErrorMessage}";
                        OnMessage(fetchError);
                        curSrr.Status = SyncHandlerStatus.Error;
                        curSrr.StatusDescription = fetchError;
                        continue;
                    }
                    // The null-conditional chain treats missing Data or Items the same as an empty
                    // list.
                    var project = projRes.Data?.Items?.FirstOrDefault();
                    // The parent project must already exist remotely; otherwise the order is
                    // skipped with an error.
                    if (project == null)
                    {
                        string error = $"ERROR: Failed exporting Order {orderNo} {orderName}: Uni Project {projectNo} not found on Smartdok. Please make sure to export the Project first and retry the Order after.";
                        
                        OnMessage(error);
                        
                        curSrr.Status = SyncHandlerStatus.Error;
                        curSrr.StatusDescription = error;
                        continue;

                    }
                    // get the Order from Smartdok
                    var orderResp = await sdc.Get<ResponseApiModel<OrderModel>, object>($"/SubProjects?subProjectNumber={orderNo}&all=true", null);
                    // A failed sub-project lookup also skips the order before any write.
                    if (!orderResp.IsOk)
                    {
                        string fetchError = $"Error fetching order {orderNo} from Smartdok: {orderResp.ErrorMessage}";
                        OnMessage(fetchError);
                        curSrr.Status = SyncHandlerStatus.Error;
                        curSrr.StatusDescription = fetchError;
                        continue;
                    }
                    // No match by sub-project number means a new sub-project will be posted.
                    var order = orderResp.Data?.Items?.FirstOrDefault();
                    var isNewOrder = false;
                    if(order == null)
                    {
                        // create order
                        order = new OrderModel();
                        isNewOrder = true;
                    }
                    // With NumInOrderName set, order 4711 named "Pipe" becomes "4711 Pipe";
                    // otherwise the name is just "Pipe".
                    order.SubProjectName = SM.SyncConnectionInfo.NumInOrderName ? $"{orderNo} {orderName}" : orderName;
                    order.DescriptionText = orderComment;
                    // The project link is reassigned on every save, for both new and existing
                    // orders.
                    order.ProjectId = project.Id;

                    // check if project is marked active in Smartdok
                    if(isActive && !project.IsActive)
                    {
                        // if project in Smartdok is currently marked "disabled", need to enable it first before adding the new Order
                        project.IsActive = true;
                        // Sends the whole project model with IsActive set to true. If this fails,
                        // the order is skipped and neither created nor updated.
                        var projActRes = await sdc.Put<ResponseApiModel<ProjectModel>, object>($"/Projects/{project.Id}", project);
                        if (!projActRes.IsOk)
                        {
                            var projResErr = projActRes.DeserializeAsDataError();
                            var error = projResErr != null ? $"ErrorCode: {projResErr.Code} - {projResErr.Error}: {projResErr.Message}" : projActRes.ErrorMessage ?? "";
                            OnMessage($"ERROR: A problem occured while attempting to create order {orderNo} {orderComment}: Could not turn project {project.ProjectNumber} {project.ProjectName} active for new order:\n{error}");

                            curSrr.Status = SyncHandlerStatus.Error;
                            curSrr.StatusDescription = projResErr?.Message ?? error;
                            continue;
                        }

                        OnMessage($"INFO: Project {project.ProjectNumber} {project.ProjectName} was found inactive and have been reactivated for the new Order");
                    }

                    // if the Uni Order was not found on Smartdok, need to create a new order
                    // for the given Sub Project
                    if (isNewOrder)
                    {
                        // The sub-project number is set only on create; existing orders keep the
                        // remote value.
                        order.SubProjectNumber = orderNo.ToString();
                        order.IsActive = isActive;
                        // The response replaces orderResp, but order stays the locally built
                        // model. The later IsActive check therefore sees isActive.
                        orderResp = await sdc.Post<ResponseApiModel<OrderModel>, object>($"/Projects/{project.Id}/SubProjects", order);
                        if (!orderResp.IsOk)
                        {
                            var orderResErr = orderResp.DeserializeAsDataError();
                            // Prefers the structured data error when it parses; the record
                            // description then uses its Message.
                            var error = orderResErr != null ? $"ErrorCode: {orderResErr.Code} - {orderResErr.Error}: {orderResErr.Message}" : orderResp.ErrorMessage ?? "";
                            OnMessage($"ERROR: A problem occured while attempting to create order {orderNo} {orderComment}:\n{error}");

                            curSrr.Status = SyncHandlerStatus.Error;
                            curSrr.StatusDescription = orderResErr?.Message ?? error;
                            continue;
                        }

                        OnMessage($"Order {order.SubProjectNumber} {order.SubProjectName} has been successfully created on Smartdok");                            
                        SM.MSLog.Write(MSLogType.Information, ModuleNumbers.SmartDokSync, (int)MSLogTopics.Active, $"Order {order.SubProjectNumber} {order.SubProjectName} has been successfully created on Smartdok", new MSLogEntry { Description = order.SubProjectNumber + " --- " + order.SubProjectName });
                    }
                    else
                    {
                        // does the order exist and is marked "disabled" on smartdok, but need to be activated
                        if (isActive && !order.IsActive)
                        {
                            // An existing inactive remote order is not reactivated. The PUT below
                            // sends it with IsActive still false.
                            OnMessage($"INFO: Order {order.SubProjectNumber} {order.SubProjectName} is not active in SmartDok. Please make sure to manually activate the order in SmartDok if you wish to use it.");
                        }
                        else if (!isActive)
                        {
                            // A locally ended order is deactivated remotely. When both sides are
                            // active, the flag is left unchanged.
                            order.IsActive = false;
                        }

                        // Updates by the remote Id taken from the lookup.
                        orderResp = await sdc.Put<ResponseApiModel<OrderModel>, object>($"/Subprojects/{order.Id}", order);
                        if (!orderResp.IsOk)
                        {
                            var orderResErr = orderResp.DeserializeAsDataError();
                            var error = orderResErr != null ? $"ErrorCode: {orderResErr.Code} - {orderResErr.Error}: {orderResErr.Message}" : orderResp.ErrorMessage ?? "";
                            OnMessage($"ERROR: A problem occured while attempting to update project {order.SubProjectNumber} {order.SubProjectName}:\n{error}");

                            curSrr.Status = SyncHandlerStatus.Error;
                            curSrr.StatusDescription = orderResErr?.Message ?? error;
                            continue;
                        }
                        OnMessage($"Order {order.SubProjectNumber} {order.SubProjectName} has been successfully updated on Smartdok");
                        SM.MSLog.Write(MSLogType.Information, ModuleNumbers.SmartDokSync, (int)MSLogTopics.Active, $"Order {order.SubProjectNumber} {order.SubProjectName} has been successfully created on Smartdok", new MSLogEntry { Description = order.SubProjectNumber + " --- " + order.SubProjectName });
                    }
                    // check if we need to disable the project, as long as no orders of the project is marked active
                    if(!order.IsActive && project.IsActive && !ProjectHasActiveOrders(projectNo) )
                    {
                        // need to disable the project, as all of its orders have been disabled
                        project.IsActive = false;
                        // Reached when the order ends up inactive, the project is active remotely,
                        // and no other open linked local order shares the project. If this PUT
                        // fails, only a message is added; the info message still follows and the
                        // record still goes on to the sync date and OK.
                        projRes = await sdc.Put<ResponseApiModel<ProjectModel>, object>($"/Projects/{project.Id}", project);
                        if (!projRes.IsOk)
                        {
                            var projResErr = projRes.DeserializeAsDataError();
                            var error = projResErr != null ? $"ErrorCode: {projResErr.Code} - {projResErr.Error}: {projResErr.Message}" : projRes.ErrorMessage ?? "";
                            OnMessage($"ERROR: A problem occured while attempting to disable Project {project.ProjectNumber} {project.ProjectName} while there was no active orders left. Please disable the order manually on SmartDok:\n{error}");
                        }

                        OnMessage($"INFO: As all other orders under project {project.ProjectNumber} {project.ProjectName} has been disabled, the project has also been disabled on Smartdok");
                        SM.MSLog.Write(MSLogType.Information, ModuleNumbers.SmartDokSync, (int)MSLogTopics.Active, $"INFO: As all other orders under project {project.ProjectNumber} {project.ProjectName} has been disabled, the project has also been disabled on Smartdok ", new MSLogEntry { Description = $"ordre {orderRes["unr"]}" });
                    }

                    // update last synced
                    var updateLastSynced = $"UPDATE t..SmartdokOrderActive SET SyncDate=@1 WHERE OrderRef=@2 AND SyncActive=0";
                    // Stamps the local time on the order's activation row. It is reached only
                    // after the remote writes for this order got past their checks.
                    SM.Connection.ExecuteDataTable(updateLastSynced, DateTime.Now, orderNo);

                    curSrr.Status = SyncHandlerStatus.OK;
                    curSrr.StatusDescription = "";
                }
                catch (Exception e)
                {
                    // Catches any failure from the database read, the casts or the HTTP calls. The
                    // stored description is cut to 255 characters.
                    string error = $"Processing Order: {id} fatal error!  Make sure your username/password are correct in the settings.\n{e}";
                    OnMessage(error);
                    SM.MSLog.Write(MSLogType.Information, ModuleNumbers.SmartDokSync, (int)MSLogTopics.Active, error, new MSLogEntry { Description = "Project" });
                    curSrr.Status = SyncHandlerStatus.Error;
                    curSrr.StatusDescription = StringExtensions.Left(error, 255);
                }
                finally
                {
                    // Runs after success, after any continue and after an exception alike.
                    RecordResults.Add(curSrr);
                }
            }
        }



    }
}
