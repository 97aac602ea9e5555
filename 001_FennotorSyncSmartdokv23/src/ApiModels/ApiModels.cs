/*
 * Plain property classes that Newtonsoft.Json fills from Smartdok's JSON, matching keys to
 * property names, with no logic of their own. ResponseApiModel wraps a returned list in Items, and
 * ErrorApiModel holds the body of a refused call, which DeserializeAsDataError reads from
 * ApiResult.Content. The other classes mirror Smartdok's projects, orders, departments, users,
 * machines and hour lines.
 */
using System;
using System.Collections.Generic;

namespace Fennotor.Sync.Smartdok.ApiModels
{
    /// <summary>A list as Smartdok's API gives it.</summary>
    public class ResponseApiModel<T>
    {
        /// <summary>
        /// Stays null when the JSON has no items key, so callers can't count on an empty list.
        /// </summary>
        public List<T> Items { get; set; }
    }

    /// <summary>The body of a request that Smartdok's API refuses.</summary>
    public class ErrorApiModel
    {
        /// <summary>
        /// Only Error and Message decide whether DeserializeAsDataError treats a body as an error;
        /// a body with just a code, such as {"code":400}, gives null there.
        /// </summary>
        public int Code { get; set; }
        public string Error { get; set; }
        public string Message { get; set; }
    }

    public class ProjectModel
    {
        public int Id { get; set; }
        public string ProjectNumber { get; set; }
        public string ProjectName { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>An order: a sub-project in Smartdok.</summary>
    public class OrderModel
    {
        public int Id { get; set; }
        public string SubProjectNumber { get; set; }
        public string SubProjectName { get; set; }
        public string DescriptionText { get; set; }
        public int ProjectId { get; set; }
        public bool IsActive { get; set; }
    }

    public class DepartmentModel
    {
        public int Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
    }

    public class UserModel
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public string PhoneNumber { get; set; }
        public string Email { get; set; }
        public string EmployeeNo { get; set; }
        public int DepartmentId { get; set; }
        public bool IsEnded { get; set; }
    }

    /// <summary>A machine.</summary>
    public class EquipmentModel
    {
        public int Id { get; set; }
        public string InternalNumber { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string SerialNumber { get; set; }
        public string Code { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>One line of a work-hour registration; the lines of one registration share WorkHourID.</summary>
    public class HourModel
    {
        public int WorkHourID { get; set; }
        /// <summary>
        /// Nullable, so a missing date stays null, while absent int fields such as WorkHourID and
        /// EquipmentId read as 0 and can't be told from a real 0.
        /// </summary>
        public DateTime? Date { get; set; }
        public string EmployeeNo { get; set; }
        public string ProjectNo { get; set; }
        public string ProjectName { get; set; }
        public string SubProjectNo { get; set; }
        public string SubProjectName { get; set; }
        public string WageCode { get; set; }
        public string WageName { get; set; }
        public bool WageAddition { get; set; }
        public bool UnitAddition { get; set; }
        public int EquipmentId { get; set; }
        public string EquipmentCode { get; set; }
        /// <summary>
        /// These four are nullable, so an hour line without a figure gives null rather than 0.
        /// </summary>
        public decimal? NetHours { get; set; }
        public decimal? OrdinaryHours { get; set; }
        public decimal? OrdinaryHoursFrom { get; set; }
        public decimal? OrdinaryHoursTo { get; set; }
        public string Comment { get; set; }
        public int CompanyID { get; set; }
        public string WorkDescriptionCode { get; set; }
        public int WorkDescriptionId { get; set; }
        /// <summary>
        /// The only nullable id here; an hour line without a department gives null, not the 0 that
        /// DepartmentId on UserModel would get.
        /// </summary>
        public int? DepartmentIDHours { get; set; }
    }
}
