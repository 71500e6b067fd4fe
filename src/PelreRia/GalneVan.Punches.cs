using System;
using System.Data;
using System.Data.SqlClient;
using System.ServiceProcess;

namespace PelreRia
{
    public partial class GalneVan : ServiceBase
    {
        // Each raw punch not yet processed becomes clock details (in/out pair lines) and the
        // day's processed attendance, and its raw row is flagged 1 (processed) or 2 (duplicate);
        // ReplaceAndInsert itself flags 4 for a punch that is neither in nor out. A punch that fails
        // is logged and left unflagged, so the next cycle tries it again.
        private void ProcessRawPunches()
        {
            DataTable dtRawData = objDatafunction.GettingDatasetUsingParameter(new SqlParameter[] { }, "Proc_TA_GetRawDataForService");
            foreach (DataRow row in dtRawData.Rows)
            {
                long Clk_Id = Convert.ToInt64(row["Clk_Id"]);
                string strCardId = Convert.ToString(row["Clk_CardId"]), strEmpId = Convert.ToString(row["Clk_EmpId"]);
                string strDeviceId = Convert.ToString(row["Clk_DeviceId"]), strType = Convert.ToString(row["Clk_Type"]);
                string strDate = Convert.ToString(row["Clk_Date"]), strTime = Convert.ToString(row["Clk_Time"]);
                string strRemarks = Convert.ToString(row["Clk_Remarks"]), strUser = Convert.ToString(row["Clk_User"]);
                try
                {
                    DateTime dtmDate = DateTime.Parse(strDate, CI), dtmPunch = DateTime.Parse(strDate + " " + strTime, CI);
                    gstrCompanyId = strPunchTypeRemarksId = strOldPunchTypeRemarksId = string.Empty;
                    RecordFromClockdetails = 0;
                    IsPreviousShift_24Hours = IsCurrentShift_24Hours = IsNextShift_24Hours = false;
                    ResetWeeklyOffState();
                    GetPreviousDateShiftStartTimeEndTime(strEmpId, dtmDate.AddDays(-1).ToShortDateString(), strTime);
                    ResetWeeklyOffState();
                    GetCurrentDateShiftStartTimeEndTime(strEmpId, dtmDate.ToShortDateString(), strTime);
                    ResetWeeklyOffState();
                    GetNextDateShiftStartTimeEndTime(strEmpId, dtmDate.AddDays(1).ToShortDateString(), strTime);
                    // The clock date is the day whose shift window is nearest the punch (0 inside it): the
                    // punch's own day, else the day before, else the day after.
                    Func<DateTime, DateTime, TimeSpan> gap = (start, end) => dtmPunch < start ? start - dtmPunch : dtmPunch > end ? dtmPunch - end : TimeSpan.Zero;
                    TimeSpan tsOwn = gap(gdtmCurrentShiftStartTime, gdtmCurrentShiftEndTime), tsPrevious = gap(gdtmPreviousShiftStartTime, gdtmPreviousShiftEndTime);
                    TimeSpan tsNext = gap(gdtmNextShiftStartTime, gdtmNextShiftEndTime);
                    gstrClockDate = (tsPrevious < tsOwn && tsPrevious <= tsNext ? dtmDate.AddDays(-1) : tsNext < tsOwn ? dtmDate.AddDays(1) : dtmDate).ToShortDateString();
                    bool blShiftType = GetShiftType(GetShiftId(strEmpId, gstrClockDate, strTime));
                    if (CheckExactDuplicateRecordExists(strCardId, strDate, strTime).Rows.Count > 0
                        || CheckIgnoreDuplicate(blShiftType, strCardId, strDate, strTime, gstrClockDate, strType))
                    {
                        UpdateRawDataFlag(Clk_Id, 2, 1, 0, "C");
                        continue;
                    }
                    gintCompanyId = GetCompanyId(strCardId, strDate);
                    gstrCompanyId = Convert.ToString(gintCompanyId);
                    strClk_Status = Convert.ToString(row["Clk_Status"]);
                    string strPunch = GetPunchType(strDeviceId, strType);
                    strPunchTypeRemarksId = GettingPunchTypeRemarks(strType, strPunch);
                    RecordFromClockdetails = strPunchTypeRemarksId == string.Empty ? 0 : 1;
                    if (blShiftType)
                    {
                        FreeScan(strEmpId, strDeviceId, strDate, strTime, strRemarks, strUser, strClk_Status);
                    }
                    else if (ReplaceAndInsert(strEmpId, strDeviceId, strDate, strTime, strType, strRemarks, strUser, strClk_Status, Clk_Id))
                    {
                        // The clock details already hold this punch.
                        UpdateRawDataFlag(Clk_Id, 2, 1, 0, "C");
                        continue;
                    }
                    else
                    {
                        MappingPunches(strEmpId, strDeviceId, strDate, strTime, strType, gstrClockDate);
                    }
                    // No address, latitude or longitude travels with a raw punch.
                    UpdateClockDate(strEmpId, strDeviceId, strDate, strTime, strType, blShiftType, strClk_Status, string.Empty, string.Empty, string.Empty);
                    // A punch that is neither in nor out keeps the 4 that ReplaceAndInsert gave it.
                    if (blShiftType || strType == "I" || strType == "O" || GetEquivalentPunchType(strPunch, "T") != string.Empty)
                    {
                        UpdateRawDataFlag(Clk_Id, 1, 1, 0, "C");
                    }
                }
                catch (Exception ex)
                {
                    WriteErrorToEventLog("CollectRawData", "ProcessRawPunches ; Clk_Id : " + Clk_Id + "; SwipeCardNo : " + strCardId + "; Date : " + strDate
                        + "; Time : " + strTime + "; Error : " + ex.ToString());
                }
            }
        }

        // The window methods only ever fill these, so each top-level call starts from a reset.
        private void ResetWeeklyOffState()
        {
            gstrWeeklyOffDate = gstrNextDayIsWeeklyOff = string.Empty;
            gintWeeklyOffShiftCount = 0;
        }
    }
}
