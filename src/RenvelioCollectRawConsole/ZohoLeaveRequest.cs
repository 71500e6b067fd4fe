/*
 * Holds one leave request and turns it into SQL Server command parameters. ToSqlParameters always
 * emits the first nine parameters, sending null optional values among them as DBNull. It adds each
 * of the last eight only when that value is set, so the receiving command gets no parameter at all
 * for those rather than a null.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Data;

namespace RenvelioCollectRawConsole
{
    public sealed class ZohoLeaveRequest
    {
        public string RecordId { get; set; }
        public string EmployeeId { get; set; }
        public string EmployeeCodeId { get; set; }
        public string LeaveType { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public decimal? DaysTaken { get; set; }
        public string Reason { get; set; }
        public string ApprovalStatus { get; set; }
        public string ZohoLeaveTypeId { get; set; }
        public string ZohoType { get; set; }
        public string Unit { get; set; }
        public string EmployeeName { get; set; }
        public string SessionFrom { get; set; }
        public string SessionTo { get; set; }
        public string DayDetails { get; set; }
        public DateTime? DateOfRequest { get; set; }

        /// <summary>
        /// Both date ranges and DateOfRequest go through .Date, dropping any time, so 14:30 on a
        /// day becomes midnight of that day. A null ApprovalStatus is sent as an empty string, not
        /// DBNull. DayDetails uses NVarChar with size -1, which is nvarchar(max). Unset conditional
        /// entries yield null, which the Where filter removes before ToArray.
        /// </summary>
        public SqlParameter[] ToSqlParameters() => new List<SqlParameter>
{
    new SqlParameter("@ZohoRecordId", RecordId),
    new SqlParameter("@EmployeeId", EmployeeId),
    new SqlParameter("@EmployeeCodeId", (object)EmployeeCodeId ?? DBNull.Value),
    new SqlParameter("@LeaveType", (object)LeaveType ?? DBNull.Value),
    new SqlParameter("@FromDate", FromDate.Date),
    new SqlParameter("@ToDate", ToDate.Date),
    new SqlParameter("@DaysTaken", (object)DaysTaken ?? DBNull.Value),
    new SqlParameter("@Reason", (object)Reason ?? DBNull.Value),
    new SqlParameter("@ZohoStatus", ApprovalStatus ?? ""),
    (ZohoLeaveTypeId != null) ? new SqlParameter("@ZohoLeaveTypeId", ZohoLeaveTypeId) : null,
    (ZohoType != null) ? new SqlParameter("@ZohoType", ZohoType) : null,
    (Unit != null) ? new SqlParameter("@LeaveUnit", Unit) : null,
    (EmployeeName != null) ? new SqlParameter("@EmployeeName", EmployeeName) : null,
    (SessionFrom != null) ? new SqlParameter("@SessionFrom", SessionFrom) : null,
    (SessionTo != null) ? new SqlParameter("@SessionTo", SessionTo) : null,
    (DayDetails != null)  ? new SqlParameter("@DayDetails", SqlDbType.NVarChar, -1)  { Value = DayDetails } : null,
    DateOfRequest.HasValue ? new SqlParameter("@DateOfRequest", DateOfRequest.Value.Date) : null
}.Where(p => p != null).ToArray();
    }
}
