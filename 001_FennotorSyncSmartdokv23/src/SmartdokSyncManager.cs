using Fennotor.Common.Utils;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync;
using Fennotor.Sync.Smartdok;
using Fennotor.Sync.Smartdok.ApiModels;
using Fennotor.Sync.Smartdok.Extensions;
using Fennotor.Sync.Smartdok.Services;
using Fennotor.Sync.Smartdok.Results;
using Fennotor.Sync.Smartdok.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Fennotor.Sync.Smartdok
{
    /// <summary>
    /// The Smartdok sync that the host loads: it holds the Uni connection and the settings, and
    /// hands the host its handlers, which send departments, employees, orders and machines up to
    /// Smartdok and bring hours down.
    /// </summary>
    public class SmartdokSyncManager : ISyncManager
    {
        /// <summary>
        /// The handlers are created in this order. Employees look up their department in Smartdok,
        /// so departments are listed before employees.
        /// </summary>
        public SmartdokSyncManager(IUniClientConnection connection, SmartdokSyncConnectionInfo syncConnectionInfo)
        {
            Connection = connection;
            SyncConnectionInfo = syncConnectionInfo;
            SyncHandlers = new List<ISyncHandler>
            {
                new SmartdokDepartmentSyncHandler(this),
                new SmartdokEmployeeSyncHandler(this),
                new SmartdokOrderSyncHandler(this),
                new SmartdokMachineSyncHandler(this),
                new SmartdokHourSyncHandler(this)
            };
        }

        public IUniClientConnection Connection { get; }
        public SmartdokSyncConnectionInfo SyncConnectionInfo { get; }
        /// <summary>
        /// One log instance is shared by every handler of this manager.
        /// </summary>
        public MSLog MSLog { get; } = new MSLog();
        public IList<ISyncHandler> SyncHandlers { get; }
    }

    internal class HoursObject
    {
        private int timelisteID;
        private string employeeNr;
        private int deptNr;
        private DateTime date;
        private int wageID;
        private int workingTimeTypeCode;
        private int companyID;
        private string comments;
        private decimal netTime;
        private decimal fromHour;
        private decimal toHour;
        private string wageType;
        private int projectNr;
        private int ordreNr;
        private int workDescRef;
        private decimal netHours;
        private decimal ordinaryHours;
        private string wageCode;
        private string machineRef;

        /// <summary>
        /// ordreNr is the last parameter, not next to projectNr, so callers must keep this order.
        /// </summary>
        public HoursObject(int timelisteID, string employeeNr, int deptNr, DateTime date, int wageID, int workingTimeTypeCode, int companyID, string comments, decimal netTime, decimal fromHour, decimal toHour, string wageType, int projectNr, int workDescRef, decimal netHours, decimal ordinaryHours, string wageCode, string machineRef, int ordreNr)
        {
            this.timelisteID = timelisteID;
            this.employeeNr = employeeNr;
            this.projectNr = projectNr;
            this.ordreNr = ordreNr;
            this.deptNr = deptNr;
            this.workDescRef = workDescRef;
            this.wageID = wageID;
            this.wageType = wageType;
            this.workingTimeTypeCode = workingTimeTypeCode;
            this.companyID = companyID;
            comments = comments.Replace("'", " ");
            comments = comments.Replace("--", " ");
            comments = comments.Replace("/*", " ");
            comments = comments.Replace("*/", " ");
            this.comments = comments;
            this.date = date;
            this.netTime = netTime;
            this.fromHour = fromHour;
            this.toHour = toHour;
            this.ordinaryHours = ordinaryHours;
            this.netHours = netHours;
            this.wageCode = wageCode;
            this.machineRef = machineRef;
        }

        /// <summary>
        /// True when any row already has this external id together with this activity. A null or
        /// empty result counts as not present.
        /// </summary>
        public bool IsAlreadyInDB(int id, int kode, IUniClientConnection connection)
        {
            string query = "SELECT ImportExternalID, ActivityRef FROM t..Import_TransMain WHERE ImportExternalID= @1 and ActivityRef=@2;";
            IDictionary<string, object> dbresult = connection.GetDict(query, id, kode);
            if (dbresult == null || dbresult.Count <= 0) return false;
            return true;
        }
        public List<string> GetDimension()
        {
            List<string> dims = new List<string>() { "none", "dim2", "dim3", "dim4", "dim5"};
            return dims;
        }

        /// <summary>
        /// Inserts this hour line into Import_TransMain. Returns an empty string on success. On
        /// failure it returns the SQL followed by the values, joined by ", ", with the error
        /// message after "--".
        /// </summary>
        public string InsertIntoDB(SmartdokSyncManager sm)
        {
            string sql = "";
            // DepartmentDim and WorkdescDim index the list from GetDimension. Index 0 ("none")
            // fills no dimension, and a value outside 0..4 throws ArgumentOutOfRangeException.
            string Departdim = GetDimension()[sm.SyncConnectionInfo.DepartmentDim];
            string Workdescdim = GetDimension()[sm.SyncConnectionInfo.WorkdescDim];
            int MachineWorkID = sm.SyncConnectionInfo.MachineWorkId;

            DateTime fromTime = GetDTfromDecimal(fromHour, date);
            DateTime toTime = GetDTfromDecimal(toHour, date);
            int dim2 = 0, dim3 = 0, dim4 = 0, dim5 = 0;
            switch (Workdescdim.ToLower())
            {
                case "dim2": dim2 = workDescRef; break;
                case "dim3": dim3 = workDescRef; break;
                case "dim4": dim4 = workDescRef; break;
                case "dim5": dim5 = workDescRef; break;
            }
            // Runs after the work-description switch, so if both settings name the same dimension,
            // the department number wins.
            switch (Departdim.ToLower())
            {
                case "dim2": dim2 = deptNr; break;
                case "dim3": dim3 = deptNr; break;
                case "dim4": dim4 = deptNr; break;
                case "dim5": dim5 = deptNr; break;
            }
            // A non-empty machine reference other than "0" replaces the working time type with
            // MachineWorkId. This changes the field itself, so a later call on the same object
            // sends MachineWorkId too.
            if (machineRef != "0" && !string.IsNullOrEmpty(machineRef))
            {
                workingTimeTypeCode = MachineWorkID;
            }
            sql += @"
            INSERT INTO t..Import_TransMain (ImportAgentref, RegDate, AdmUserRef, ImportExternalID, Employeeref, HourActivityRef,
            Date, Fromtime, ToTime, Status, Dim1, OrderRef, Remark, Amount, ArticleRef, dim2, dim3, dim4, dim5)
            VALUES(1300, getdate(), @1, @2, @3, @4, @5, @6,@7,@8,@9,@10,@11,@12,@13,NULLIF(@14,0),NULLIF(@15,0),NULLIF(@16,0),NULLIF(@17,0))";

            try
            {
                // The arguments bind in order to @1..@17: client number as AdmUserRef, timelisteID
                // as ImportExternalID, and so on. Status (@8) is always 0. A null machineRef goes
                // in as DB NULL, and dimensions of 0 are stored as NULL through NULLIF.
                sm.Connection.Execute(sql, sm.Connection.ClientNo,
                                    timelisteID, employeeNr, workingTimeTypeCode,
                                    date, fromTime, toTime, 0, projectNr, ordreNr,
                                    comments, netHours, machineRef ?? (object)DBNull.Value,
                                    dim2, dim3, dim4, dim5);
                // Logged only after Execute returns. The cleared string then tells the caller the
                // insert went through.
                sm.MSLog.Write(MSLogType.Information, 0, 3, $"Add SQL to insert in DB {timelisteID}", new MSLogEntry { Description = sql });
                sql = "";
            }
            catch (Exception ex)
            {
                sm.MSLog.Write(MSLogType.Error, 0, 3, $"SQL for import failed: {timelisteID} - {ex.Message}", new MSLogEntry() { Description = sql ?? "" });
                sql = sql + sm.Connection.ClientNo.ToString() + ", " + timelisteID.ToString() + ", " + employeeNr + ", " + workingTimeTypeCode.ToString() + ", " + date.ToString() + ", " + fromTime.ToString() + ", " + toTime.ToString() + ", " + 0.ToString() + ", " + projectNr.ToString() + ", " + ordreNr.ToString() + ", " + comments + ", " + netHours.ToString() + ", " + machineRef + ", " + dim2.ToString() + ", " + dim3.ToString() + ", " + dim4.ToString() + ", " + dim5.ToString() + ";  --  " + ex.Message;
            }
            return sql;
        }

        /// <summary>
        /// Reads the decimal as hours.minutes, not as a fraction of an hour, and builds a time on
        /// the date given. For example, 7.30 gives 07:30 and 7.5 gives 07:50. The time of day
        /// already on the date is dropped first.
        /// </summary>
        private DateTime GetDTfromDecimal(decimal decTime, DateTime date)
        {
            // Formats the date as a long date string and parses it back in the current culture,
            // which keeps only the day.
            date = Convert.ToDateTime(date.ToLongDateString());
            DateTime fromT = date;
            int hh = Convert.ToInt32(Math.Truncate(decTime));
            fromT = fromT.AddHours(hh);
            // The fraction times 100 becomes the minutes, and Convert.ToInt32 rounds it half to
            // even. Truncate works toward zero, so a negative value gives negative hours and
            // minutes.
            int mins = Convert.ToInt32((decTime - hh) * 100);
            fromT = fromT.AddMinutes(mins);
            return fromT;
        }
    }

    class SmartdokDepartmentSyncHandler : SyncHandler, IProjectSyncHandler
    {
        private string StrSql;
        private SmartdokSyncManager sm;
        private IList<int> Sync_ids;
        private SyncHandlerStatus Shs;
        private DateTime _lastSyncDate;
        private List<SyncRecordResult> RecordResults;
        string statusdescription = "";
        public override int Type { get { return 4; } }

        public SmartdokDepartmentSyncHandler(ISyncManager syncManager) : base(syncManager)
        {

            this.Name = "SmartdokEmployeeSync";
            this.DisplayName = "Avdeling - Opplasting";
            this.Description = this.DisplayName;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            OnMessage("Department: Synchronization starting ...");
            DateTime syncStarted = DateTime.Now;
            sm = this.SyncManager as SmartdokSyncManager;
            Shs = SyncHandlerStatus.OK;
            Sync_ids = null;
            _lastSyncDate = DateTimeUtils.MakeSqlDateValid(args.LastChange);

            // @1 is always the last sync date, so included IDs are numbered from @2. The "AND ("
            // opened in the query is closed by whichever branch below runs.
            var sqlParams = new List<object> { DateTimeUtils.DateTime2CustomStringFormat(_lastSyncDate) };
            StrSql =
                @"SELECT DIM.DimTall FROM y..Dimensjon DIM WHERE DIM.DimType=2
AND (CONVERT(DATETIME, DIM.LastEdit, 121) > CONVERT(DATETIME, @1, 121)";

            // Records that failed earlier are fetched again by id, whatever their LastEdit is.
            if (args.IncludeIDs.Count > 0)
            {
                var ids = args.IncludeIDs.Cast<SyncFailedRecord>().Select(x => (object)x.ID).ToList();
                var ids_str = string.Join(",", ids.Select((x, i) => "@" + (i + 2)));
                sqlParams.AddRange(ids);

                StrSql += " OR (dim.DimTall IN (" + ids_str + ") AND dim.DimType = 2))";
            }
            else
            {
                StrSql += ")";
            }

            try
            {
                Sync_ids = sm.Connection.GetList<int>(StrSql, sqlParams.ToArray());
            }
            catch (Exception e)
            {
                OnMessage("Prosesserer avdeling failed: " + e.ToString());
                Shs = SyncHandlerStatus.Failed;
                statusdescription = e.ToString();
                // On a failed query the old sync date is returned, so the next run starts from the
                // same point. RecordResults is still null here on the first run.
                return new SyncRegisterResult { Status = Shs, StatusDescription = statusdescription, RecordResults = RecordResults, LastChange = _lastSyncDate };
            }

            RecordResults = new List<SyncRecordResult>();
            if (Sync_ids.Count > 0)
            {
                Task syncTask = ProcessEachSync();
                Task.WaitAll(syncTask);

            }


            // The start time is taken before the query, so rows edited while this run is going are
            // picked up again next time. The overall status stays OK even when single records
            // fail. Those failures are carried in RecordResults.
            return new SyncRegisterResult { Status = Shs, StatusDescription = statusdescription, RecordResults = RecordResults, LastChange = syncStarted };
        }
        public async Task ProcessEachSync()
        {
            foreach (int id in Sync_ids)
            {
                SyncRecordResult rr = new SyncRecordResult();
                rr.PK = id;
                try
                {
                    IDictionary<string, object> data = sm.Connection.GetDict
                        (@"
SELECT TOP 1 DIM.DimTall as DeptCode
, DIM.Navn as DeptDesc
, ISNULL(DIM.Ended, 0) as DepEnded
, DIM.LastEdit AS LastEdit
FROM y..Dimensjon DIM
WHERE DIM.DimType=2
and DIM.DimTall = @1;", id);
                    // A code that will not parse becomes -1 through SafeParseInt, and that number
                    // is then used for the lookup.
                    var uniDepartmentNo = SafeParseInt(data["DeptCode"].ToString());
                    string uniDepartmentName = data["DeptDesc"].ToString() ?? string.Empty;
                    // The cast unboxes, so it needs the column to come back as an int exactly. Any
                    // nonzero Ended value makes the department inactive.
                    bool isDepartmentActive = (int)data["DepEnded"] == 0;

                    var smartdokClient = new SmartdokClient(sm.SyncConnectionInfo);

                    // all=true asks for the department whether or not it is active, so an inactive
                    // match is updated rather than created again. Only the first match is used.
                    var result = await smartdokClient.Get<ResponseApiModel<DepartmentModel>, object>($"/Departments?departmentNumber={uniDepartmentNo}&all=true");
                    DepartmentModel department = result.Data.Items.FirstOrDefault();
                    bool isNewDepartment = false;
                    if (department == null)
                    {
                        department = new DepartmentModel();
                        isNewDepartment = true;
                    }
                    // The name always follows Uni. The active flag is sent only when the
                    // department is created.
                    department.Name = uniDepartmentName;

                    if (isNewDepartment)
                    {
                        department.IsActive = isDepartmentActive;
                        department.Number = uniDepartmentNo.ToString();
                        var createResult = await smartdokClient.Post<ResponseApiModel<DepartmentModel>, object>("/Departments", department);
                        if (!createResult.IsOk)
                        {
                            var errorApiModel = createResult.DeserializeAsDataError();
                            string errorResult = errorApiModel != null ? $"ErrorCode: {errorApiModel.Code} - {errorApiModel.Error}: {errorApiModel.Message}" : createResult.ErrorMessage ?? "";
                            OnMessage($"ERROR: A problem occured while attempting to create department {department.Number} {department.Name}:\n{errorResult}");
                            rr.Status = SyncHandlerStatus.Failed;
                            rr.StatusDescription = errorApiModel?.Message ?? errorResult;
                            // continue still runs the finally block, so a result is recorded for
                            // every id.
                            continue;
                        }
                        OnMessage($"Department {department.Number} {department.Name} has been successfully created!");
                    }
                    else
                    {
                        // An ended department is deactivated in Smartdok, but a reactivated one is
                        // only reported. It is never switched back on here.
                        if (isDepartmentActive && !department.IsActive)
                        {
                            OnMessage($"INFO: Department {department.Number} {department.Name} is not active in SmartDok. Please make sure to manually activate the department in SmartDok if you wish to use it.");
                        }
                        else if (!isDepartmentActive)
                        {
                            department.IsActive = false;
                        }

                        var updateResult = await smartdokClient.Put<DepartmentModel, object>($"/Departments/{department.Id}", department);
                        if (!updateResult.IsOk)
                        {
                            var errorApiModel = updateResult.DeserializeAsDataError();
                            string errorResult = errorApiModel != null ? $"ErrorCode: {errorApiModel.Code} - {errorApiModel.Error}: {errorApiModel.Message}" : updateResult.ErrorMessage ?? "";
                            OnMessage($"ERROR: A problem occured while attempting to update department {department.Number} {department.Name}:\n{errorResult}");
                            rr.Status = SyncHandlerStatus.Failed;
                            rr.StatusDescription = errorApiModel?.Message ?? errorResult;
                            continue;
                        }
                        OnMessage($"Department {department.Number} {department.Name} has been successfully updated!");

                    }

                    rr.Status = SyncHandlerStatus.OK;
                    rr.StatusDescription = "";
                }
                catch (Exception e)
                {
                    string s = string.Format("Processing Department {0}: fatal error!  Make sure your username/password are correct in the settings.\n{1}", id, e);
                    OnMessage(s);
                    // Only the first 255 characters are kept as the status description.
                    rr.StatusDescription = s.Left(255);
                    rr.Status = SyncHandlerStatus.Failed;
                }
                finally
                {
                    RecordResults.Add(rr);
                }
            }

        }

        /// <summary>
        /// Returns -1 for any text that int.TryParse rejects, including null.
        /// </summary>
        internal static int SafeParseInt(string v)
        {
            int ret;
            if (!int.TryParse(v, out ret)) return -1;
            return ret;
        }

    }

    class SmartdokEmployeeSyncHandler : SyncHandler, IProjectSyncHandler
    {
        private string StrSql;
        private IList<int> Sync_ids;
        private DateTime BiggestDT;
        private SyncHandlerStatus Shs;
        private SmartdokSyncManager SM;
        private List<SyncRecordResult> RecordResults;

        public override int Type { get { return 2; } }


        public SmartdokEmployeeSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            this.Name = "SmartdokEmployeeSync";
            this.DisplayName = "EmployeeSynkronisering";
            this.Description = "Employee synkronisering";
        }

        public string Statusdescription = "";

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            OnMessage("Employee: do sync ...");
            DateTime syncStarted = DateTime.Now;
            RecordResults = new List<SyncRecordResult>();
            Shs = SyncHandlerStatus.OK;
            SM = this.SyncManager as SmartdokSyncManager;

            DateTime lastSyncDate = DateTimeUtils.MakeSqlDateValid(args.LastChange);
            var sqlParams = new List<object> { DateTimeUtils.DateTime2CustomStringFormat(lastSyncDate) };
            StrSql = @"
SELECT em.EmployeeNumber
FROM c..tl_employee em
WHERE em.EmployeeNumber IS NOT NULL
AND (CONVERT(DATETIME, em.LastEdit, 121) > CONVERT(DATETIME,@1,121)";
            if (args.IncludeIDs.Count > 0)
            {
                var ids = args.IncludeIDs.Cast<SyncFailedRecord>().Select(x => (object)x.ID).ToList();
                var ids_str = string.Join(",", ids.Select((x, i) => "@" + (i + 2)));
                sqlParams.AddRange(ids);

                StrSql += " OR em.EmployeeNumber IN (" + ids_str + "))";
            }
            else
            {
                StrSql += ")";
            }

            try
            {
                Sync_ids = SM.Connection.GetList<int>(StrSql, sqlParams.ToArray());
            }
            catch (Exception e)
            {
                OnMessage("Prosesserer ansatt failed: " + e.ToString());
                Shs = SyncHandlerStatus.Failed;
                Statusdescription = e.ToString();
                // BiggestDT is not assigned anywhere in this class, so this returns the default
                // DateTime.
                return new SyncRegisterResult { Status = Shs, StatusDescription = Statusdescription, RecordResults = RecordResults, LastChange = BiggestDT };
            }
            if (Sync_ids.Count > 0)
            {
                Task syncTask = ProcessEachSync(SM);
                Task.WaitAll(syncTask);

            }


            return new SyncRegisterResult { Status = Shs, StatusDescription = Statusdescription, RecordResults = RecordResults, LastChange = syncStarted };
        }
        public async Task ProcessEachSync(SmartdokSyncManager sm)
        {
            OnMessage("Employee Upload started");

            var smartdokClient = new SmartdokClient(sm.SyncConnectionInfo);
            // All Smartdok users are fetched once, before the loop. Users created during this run
            // are not in the list.
            var sdEmployees = (await smartdokClient.Get<ResponseApiModel<UserModel>, object>("/Users?all=true")).Data.Items;

            foreach (int id in Sync_ids)
            {
                SyncRecordResult rr = new SyncRecordResult();
                rr.PK = id;
                try
                {
                    IDictionary<string, object> data = sm.Connection.GetDict
                        (@"
SELECT top 1 TLE.EmployeeNumber
, ISNULL(LN.EmpStatus, 0) AS status
, CN.Name
, ISNULL((SELECT top 1 CP.Phone FROM c..c_Phone CP WHERE CP.NameLink=TLE.NameID AND CP.phonetype=150102 ORDER BY CP.standard DESC), 0) as PhoneNr
, ISNULL((SELECT top 1 CE.mailadr FROM c..c_Email CE WHERE CE.NameLink=TLE.NameID ORDER BY CE.standard DESC), '') as Mail
, ISNULL((TLE.EndDate), 0) as EndDate
, TLE.NameID
, TLE.BirthDate
, ISNULL(TLE.Dim2, -1) AS DepartmentRef
FROM c..tl_Employee TLE
LEFT JOIN c..c_Name CN
ON TLE.NameID=CN.ID
LEFT JOIN y..LN_EmployeeDetails LN
ON LN.EmpNo=TLE.EmployeeNumber
WHERE TLE.EmployeeNumber=@1", id);
                    var fullname = data["Name"].ToString().Trim();
                    var userName = (data["PhoneNr"]?.ToString() ?? "") == "" || (data["PhoneNr"]?.ToString() ?? "") == "0" ? data["EmployeeNumber"]?.ToString() + "000000" : data["PhoneNr"]?.ToString();

                    // Employees without a phone number are skipped. Like the skips for a bad mail
                    // or an inactive new employee, they are still added in finally, with no status
                    // set here.
                    if (string.IsNullOrWhiteSpace(data["PhoneNr"]?.ToString()) || data["PhoneNr"].ToString() == "0")
                    {
                        OnMessage($"Employee {id} {fullname} does not have a phonenumber and will be skipped from creation. Please add a phonenumber if you wish to export the employee.");
                        continue;
                    }
                    var phoneNr = data["PhoneNr"].ToString();

                    string mail = data["Mail"] as string;
                    if (mail.Any(char.IsControl))
                    {
                        OnMessage($"ERROR: The E-mail address {mail} for employee {data["EmployeeNumber"]} contain invalid control character that is not supported in SmartDok.\r\nTo fix this, delete the employee's e-mail address and manually re-write it back in.\r\nDo NOT copy+paste it.");
                        continue;
                    }
                    // Active only when EmpStatus is 0, and a missing status counts as 0.
                    bool employeeActive = (data["status"]?.ToString() ?? "") == "0";
                    // An end date makes the employee inactive only when it is in the past and less
                    // than 20 years ago.
                    if ((data["EndDate"]?.ToString() ?? "") != "0" && (DateTime)data["EndDate"] < DateTime.Now)
                    {
                        if ((DateTime)data["EndDate"] > DateTime.Now.AddYears(-20))
                        {
                            employeeActive = false;
                        }
                    }
                    var uniEmployeeNumber = data["EmployeeNumber"].ToString();

                    // Matching is by Smartdok EmployeeNo against the Uni employee number as a
                    // string.
                    var user = sdEmployees.Where(sde => uniEmployeeNumber == sde.EmployeeNo).FirstOrDefault();
                    bool isNew = false;
                    if (user == null)
                    {
                        user = new UserModel();
                        isNew = true;
                    }
                    // -1 means Dim2 was null. No department is looked up then, and an existing
                    // user keeps their Smartdok department.
                    int deptId = (int)data["DepartmentRef"];
                    user.Name = fullname;
                    user.PhoneNumber = phoneNr;
                    user.Email = mail;
                    if (deptId != -1)
                    {
                        var result = await smartdokClient.Get<ResponseApiModel<DepartmentModel>, object>($"/Departments?departmentNumber={deptId}&all=true");

                        var dep = result.Data.Items.FirstOrDefault();

                        // The employee fails until the department has been exported. As a failed
                        // record, it is picked up again by id on the next run.
                        if (dep == null)
                        {
                            var depErr = $"ERROR: Failed exporting Employee {id} {fullname}: Uni Department {deptId} not found on Smartdok. Please make sure to export the Department first and retry the employee after.";

                            OnMessage(depErr);
                            rr.Status = SyncHandlerStatus.Failed;
                            rr.StatusDescription = depErr;
                            continue;
                        }
                        user.DepartmentId = dep.Id;
                    }

                    if (isNew)
                    {
                        // Inactive employees are never created in Smartdok. They are only updated
                        // if they already exist there.
                        if (!employeeActive)
                        {
                            OnMessage($"The employee {id} {fullname} is inactive in uni and won't be created");
                            continue;
                        }
                        // Skipped employees never reach this point, so the user name and the
                        // password are both the phone number.
                        user.UserName = userName;
                        user.Password = phoneNr;
                        user.EmployeeNo = id.ToString();
                        //An employee set as inactive in Uni will also have inactive values on their endate, birthdate, etc. Therefore we check the EmpStatus value instead

                        var createResult = await smartdokClient.Post<UserModel, object>("/Users", user);

                        if (!createResult.IsOk)
                        {
                            var errorApiModel = createResult.DeserializeAsDataError();
                            string errorResult = errorApiModel != null ? $"ErrorCode: {errorApiModel.Code} - {errorApiModel.Error}: {errorApiModel.Message}" : createResult.ErrorMessage ?? "";

                            OnMessage($"ERROR: A problem occured while attempting to create employee {user.EmployeeNo} {user.Name}:\n{errorResult}");
                            rr.Status = SyncHandlerStatus.Failed;
                            rr.StatusDescription = errorApiModel?.Message ?? errorResult;
                            continue;
                        }

                        OnMessage($"Employee {user.EmployeeNo} {user.Name} has been created with username: {user.UserName} and phone number as password.");
                        sm.MSLog.Write(MSLogType.Information, 0, 3, $"Employee {user.EmployeeNo} {user.Name} has been created with username: {user.UserName} and phone number as password.",
                          new MSLogEntry { Description = user.EmployeeNo });
                    }
                    else
                    {
                        // Ending an employee is pushed to Smartdok, but an ended Smartdok user who
                        // is active in Uni is only reported, not reactivated.
                        if (employeeActive && user.IsEnded)
                        {
                            OnMessage($"INFO: Employee {user.EmployeeNo} {user.Name} is not active in SmartDok. Please make sure to manually activate the employee in SmartDok if you wish to use them.");
                        }
                        else if (!employeeActive)
                        {
                            user.IsEnded = true;
                        }

                        var updateResult = await smartdokClient.Put<UserModel, object>($"/Users/{user.Id}", user);
                        if (!updateResult.IsOk)
                        {
                            var errorApiModel = updateResult.DeserializeAsDataError();
                            string errorResult = errorApiModel != null ? $"ErrorCode: {errorApiModel.Code} - {errorApiModel.Error}: {errorApiModel.Message}" : updateResult.ErrorMessage ?? "";

                            OnMessage($"ERROR: A problem occured while attempting to update employee {user.EmployeeNo} {user.Name}:\n{errorResult}");
                            rr.Status = SyncHandlerStatus.Failed;
                            rr.StatusDescription = errorApiModel?.Message ?? errorResult;
                            continue;
                        }

                        OnMessage($"Update of user {user.EmployeeNo} {user.Name} was successful!");
                        sm.MSLog.Write(MSLogType.Information, 0, 3, $"Update of user {data["EmployeeNumber"]} {data["Name"]} - successful",
                          new MSLogEntry { Description = data["EmployeeNumber"]?.ToString() + ", " + data["Name"]?.ToString() });

                    }
                    rr.Status = SyncHandlerStatus.OK;
                    rr.StatusDescription = string.Empty;
                }
                catch (Exception e)
                {
                    string s = string.Format("Processing employee: {0} fatal error!  Make sure your username/password are correct in the settings.\n{1}", id, e);
                    OnMessage(s);
                    rr.StatusDescription = s.Left(255);
                    rr.Status = SyncHandlerStatus.Failed;
                }
                finally
                {
                    RecordResults.Add(rr);
                }
            }
        }



    }
}
