using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.ServiceProcess;
using Newtonsoft.Json;
using System.Data.Odbc;
using System.Security;

namespace PelreRia
{
    public partial class GalneVan : ServiceBase
    {
        // method to get preceding day shift's start time and end time
        public void GetPreviousDateShiftStartTimeEndTime(string inClk_EmpId,
            string inClk_Date, string Clk_time)
        {
            DataTable dtShiftSpecificRow = new DataTable();
            string strShiftName = string.Empty;
            Int32 intShiftID = 0;
            // The outputs are reset at the start of every call, including each recursive step, so
            // when no shift row matches they stay empty and DateTime.MinValue. Shallower calls
            // reset before they recurse, and the deepest call sets its values last, so those are
            // the values the caller reads.
            gstrPreviousShiftStartTime = string.Empty;
            gstrPreviousShiftEndTime = string.Empty;
            gdtmPreviousShiftStartTime = new DateTime();
            gdtmPreviousShiftEndTime = new DateTime();
            try
            {
                // GetShiftId also receives the punch time; a return of -1 is not handled here but
                // by the check at the end of the method.
                intShiftID = GetShiftId(inClk_EmpId, inClk_Date,Clk_time);
                // The next-day check runs only while gstrNextDayIsWeeklyOff is empty. Once a date
                // is stored there it stays for later calls and recursion levels and steers the
                // end-time calculation below. Example: for a date D whose D+1 has shift id -1,
                // D+1's short date string is stored.
                if (gstrNextDayIsWeeklyOff == string.Empty)
                {
                    gintNextDayShiftId = GetShiftId(inClk_EmpId, 
                        DateTime.Parse(inClk_Date, CI).AddDays(1).ToShortDateString(),Clk_time);
                    if (gintNextDayShiftId == -1)
                    {
                        gstrNextDayIsWeeklyOff = DateTime.Parse(inClk_Date, CI).AddDays(1).ToShortDateString();
                    }
                }
                // Sets the filter on the shared default view of gdtShift and copies the matching
                // rows. The filter stays in place after the method returns, and every lookup here
                // sets its own before reading. If no row has the id, nothing below is set and only
                // the -1 check can still act.
                gdtShift.DefaultView.RowFilter = "Shift_Id = " + intShiftID.ToString();
                dtShiftSpecificRow = gdtShift.DefaultView.ToTable();
                if (dtShiftSpecificRow.Rows.Count > 0)
                {
                    // A missing or empty start time leaves all outputs in their cleared state.
                    if (dtShiftSpecificRow.Rows[0]["Shift_StartTime"] != DBNull.Value && Convert.ToString(dtShiftSpecificRow.Rows[0]["Shift_StartTime"]) != string.Empty)
                    {
                        // An empty gstrWeeklyOffDate means no shift-less day has been met yet, so
                        // the window is built directly on inClk_Date.
                        if (gstrWeeklyOffDate == string.Empty)
                        {
                            gstrPreviousShiftStartTime = inClk_Date + " " + Convert.ToString(dtShiftSpecificRow.Rows[0]["Shift_StartTime"]);
                            gdtmPreviousShiftStartTime = DateTime.Parse(gstrPreviousShiftStartTime, CI);
                            // IsPreviousShift_24Hours is not reset at the top, so an empty
                            // 24HrsShift value leaves whatever an earlier call stored.
                            if (Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) != string.Empty)
                            {
                                IsPreviousShift_24Hours = Convert.ToBoolean(dtShiftSpecificRow.Rows[0]["24HrsShift"]);
                            }
                            // With a worked next day, the end comes from the row's Shift_EndTime
                            // on the same date, corrected by the midnight rule below.
                            if (gstrNextDayIsWeeklyOff == string.Empty)
                            {
                                gstrPreviousShiftEndTime = inClk_Date + " " + Convert.ToString(dtShiftSpecificRow.Rows[0]["Shift_EndTime"]);
                                // A PM start with an AM end means the shift crosses midnight, so
                                // the end moves to the next day. Example: 10:00 PM to 06:00 AM on
                                // D ends at D+1 06:00. The check compares the AM/PM of the parsed
                                // start and end times.
                                if (gdtmPreviousShiftStartTime.ToString("tt", CI) == "PM" &&
                                    DateTime.Parse(gstrPreviousShiftEndTime, CI).ToString("tt", CI) == "AM")
                                {
                                    gdtmPreviousShiftEndTime = DateTime.Parse(gstrPreviousShiftEndTime, CI).AddDays(1);
                                }
                                else
                                {
                                    gdtmPreviousShiftEndTime = DateTime.Parse(gstrPreviousShiftEndTime, CI);
                                }
                            }
                            else
                            {
                                // The next day has no shift and no shift-less day has been counted
                                // yet. The end is therefore not read from the row but is start
                                // plus a fixed span: tsWeeklyOffStartHours_24HrsShift for a shift
                                // flagged 24HrsShift, tsMaxHoursNextDayIsWeeklyOff otherwise. This
                                // lets the window reach into the following day.
                                if (gintWeeklyOffShiftCount == 0)
                                {
                                    if (dtShiftSpecificRow.Rows[0]["24HrsShift"] != DBNull.Value &&
                                        Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) != string.Empty)
                                    {
                                        // The flag is compared as text, so only the exact string
                                        // "True" picks the 24-hour span; any other non-empty value
                                        // falls to the default span.
                                        if (Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) == "True")
                                        {
                                            gstrPreviousShiftEndTime = Convert.ToString(gdtmPreviousShiftStartTime.Add(tsWeeklyOffStartHours_24HrsShift));
                                        }
                                        else
                                        {
                                            gstrPreviousShiftEndTime = Convert.ToString(gdtmPreviousShiftStartTime.Add(tsMaxHoursNextDayIsWeeklyOff));
                                        }
                                    }
                                    else
                                    {
                                        gstrPreviousShiftEndTime = Convert.ToString(gdtmPreviousShiftStartTime.Add(tsMaxHoursNextDayIsWeeklyOff));
                                    }
                                    gdtmPreviousShiftEndTime = DateTime.Parse(gstrPreviousShiftEndTime, CI);
                                }
                                // The zero and at-least-one tests exclude each other, so only one
                                // of these two blocks runs; this one builds a synthetic window
                                // with the same formula as the branch below.
                                if (gintWeeklyOffShiftCount >= 1)
                                {
                                    // Example: the first shift-less day is D, the count is 1, and
                                    // the shift on D-1 starts at 09:00. With a 16-hour span the
                                    // start is D-1 09:00 + 0 days + 16:00:00 + 1 s = D 01:00:01.
                                    // With count 2 the row comes from D-2, and the added count-1
                                    // day brings the base back to D-1 before the span is added.
                                    gstrPreviousShiftStartTime = inClk_Date + " " + Convert.ToString(dtShiftSpecificRow.Rows[0]["Shift_StartTime"]);
                                    if (dtShiftSpecificRow.Rows[0]["24HrsShift"] != DBNull.Value && Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) != string.Empty)
                                    {
                                        if (Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) == "True")
                                        {
                                            gdtmPreviousShiftStartTime = DateTime.Parse(gstrPreviousShiftStartTime, CI).AddDays(gintWeeklyOffShiftCount - 1).Add(tsWeeklyOffStartHours_24HrsShift).AddSeconds(1);
                                        }
                                        else
                                        {
                                            gdtmPreviousShiftStartTime = DateTime.Parse(gstrPreviousShiftStartTime, CI).AddDays(gintWeeklyOffShiftCount - 1).Add(tsMaxHoursNextDayIsWeeklyOff).AddSeconds(1);
                                        }
                                    }
                                    else
                                    {
                                        gdtmPreviousShiftStartTime = DateTime.Parse(gstrPreviousShiftStartTime, CI).AddDays(gintWeeklyOffShiftCount - 1).Add(tsMaxHoursNextDayIsWeeklyOff).AddSeconds(1);
                                    }
                                    // One day minus one second: a start of D 01:00:01 gives an end
                                    // of D+1 01:00:00.
                                    gdtmPreviousShiftEndTime = gdtmPreviousShiftStartTime.AddDays(1).AddSeconds(-1);
                                }
                            }
                        }
                        else
                        {
                            // Inside the recursion a shift-less date has been recorded, so the
                            // window comes from this earlier worked day. A count of 0 here leaves
                            // the outputs cleared.
                            if (gintWeeklyOffShiftCount >= 1)
                            {
                                gstrPreviousShiftStartTime = inClk_Date + " " + Convert.ToString(dtShiftSpecificRow.Rows[0]["Shift_StartTime"]);
                                if (dtShiftSpecificRow.Rows[0]["24HrsShift"] != DBNull.Value && Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) != string.Empty)
                                {
                                    if (Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) == "True")
                                    {
                                        gdtmPreviousShiftStartTime = DateTime.Parse(gstrPreviousShiftStartTime, CI).AddDays(gintWeeklyOffShiftCount - 1).Add(tsWeeklyOffStartHours_24HrsShift).AddSeconds(1);
                                    }
                                    else
                                    {
                                        gdtmPreviousShiftStartTime = DateTime.Parse(gstrPreviousShiftStartTime, CI).AddDays(gintWeeklyOffShiftCount - 1).Add(tsMaxHoursNextDayIsWeeklyOff).AddSeconds(1);
                                    }
                                }
                                else
                                {
                                    gdtmPreviousShiftStartTime = DateTime.Parse(gstrPreviousShiftStartTime, CI).AddDays(gintWeeklyOffShiftCount - 1).Add(tsMaxHoursNextDayIsWeeklyOff).AddSeconds(1);
                                }
                                gdtmPreviousShiftEndTime = gdtmPreviousShiftStartTime.AddDays(1).AddSeconds(-1);
                            }
                        }
                    }
                }

                // For a day without a shift, only the first such date is kept, the count goes up,
                // and the lookup repeats for the previous day. Each step goes back one day and
                // stops at the first date whose shift id is not -1.
                if (intShiftID == -1)
                {
                    if (gstrWeeklyOffDate == string.Empty)
                    {
                        gstrWeeklyOffDate = inClk_Date;
                    }
                    gintWeeklyOffShiftCount++;
                    GetPreviousDateShiftStartTimeEndTime(inClk_EmpId, DateTime.Parse(inClk_Date, CI).AddDays(-1).ToShortDateString(),Clk_time);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, so the caller continues with whatever fields
                // were cleared or set before the failure.
                WriteErrorToEventLog("CollectRawData", 
                    "GetPreviousDateShiftStartTimeEndTime ; SwipeCardNo : " + inClk_EmpId + "; Date : " + inClk_Date + "; Error : " + ex.ToString());
            }
        }

        // method to get shift's start time and end time
        public void GetCurrentDateShiftStartTimeEndTime(string inClk_EmpId,
            string inClk_Date, string Clk_time)
        {
            DataTable dtShiftSpecificRow = new DataTable();
            string strShiftName = string.Empty;
            Int32 intShiftID = 0;
            // Same reset as the previous-day lookup, here for the Current fields; the flow matches
            // that method up to the shift-less branch.
            gstrCurrentShiftStartTime = string.Empty;
            gstrCurrentShiftEndTime = string.Empty;
            gdtmCurrentShiftStartTime = new DateTime();
            gdtmCurrentShiftEndTime = new DateTime();
            try
            {
                intShiftID = GetShiftId(inClk_EmpId, inClk_Date, Clk_time);
                // gstrNextDayIsWeeklyOff is shared with the other two lookups, so whichever of
                // them runs first fixes its value for the rest.
                if (gstrNextDayIsWeeklyOff == string.Empty)
                {
                    gintNextDayShiftId = GetShiftId(inClk_EmpId,
                        DateTime.Parse(inClk_Date, CI).AddDays(1).ToShortDateString(), Clk_time);
                    if (gintNextDayShiftId == -1)
                    {
                        gstrNextDayIsWeeklyOff = DateTime.Parse(inClk_Date, CI).AddDays(1).ToShortDateString();
                    }
                }
                gdtShift.DefaultView.RowFilter = "Shift_Id = " + intShiftID.ToString();
                dtShiftSpecificRow = gdtShift.DefaultView.ToTable();
                if (dtShiftSpecificRow.Rows.Count > 0)
                {
                    if (dtShiftSpecificRow.Rows[0]["Shift_StartTime"] != DBNull.Value && 
                        Convert.ToString(dtShiftSpecificRow.Rows[0]["Shift_StartTime"]) != string.Empty)
                    {
                        if (gstrWeeklyOffDate == string.Empty)
                        {
                            gstrCurrentShiftStartTime = inClk_Date + " " + Convert.ToString(dtShiftSpecificRow.Rows[0]["Shift_StartTime"]);
                            gdtmCurrentShiftStartTime = DateTime.Parse(gstrCurrentShiftStartTime, CI);                          
                            if (Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) != string.Empty)
                            {
                                // IsCurrentShift_24Hours keeps an earlier value when the column is
                                // empty, since it is not reset at the top.
                                IsCurrentShift_24Hours = Convert.ToBoolean(dtShiftSpecificRow.Rows[0]["24HrsShift"]);
                            }
                            if (gstrNextDayIsWeeklyOff == string.Empty)
                            {
                                gstrCurrentShiftEndTime = inClk_Date + " " + Convert.ToString(dtShiftSpecificRow.Rows[0]["Shift_EndTime"]);
                                // Only the AM/PM halves are compared. A 06:00 PM to 11:00 PM shift
                                // stays on one date, while 06:00 PM to 02:00 AM ends on the next.
                                if (gdtmCurrentShiftStartTime.ToString("tt", CI) == "PM" &&
                                    DateTime.Parse(gstrCurrentShiftEndTime, CI).ToString("tt", CI) == "AM")
                                {
                                    gdtmCurrentShiftEndTime = DateTime.Parse(gstrCurrentShiftEndTime, CI).AddDays(1);
                                }
                                else
                                {
                                    gdtmCurrentShiftEndTime = DateTime.Parse(gstrCurrentShiftEndTime, CI);
                                }
                            }
                            else
                            {
                                // As in the previous-day lookup, the end is start plus a fixed
                                // span when the next day has no shift.
                                if (gintWeeklyOffShiftCount == 0)
                                {
                                    if (dtShiftSpecificRow.Rows[0]["24HrsShift"] != DBNull.Value &&
                                        Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) != string.Empty)
                                    {
                                        if (Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) == "True")
                                        {
                                            gstrCurrentShiftEndTime = Convert.ToString(gdtmCurrentShiftStartTime.Add(tsWeeklyOffStartHours_24HrsShift));
                                        }
                                        else
                                        {
                                            gstrCurrentShiftEndTime = Convert.ToString(gdtmCurrentShiftStartTime.Add(tsMaxHoursNextDayIsWeeklyOff));
                                        }
                                    }
                                    else
                                    {
                                        gstrCurrentShiftEndTime = Convert.ToString(gdtmCurrentShiftStartTime.Add(tsMaxHoursNextDayIsWeeklyOff));
                                    }
                                    gdtmCurrentShiftEndTime = DateTime.Parse(gstrCurrentShiftEndTime, CI);
                                }
                                if (gintWeeklyOffShiftCount >= 1)
                                {
                                    gstrCurrentShiftStartTime = inClk_Date + " " + Convert.ToString(dtShiftSpecificRow.Rows[0]["Shift_StartTime"]);
                                    if(dtShiftSpecificRow.Rows[0]["24HrsShift"] != DBNull.Value &&
                                        Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) != string.Empty)
                                    {
                                        if (Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) == "True")
                                        {
                                            gdtmCurrentShiftStartTime = DateTime.Parse(gstrCurrentShiftStartTime, CI).AddDays(gintWeeklyOffShiftCount - 1).Add(tsWeeklyOffStartHours_24HrsShift).AddSeconds(1);
                                        }
                                        else
                                        {
                                            gdtmCurrentShiftStartTime = DateTime.Parse(gstrCurrentShiftStartTime, CI).AddDays(gintWeeklyOffShiftCount - 1).Add(tsMaxHoursNextDayIsWeeklyOff).AddSeconds(1);
                                        }
                                    }
                                    else
                                    {
                                        gdtmCurrentShiftStartTime = DateTime.Parse(gstrCurrentShiftStartTime, CI).AddDays(gintWeeklyOffShiftCount - 1).Add(tsMaxHoursNextDayIsWeeklyOff).AddSeconds(1);
                                    }
                                    gdtmCurrentShiftEndTime = gdtmCurrentShiftStartTime.AddDays(1).AddSeconds(-1);
                                }
                            }
                        }
                        else
                        {
                            // Unlike the other two lookups, this branch has no count guard and
                            // steps with a loop instead of adding whole days. Each pass adds the
                            // chosen span plus one second to the start and sets the end to one day
                            // minus a second later. Example, 16-hour span, 09:00 on D-2: count 1
                            // gives D-1 01:00:01, count 2 gives D-1 17:00:02. With count 0 the
                            // loop is skipped and the end stays DateTime.MinValue.
                            gstrCurrentShiftStartTime = inClk_Date + " " + Convert.ToString(dtShiftSpecificRow.Rows[0]["Shift_StartTime"]);
                            gdtmCurrentShiftStartTime = DateTime.Parse(gstrCurrentShiftStartTime, CI);
                            for (int intCnt = 1; intCnt <= gintWeeklyOffShiftCount; intCnt++)
                            {
                                if (dtShiftSpecificRow.Rows[0]["24HrsShift"] != DBNull.Value &&
                                        Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) != string.Empty)
                                {
                                    if (Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) == "True")
                                    {
                                        gdtmCurrentShiftStartTime = gdtmCurrentShiftStartTime.Add(tsWeeklyOffStartHours_24HrsShift).AddSeconds(1);
                                    }
                                    else
                                    {
                                        gdtmCurrentShiftStartTime = gdtmCurrentShiftStartTime.Add(tsMaxHoursNextDayIsWeeklyOff).AddSeconds(1);
                                    }
                                }
                                else
                                {
                                    gdtmCurrentShiftStartTime = gdtmCurrentShiftStartTime.Add(tsMaxHoursNextDayIsWeeklyOff).AddSeconds(1);
                                }
                                gdtmCurrentShiftEndTime = gdtmCurrentShiftStartTime.AddDays(1).AddSeconds(-1);
                            }
                        }
                    }
                }

                // The recursion works as in the previous-day lookup, so the window comes from the
                // nearest earlier worked day, stepped forward by the loop above.
                if (intShiftID == -1)
                {
                    if (gstrWeeklyOffDate == string.Empty)
                    {
                        gstrWeeklyOffDate = inClk_Date;
                    }
                    gintWeeklyOffShiftCount++;
                    GetCurrentDateShiftStartTimeEndTime(inClk_EmpId, DateTime.Parse(inClk_Date, CI).AddDays(-1).ToShortDateString(), Clk_time);
                }
            }
            catch (Exception ex)
            {
                // Unlike the previous-day and next-day lookups, this one rethrows after logging,
                // so a failure here reaches the caller.
                WriteErrorToEventLog("CollectRawData",
                    "GetCurrentDateShiftStartTimeEndTime ; SwipeCardNo : " + inClk_EmpId + "; Date : " + inClk_Date + "; Error : " + ex.ToString());
                throw ex;
            }
        }

        // method to get succeding day shift's start time and end time
        public void GetNextDateShiftStartTimeEndTime(string inClk_EmpId,
            string inClk_Date, string Clk_time)
        {
            DataTable dtShiftSpecificRow = new DataTable();
            string strShiftName = string.Empty;
            Int32 intShiftID = 0;
            // Follows the previous-day lookup line for line, writing the Next fields and
            // IsNextShift_24Hours instead.
            gstrNextShiftStartTime = string.Empty;
            gstrNextShiftEndTime = string.Empty;
            gdtmNextShiftStartTime = new DateTime();
            gdtmNextShiftEndTime = new DateTime();
            try
            {
                intShiftID = GetShiftId(inClk_EmpId, inClk_Date, Clk_time);
                // The next-day date is taken from the inClk_Date passed to this call, so it is the
                // day after that date, whichever date the caller chose.
                if (gstrNextDayIsWeeklyOff == string.Empty)
                {
                    gintNextDayShiftId = GetShiftId(inClk_EmpId,
                        DateTime.Parse(inClk_Date, CI).AddDays(1).ToShortDateString(), Clk_time);
                    if (gintNextDayShiftId == -1)
                    {
                        gstrNextDayIsWeeklyOff = DateTime.Parse(inClk_Date, CI).AddDays(1).ToShortDateString();
                    }
                }
                gdtShift.DefaultView.RowFilter = "Shift_Id = " + intShiftID.ToString();
                dtShiftSpecificRow = gdtShift.DefaultView.ToTable();
                if (dtShiftSpecificRow.Rows.Count > 0)
                {
                    if (dtShiftSpecificRow.Rows[0]["Shift_StartTime"] != DBNull.Value &&
                        Convert.ToString(dtShiftSpecificRow.Rows[0]["Shift_StartTime"]) != string.Empty)
                    {
                        if (gstrWeeklyOffDate == string.Empty)
                        {
                            gstrNextShiftStartTime = inClk_Date + " " + Convert.ToString(dtShiftSpecificRow.Rows[0]["Shift_StartTime"]);
                            gdtmNextShiftStartTime = DateTime.Parse(gstrNextShiftStartTime, CI);
                            if (Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) != string.Empty)
                            {
                                IsNextShift_24Hours = Convert.ToBoolean(dtShiftSpecificRow.Rows[0]["24HrsShift"]);
                            }
                            if (gstrNextDayIsWeeklyOff == string.Empty)
                            {
                                gstrNextShiftEndTime = inClk_Date + " " + Convert.ToString(dtShiftSpecificRow.Rows[0]["Shift_EndTime"]);
                                if (gdtmNextShiftStartTime.ToString("tt", CI) == "PM" &&
                                    DateTime.Parse(gstrNextShiftEndTime, CI).ToString("tt", CI) == "AM")
                                {
                                    gdtmNextShiftEndTime = DateTime.Parse(gstrNextShiftEndTime, CI).AddDays(1);
                                }
                                else
                                {
                                    gdtmNextShiftEndTime = DateTime.Parse(gstrNextShiftEndTime, CI);
                                }
                            }
                            else
                            {
                                // Same fixed-span end as in the other lookups when the following
                                // date has no shift.
                                if (gintWeeklyOffShiftCount == 0)
                                {
                                    if (dtShiftSpecificRow.Rows[0]["24HrsShift"] != DBNull.Value &&
                                        Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) != string.Empty)
                                    {
                                        if (Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) == "True")
                                        {
                                            gstrNextShiftEndTime = Convert.ToString(gdtmNextShiftStartTime.Add(tsWeeklyOffStartHours_24HrsShift));
                                        }
                                        else
                                        {
                                            gstrNextShiftEndTime = Convert.ToString(gdtmNextShiftStartTime.Add(tsMaxHoursNextDayIsWeeklyOff));
                                        }
                                    }
                                    else
                                    {
                                        gstrNextShiftEndTime = Convert.ToString(gdtmNextShiftStartTime.Add(tsMaxHoursNextDayIsWeeklyOff));
                                    }
                                    gdtmNextShiftEndTime = DateTime.Parse(gstrNextShiftEndTime, CI);
                                }
                                if (gintWeeklyOffShiftCount >= 1)
                                {
                                    gstrNextShiftStartTime = inClk_Date + " " + Convert.ToString(dtShiftSpecificRow.Rows[0]["Shift_StartTime"]);
                                    if(dtShiftSpecificRow.Rows[0]["24HrsShift"] != DBNull.Value &&
                                        Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) != string.Empty)
                                    {
                                        if (Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) == "True")
                                        {
                                            gdtmNextShiftStartTime = DateTime.Parse(gstrNextShiftStartTime, CI).AddDays(gintWeeklyOffShiftCount - 1).Add(tsWeeklyOffStartHours_24HrsShift).AddSeconds(1);
                                        }
                                        else
                                        {
                                            gdtmNextShiftStartTime = DateTime.Parse(gstrNextShiftStartTime, CI).AddDays(gintWeeklyOffShiftCount - 1).Add(tsMaxHoursNextDayIsWeeklyOff).AddSeconds(1);
                                        }
                                    }
                                    else
                                    {
                                        gdtmNextShiftStartTime = DateTime.Parse(gstrNextShiftStartTime, CI).AddDays(gintWeeklyOffShiftCount - 1).Add(tsMaxHoursNextDayIsWeeklyOff).AddSeconds(1);
                                    }
                                    gdtmNextShiftEndTime = gdtmNextShiftStartTime.AddDays(1).AddSeconds(-1);
                                }
                            }
                        }
                        else
                        {
                            // The shift-less branch is identical to the previous-day one: nothing
                            // is set when the count is 0.
                            if (gintWeeklyOffShiftCount >= 1)
                            {
                                gstrNextShiftStartTime = inClk_Date + " " + Convert.ToString(dtShiftSpecificRow.Rows[0]["Shift_StartTime"]);
                                if (dtShiftSpecificRow.Rows[0]["24HrsShift"] != DBNull.Value &&
                                        Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) != string.Empty)
                                {
                                    if (Convert.ToString(dtShiftSpecificRow.Rows[0]["24HrsShift"]) == "True")
                                    {
                                        gdtmNextShiftStartTime = DateTime.Parse(gstrNextShiftStartTime, CI).AddDays(gintWeeklyOffShiftCount - 1).Add(tsWeeklyOffStartHours_24HrsShift).AddSeconds(1);
                                    }
                                    else
                                    {
                                        gdtmNextShiftStartTime = DateTime.Parse(gstrNextShiftStartTime, CI).AddDays(gintWeeklyOffShiftCount - 1).Add(tsMaxHoursNextDayIsWeeklyOff).AddSeconds(1);
                                    }
                                }
                                else
                                {
                                    gdtmNextShiftStartTime = DateTime.Parse(gstrNextShiftStartTime, CI).AddDays(gintWeeklyOffShiftCount - 1).Add(tsMaxHoursNextDayIsWeeklyOff).AddSeconds(1);
                                }
                                gdtmNextShiftEndTime = gdtmNextShiftStartTime.AddDays(1).AddSeconds(-1);
                            }
                        }
                    }
                }

                // The recursion goes back one day from the date given to this call, as in the
                // other two lookups.
                if (intShiftID == -1)
                {
                    if (gstrWeeklyOffDate == string.Empty)
                    {
                        gstrWeeklyOffDate = inClk_Date;
                    }
                    gintWeeklyOffShiftCount++;
                    GetNextDateShiftStartTimeEndTime(inClk_EmpId, DateTime.Parse(inClk_Date, CI).AddDays(-1).ToShortDateString(), Clk_time);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, as in the previous-day lookup.
                WriteErrorToEventLog("CollectRawData",
                    "GetNextDateShiftStartTimeEndTime ; SwipeCardNo : " + inClk_EmpId + "; Date : " + inClk_Date + "; Error : " + ex.ToString());
            }
        }

        // method to get shift type
        public bool GetShiftType(int ShiftId)
        {
            // Returns the ShiftType column of the matching row as a boolean. Returns false when
            // the id has no row or the value is null or empty. There is no try block, so text that
            // Convert.ToBoolean cannot read as True or False throws to the caller.
            bool blShiftType = false;
            DataTable dtShiftSpecificRow = new DataTable();
            // Replaces whatever filter a shift lookup left on the shared default view.
            gdtShift.DefaultView.RowFilter = "Shift_Id = " + ShiftId.ToString();
            dtShiftSpecificRow = gdtShift.DefaultView.ToTable();
            if (dtShiftSpecificRow.Rows.Count > 0)
            {
                if (dtShiftSpecificRow.Rows[0]["ShiftType"] != DBNull.Value && Convert.ToString(dtShiftSpecificRow.Rows[0]["ShiftType"]) != string.Empty)
                {
                    blShiftType = Convert.ToBoolean(Convert.ToString(dtShiftSpecificRow.Rows[0]["ShiftType"]));
                }
            }
            return blShiftType;
        }

        // get punch type from db according to device id and clk type
        public string GetPunchType(string inClk_DeviceId, string inClk_Type)
        {
            DataTable dtPunch = new DataTable();
            string strPunch = string.Empty;
            try
            {
                // Passes the device id and punch type to the stored procedure and takes its single
                // scalar result as the punch type string.
                SqlParameter specificDevIdType = new SqlParameter("@inClk_DeviceId", inClk_DeviceId);
                SqlParameter iClkType = new SqlParameter("@inClk_Type", inClk_Type);
                SqlParameter[] s = { specificDevIdType, iClkType };
                strPunch = objDatafunction.GettingScalarValueUsingParameter(s, "Proc_Ta_CheckingSpecificDeviceAndPunchTypeStatus");
            }
            catch (Exception ex)
            {
                // On failure the error is logged and an empty string is returned; ReplaceAndInsert
                // then passes that empty string to GetEquivalentPunchType.
                WriteErrorToEventLog("CollectRawData", 
                    "GetPunchType ; DeviceID : " + inClk_DeviceId + "; Type : " + inClk_Type + "; Error : " + ex.ToString());
            }
            return strPunch;
        }

        // method to get Remarks from db according to clk type and Punch type
        public string GettingPunchTypeRemarks(string Clk_Type, string PunchType)
        {
            string strPunchTypeStatus = string.Empty;
            try
            {
                // Looks up the remarks for a punch type pair with a scalar stored procedure; an
                // error is logged and yields an empty string.
                SqlParameter param1 = new SqlParameter("@Clk_Type", Clk_Type);
                SqlParameter param2 = new SqlParameter("@PunchType", PunchType);
                SqlParameter[] sqlparamcoll = { param1, param2 };
                strPunchTypeStatus = objDatafunction.GettingScalarValueUsingParameter(sqlparamcoll, "Proc_Ta_GettingPunchTypeRemarks");
            }
            catch (Exception ex)
            {
                WriteErrorToEventLog("CollectRawData", 
                    "GettingPunchTypeRemarks ; Type : " + Clk_Type + "; PunchType : " + PunchType + "; Error : " + ex.ToString());
            }
            return strPunchTypeStatus;
        }

        // method to check whether an entry is available or not
        // if it is then return true, else execute the replace and insert functionality;
        // punches that are neither in nor out get their flag updated to 4
        public bool ReplaceAndInsert(string inClk_EmpId,
            string inClk_DeviceId, string inClk_Date, string inClk_Time, string inClk_Type, string inClk_Remarks, string inClk_User, string inClk_Status, long Clk_Id)
        {
            // Returns true only when a matching record already exists. A replaced in or out punch
            // and a flagged other punch both return false.
            bool blIsUpdated = false;
            try
            {
                DataTable DtTable = new DataTable();

                DataTable dtPunch = new DataTable();
                DataTable dtCheck = new DataTable();
                string strPunch = string.Empty;
                string strEquivalentPunch = string.Empty;

                if (inClk_Type == "I" || inClk_Type == "O")
                {
                    strEquivalentPunch = inClk_Type;
                    strPunch = inClk_Type;
                }
                else
                {
                    strPunch = GetPunchType(inClk_DeviceId, inClk_Type);
                    strEquivalentPunch = GetEquivalentPunchType(strPunch, "T");
                }

                if (strEquivalentPunch == "I" || strEquivalentPunch == "O")
                {
                    SqlParameter prmClkType = new SqlParameter("@PunchType", strEquivalentPunch);
                    SqlParameter prmswipecardno = new SqlParameter("@inClk_EmpId", inClk_EmpId);
                    SqlParameter prmidate = new SqlParameter("@inClk_Date", inClk_Date);
                    SqlParameter prmitime = new SqlParameter("@inClk_Time", inClk_Time);
                    SqlParameter[] s1 = { prmClkType, prmswipecardno, prmidate, prmitime };
                    // The existence check gets the raw inClk_Date string, while the replace calls
                    // below get it reparsed with CI and reformatted as a short date.
                    dtCheck = objDatafunction.GettingDatasetUsingParameter(s1, "Proc_TA_CheckingDataExistsOrNotUsingPunchType");
                    // The first row must carry a RecordCount column; no rows or a count of zero
                    // means the punch is new.
                    if (dtCheck.Rows.Count > 0 && Convert.ToInt32(dtCheck.Rows[0]["RecordCount"]) > 0)
                    {
                        blIsUpdated = true;
                        return blIsUpdated;
                    }
                    switch (strEquivalentPunch)
                    {
                        case "I":
                            ReplaceInDetails(inClk_EmpId, inClk_DeviceId,
                                DateTime.Parse(inClk_Date, CI).ToShortDateString(), inClk_Time,
                                strPunch, inClk_Remarks, inClk_User, inClk_Status);
                            break;
                        case "O":
                            ReplaceOutDetails(inClk_EmpId, inClk_DeviceId,
                                DateTime.Parse(inClk_Date, CI).ToShortDateString(), inClk_Time,
                                strPunch, inClk_Remarks, inClk_User, inClk_Status);
                            break;
                    }
                }
                else
                {
                    UpdateRawDataFlag(Clk_Id, 4, 1, 0, "C");
                }
            }
            catch (Exception ex)
            {
                // The error is logged with the punch's fields and then rethrown, so the caller
                // sees the failure and no result is returned.
                WriteErrorToEventLog("CollectRawData",
                    "ReplaceAndInsert ; SwipeCardNo : " + inClk_EmpId + "; DeviceID : " + inClk_DeviceId + "; Date : " + inClk_Date + "; Time : "
                    + inClk_Time + "; Type : " + inClk_Type + "; Error : " + ex.ToString());
                throw ex;
            }
            return blIsUpdated;
        }     
    }
}
