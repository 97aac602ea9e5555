namespace Fennotor.Sync.Smartdok
{
    /// <summary>
    /// The Smartdok sync's settings: where the API is and who logs on, and how orders, machines
    /// and hours are written.
    /// </summary>
    public class SmartdokSyncConnectionInfo
    {
        public string BaseUrl { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool NumInOrderName { get; set; }
        public bool NumInMachineName { get; set; }
        public bool IgnoreMachineHours { get; set; }
        public bool CalcInvHours { get; set; }
        public bool CBtimeOnMachineHours { get; set; }

        /// <summary>Index into HoursObject.GetDimension(): the dimension an hour's department goes to.</summary>
        public int DepartmentDim { get; set; }

        /// <summary>Index into HoursObject.GetDimension(): the dimension an hour's work description goes to.</summary>
        public int WorkdescDim { get; set; }

        /// <summary>The activity that machine hours are written with.</summary>
        public int MachineWorkId { get; set; }
    }
}
