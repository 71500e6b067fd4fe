/*
 * Turns an employee's recorded punches for one day into processed-attendance rows. ClockProcess
 * filters the shared gdtShift table by gintShiftId, loads the day's permission and leave, and
 * fetches the first in or last out through stored procedures. It then measures late arrival or
 * early departure against an expected start or end moved by leave, permission, grace and overnight
 * rules, and inserts or updates the processed row. WeeklyOffProcess does the same insert-or-update
 * with zero lateness, keyed on the shared gstrClockDate. CheckIgnoreDuplicate and
 * CheckExactDuplicateRecordExists ask the database whether a punch repeats an earlier one, and
 * FreeScan routes a punch through MoveInOutDetails and UpdateInOutDetails. The shared fields
 * gintShiftId, gstrClockDate, strClk_Status, gdtShift and gdtShiftSettings must be set before
 * these calls; several of the methods also write to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Diagnostics;
using PelreRia;
namespace PelreRia
{
    public partial class GalneVan : ServiceBase
    {
        #region - Clock Process -
        /// <summary>
        /// Processes one punch: inType "I" recomputes the day's first in and late-in, "O"
        /// recomputes the last out and early-out, and any other value writes nothing except the
        /// process-flag update at the end. inClockDate must parse with CI, because it is also glued
        /// to shift times such as "09:00" to build full timestamps. The punch time passed in only
        /// decides whether an existing notation is kept; the stored time always comes from the
        /// database's first in or last out.
        /// </summary>
        public void ClockProcess(string inClk_EmpId, string inClk_DeviceId, string inClockDate, string inClk_Time, string inPunchType, string inType, string clockAddress, string latitude, string longitude)
        {
            try
            {
                DataTable dtbPermission = new DataTable();
                string startTime = string.Empty;
                DateTime shiftTime = default(DateTime);
                string Type = string.Empty;
                int intHoliday = 0;
                // A result of 1 suppresses the lateness and early-out calculation further down,
                // but the processed row is still written, with zero minutes.
                intHoliday = CheckForHoliday(DateTime.Parse(inClockDate, CI));
                Type = inType;


                // This sets the filter on the shared gdtShift default view, so the filter stays in
                // place for any later reader of that view. ToTable copies only the matching rows.
                // If gintShiftId matches no shift, both branches below are skipped and only the
                // process flag is updated.
                gdtShift.DefaultView.RowFilter = "Shift_Id = " + gintShiftId.ToString();
                DataTable dtblShiftTiming = gdtShift.DefaultView.ToTable();

                if (dtblShiftTiming.Rows.Count > 0)
                {
                    if ((dtblShiftTiming.Rows[0]["Shift_StartTime"] != DBNull.Value) && (Convert.ToString(dtblShiftTiming.Rows[0]["Shift_StartTime"]) != string.Empty))
                    {
                        // shiftTime is used only by the overnight check in the "O" branch. If the
                        // shift has no start time, it stays at default(DateTime), which formats as
                        // "12:00:00 AM", so the end time is never moved to the next day.
                        shiftTime = DateTime.Parse(inClockDate + " " + Convert.ToString(dtblShiftTiming.Rows[0]["Shift_StartTime"]), CI);
                    }
                }

                DataTable dtblPermission = new DataTable();
                // Permission and leave are fetched for both punch types. Both helpers return an
                // empty table on error, so a failed lookup is treated the same as no permission or
                // leave.
                dtblPermission = CheckPermissionAppliedorNot(inClk_EmpId, DateTime.Parse(inClockDate, CI));

                DataTable dtblLeave = new DataTable();
                dtblLeave = CheckLeaveAppliedorNot(inClk_EmpId, DateTime.Parse(inClockDate, CI));


                if (dtblShiftTiming.Rows.Count > 0)
                {
                    if (Type == "I")
                    {
                        string prFirstIn = string.Empty;
                        // An empty result means either no in-punch or a failed lookup. In both
                        // cases nothing is written for this punch.
                        prFirstIn = GetFirstIn(inClk_EmpId, inClockDate);
                        if (prFirstIn != string.Empty)
                        {
                            if (dtblPermission.Rows.Count > 0)
                            {
                                // dtbPermission keeps its empty initial table unless a permission
                                // exists and the procedure reports that it falls at the shift
                                // start. Only the first permission row is ever considered.
                                dtbPermission = CheckingPermissionAvailedDuringShiftStartTime(gintShiftId, inClockDate + " " + Convert.ToString(dtblShiftTiming.Rows[0]["Shift_StartTime"]), Convert.ToString(dtblPermission.Rows[0]["Permission_FromTime"]), Convert.ToString(dtblPermission.Rows[0]["Permission_ToTime"]));
                            }

                            // A first-half leave moves the expected start to the second-half
                            // start. Because every later step runs only while startTime is still
                            // empty, leave takes precedence over permission and over the normal
                            // shift start.
                            if ((dtblLeave.Rows.Count > 0) && (Convert.ToString(dtblLeave.Rows[0]["Leave_SessionFrom"]) == "First half"))
                            {
                                startTime = Convert.ToString(dtblShiftTiming.Rows[0]["Shift_SecondHalf_StartTime"]);
                            }

                            // Permission rules, compared as short time strings: a permission
                            // ending exactly at the first-half end means the employee is expected
                            // at the second-half start, and one ending at the second break start
                            // means they are expected at that break's end. Any other permission
                            // makes its own end time the expected start. For example, with a 09:00
                            // shift and a 09:00–10:00 permission, and neither boundary matching,
                            // the expected start becomes 10:00.
                            if ((startTime == string.Empty) && (dtbPermission.Rows.Count > 0))
                            {
                                if (DateTime.Parse(Convert.ToString(dtblPermission.Rows[0]["Permission_ToTime"]), CI).ToShortTimeString() == DateTime.Parse(Convert.ToString(dtblShiftTiming.Rows[0]["Shift_FirstHalf_EndTime"]), CI).ToShortTimeString())
                                {
                                    startTime = Convert.ToString(dtblShiftTiming.Rows[0]["Shift_SecondHalf_StartTime"]);
                                }
                                else if ((dtblShiftTiming.Rows[0]["Shift_BreakStartTime2"] != DBNull.Value) && (Convert.ToString(dtblShiftTiming.Rows[0]["Shift_BreakStartTime2"]) != string.Empty))
                                {
                                    if (DateTime.Parse(Convert.ToString(dtblPermission.Rows[0]["Permission_ToTime"]), CI).ToShortTimeString() == DateTime.Parse(Convert.ToString(dtblShiftTiming.Rows[0]["Shift_BreakStartTime2"]), CI).ToShortTimeString())
                                    {
                                        startTime = Convert.ToString(dtblShiftTiming.Rows[0]["Shift_BreakEndTime2"]);
                                    }
                                    else
                                    {
                                        startTime = DateTime.Parse(Convert.ToString(dtblPermission.Rows[0]["Permission_ToTime"]), CI).ToShortTimeString();
                                    }
                                }
                                else
                                {
                                    startTime = DateTime.Parse(Convert.ToString(dtblPermission.Rows[0]["Permission_ToTime"]), CI).ToShortTimeString();
                                }
                            }


                            // Without leave or a matching permission, the plain shift start
                            // applies. If that is also missing, startTime stays empty and no
                            // lateness is computed.
                            if ((startTime == string.Empty) && (dtblShiftTiming.Rows[0]["Shift_StartTime"] != DBNull.Value) && (Convert.ToString(dtblShiftTiming.Rows[0]["Shift_StartTime"]) != string.Empty))
                            {
                                startTime = Convert.ToString(dtblShiftTiming.Rows[0]["Shift_StartTime"]);
                            }

                            TimeSpan time;
                            string lateIn = "00:00";
                            double lateInMins = 0;

                            if (intHoliday != 1)
                            {
                                if (startTime != string.Empty)
                                {
                                    string lateInGrace = "00:00";
                                    DateTime shift_intime, dtmProcessed;
                                    // The grace period is parsed as a time of day and added to the
                                    // expected start to form the cut-off. For example, a 09:00
                                    // start with grace "00:10" gives 09:10; a first in at 09:08 is
                                    // not late, and lateIn stays "00:00".
                                    shift_intime = DateTime.Parse(inClockDate + " " + startTime, CI);
                                    dtmProcessed = DateTime.Parse(prFirstIn, CI);
                                    if (dtblShiftTiming.Rows[0]["Shift_GraceInTime"] != DBNull.Value && (Convert.ToString(dtblShiftTiming.Rows[0]["Shift_GraceInTime"]) != string.Empty))
                                    {
                                        lateInGrace = Convert.ToString(dtblShiftTiming.Rows[0]["Shift_GraceInTime"]);
                                    }
                                    shift_intime = shift_intime.Add(DateTime.Parse(lateInGrace, CI).TimeOfDay);

                                    if (dtmProcessed > shift_intime)
                                    {
                                        // Lateness is measured from the expected start, not from
                                        // the grace cut-off. A first in at 09:12 against a 09:00
                                        // start with 10 minutes' grace therefore counts 12 late
                                        // minutes, not 2.
                                        time = dtmProcessed.Subtract(DateTime.Parse(inClockDate + " " + startTime, CI));
                                        // Whole minutes are taken by cutting the formatted value
                                        // at its last ".", so 12.75 minutes becomes 12; the value
                                        // is truncated, not rounded.
                                        if (Convert.ToString(time.TotalMinutes).Contains("."))
                                        {
                                            lateInMins = double.Parse(Convert.ToString(time.TotalMinutes).Remove(Convert.ToString(time.TotalMinutes).LastIndexOf(".")));
                                        }
                                        else
                                        {
                                            lateInMins = double.Parse(Convert.ToString(time.TotalMinutes));
                                        }
                                        lateIn = GetTotalHours(time);
                                    }
                                }
                            }

                            // Looks for an existing "I" row for this employee and date. This
                            // helper rethrows on failure, which lands in the catch below; the
                            // write and the process-flag update are then both skipped.
                            DataTable Results = CheckingDataAlreadyExistsInProcessedData(inClk_EmpId, inClockDate, "I");

                            if (Results.Rows.Count == 0)
                            {
                                // With no existing row the method inserts with type "I". Otherwise
                                // it updates with type "UI", taking the employee id and date from
                                // the stored row.
                                InsertAndUpdateProcessedData(inClk_EmpId, inClockDate, gintShiftId, DateTime.Parse(prFirstIn, CI).ToShortTimeString(), "Present", strClk_Status, "I", lateIn, lateInMins, clockAddress);
                            }
                            else
                            {
                                // When the incoming punch is not the first in, the stored
                                // InNotation is copied into the shared strClk_Status so that the
                                // update keeps it. The new value stays in the field for every
                                // later call that reads it.
                                if ((inClk_Time != DateTime.Parse(prFirstIn, CI).ToShortTimeString()) && (Convert.ToString(Results.Rows[0]["InNotation"]) != string.Empty))
                                {
                                    strClk_Status = Convert.ToString(Results.Rows[0]["InNotation"]);
                                }
                                InsertAndUpdateProcessedData(Convert.ToString(Results.Rows[0]["Employee_Code_Id"]), Convert.ToString(Results.Rows[0]["Date"]), gintShiftId, DateTime.Parse(prFirstIn, CI).ToShortTimeString(), "Present", strClk_Status, "UI", lateIn, lateInMins, clockAddress);
                            }
                        }

                    }
                    else if (Type == "O")
                    {
                        string prLastOut = string.Empty;
                        string endTime = string.Empty;
                        TimeSpan time;
                        string earlyOut = "00:00";
                        double earlyOutMins = 0;
                        prLastOut = GetLastOut(inClk_EmpId, inClockDate);
                        if (prLastOut != string.Empty)
                        {

                            if (dtblPermission.Rows.Count > 0)
                            {
                                // The same permission procedure is reused here, but it is given
                                // the shift end time instead of the start.
                                dtbPermission = CheckingPermissionAvailedDuringShiftStartTime(gintShiftId, inClockDate + " " + Convert.ToString(dtblShiftTiming.Rows[0]["Shift_EndTime"]), Convert.ToString(dtblPermission.Rows[0]["Permission_FromTime"]), Convert.ToString(dtblPermission.Rows[0]["Permission_ToTime"]));
                            }

                            // A second-half leave makes the first-half end the expected departure.
                            // As in the "I" branch, it takes precedence because the next step runs
                            // only while endTime is empty.
                            if ((dtblLeave.Rows.Count > 0) && (Convert.ToString(dtblLeave.Rows[0]["Leave_SessionFrom"]) == "Second half"))
                            { endTime = Convert.ToString(dtblShiftTiming.Rows[0]["Shift_FirstHalf_EndTime"]); }

                            if (endTime == string.Empty)
                            {
                                // Any overlapping permission makes its start the expected
                                // departure. Unlike the "I" branch, there is no special case for
                                // half-day or break boundaries.
                                if (dtbPermission.Rows.Count > 0)
                                {
                                    endTime = DateTime.Parse(Convert.ToString(dtblPermission.Rows[0]["Permission_FromTime"]), CI).ToShortTimeString();
                                }
                                else if ((dtblShiftTiming.Rows[0]["Shift_EndTime"] != DBNull.Value) && (Convert.ToString(dtblShiftTiming.Rows[0]["Shift_EndTime"]) != string.Empty))
                                {
                                    endTime = Convert.ToString(dtblShiftTiming.Rows[0]["Shift_EndTime"]);
                                }
                            }
                            if (intHoliday != 1)
                            {
                                if (endTime != string.Empty)
                                {
                                    string earlyOutGrace = "00:00";
                                    DateTime shift_outtime, dtmProcessed, shift_outtimeWithGrace;
                                    shift_outtime = DateTime.Parse(inClockDate + " " + endTime, CI);
                                    dtmProcessed = DateTime.Parse(prLastOut, CI);

                                    // Both times are formatted as "hh:mm:ss tt", so characters 9
                                    // and 10 hold the AM/PM designator. A shift that starts in PM
                                    // and ends in AM, such as 22:00 to 06:00 ("10:00:00 PM" and
                                    // "06:00:00 AM"), has its expected end moved to the next day.
                                    string strOutFromDatetime = shiftTime.ToString("hh:mm:ss tt", CI);
                                    string strOutToDatetime = shift_outtime.ToString("hh:mm:ss tt", CI);

                                    if (((strOutFromDatetime).Substring(9, 2) == "PM") && ((strOutToDatetime).Substring(9, 2) == "AM"))
                                    {
                                        shift_outtime = shift_outtime.AddDays(1);
                                    }

                                    if (dtblShiftTiming.Rows[0]["Shift_GraceOutTime"] != DBNull.Value && (Convert.ToString(dtblShiftTiming.Rows[0]["Shift_GraceOutTime"]) != string.Empty))
                                    {
                                        earlyOutGrace = Convert.ToString(dtblShiftTiming.Rows[0]["Shift_GraceOutTime"]);
                                    }
                                    // Grace is subtracted from the expected end. For example, an
                                    // 18:00 end with grace "00:15" gives a 17:45 cut-off, and a
                                    // last out at 17:40 counts as 20 early minutes, measured from
                                    // 18:00.
                                    shift_outtimeWithGrace = shift_outtime.Subtract(DateTime.Parse(earlyOutGrace, CI).TimeOfDay);
                                    if (dtmProcessed < shift_outtimeWithGrace)
                                    {
                                        // Measured from the expected end, possibly moved to the
                                        // next day above.
                                        time = shift_outtime.Subtract(dtmProcessed);
                                        // Same truncation as late-in: fractional minutes are cut
                                        // off at the last ".".
                                        if (Convert.ToString(time.TotalMinutes).Contains("."))
                                        {
                                            earlyOutMins = double.Parse(Convert.ToString(time.TotalMinutes).Remove(Convert.ToString(time.TotalMinutes).LastIndexOf(".")));
                                        }
                                        else
                                        { earlyOutMins = double.Parse(Convert.ToString(time.TotalMinutes)); }
                                        earlyOut = GetTotalHours(time);
                                    }
                                }
                            }

                            // Looks for an existing "O" row; a failure here rethrows into the
                            // catch below and skips the write.
                            DataTable Results = CheckingDataAlreadyExistsInProcessedData(inClk_EmpId, inClockDate, "O");
                            if (Results.Rows.Count == 0)
                            {

                                // Early-out values travel in the LateIn and LateInMins parameters,
                                // and the punch time travels in Intime. A new row is written with
                                // type "IO", and an existing one is updated with "UO".
                                InsertAndUpdateProcessedData(inClk_EmpId, inClockDate, gintShiftId, DateTime.Parse(prLastOut, CI).ToShortTimeString(), "Present", strClk_Status, "IO", earlyOut, earlyOutMins, clockAddress);
                            }
                            else
                            {
                                // Keeps the stored OutNotation through the shared strClk_Status
                                // when the incoming punch is not the last out. As with the "I"
                                // branch, the new value stays in the field for later calls.
                                if ((inClk_Time != DateTime.Parse(prLastOut, CI).ToShortTimeString()) && (Convert.ToString(Results.Rows[0]["OutNotation"]) != string.Empty))
                                {
                                    strClk_Status = Convert.ToString(Results.Rows[0]["OutNotation"]);
                                }

                                InsertAndUpdateProcessedData(Convert.ToString(Results.Rows[0]["Employee_Code_Id"]), Convert.ToString(Results.Rows[0]["Date"]), gintShiftId, DateTime.Parse(prLastOut, CI).ToShortTimeString(), "Present", strClk_Status, "UO", earlyOut, earlyOutMins, clockAddress);
                            }
                        }
                    }


                }
                // Runs for every type, including when no shift matched, but it is skipped if
                // anything above throws. The date is reformatted with ToShortDateString, which
                // uses the current culture rather than CI.
                UpdateProcessFlagFromPrevToNextDay(inClk_EmpId, DateTime.Parse(inClockDate, CI).ToShortDateString());

            }
            catch (Exception exp)
            {
                // Every failure inside ClockProcess ends here and is only logged; the caller gets
                // no signal that the punch was not processed.
                WriteErrorToEventLog("CollectRawData", "ClockProcess ; SwipeCardNo : " + inClk_EmpId + "; DeviceID : " + inClk_DeviceId + "; Date : " + inClockDate + "; Time : " + inClk_Time + "; PunchType : " + inPunchType + " ; Type " + inType + "; Error : " + exp.ToString());
            }
        }

        /// <summary>
        /// To Get Permission Details
        /// </summary>
        /// <returns>DataTable</returns>
        public DataTable CheckPermissionAppliedorNot(string inEmployeeCodeId, DateTime dtmDate)
        {
            // Returns an empty table when the lookup fails, so callers go on as if no permission
            // exists. Callers read Permission_FromTime and Permission_ToTime from its first row.
            DataTable dtblPermissionInfo = new DataTable();
            try
            {
                SqlParameter sqlParameterEmp_CodeId = new SqlParameter("@inEmployee_Code_Id", inEmployeeCodeId);
                SqlParameter sqlParameterdtmDate = new SqlParameter("@dtmDate", dtmDate);
                SqlParameter[] paramCollection = { sqlParameterEmp_CodeId, sqlParameterdtmDate };
                dtblPermissionInfo = objDatafunction.GettingDatasetUsingParameter(paramCollection, "Proc_Ta_GettingPermissionDetailsForService");
            }
            catch (Exception exp)
            {
                WriteErrorToEventLog("CollectRawData", "CheckPermissionAppliedorNot(SwipeCardNo: " + inEmployeeCodeId + ";Date: " + dtmDate.ToString() + ");Error : " + exp.ToString());
            }
            return dtblPermissionInfo;
        }

        /// <summary>
        /// To Get Leave Details
        /// </summary>
        /// <returns>DataTable</returns>
        public DataTable CheckLeaveAppliedorNot(string inEmployeeCodeId, DateTime dtmDate)
        {
            // Returns an empty table on failure. Callers read Leave_SessionFrom from the first row
            // and compare it with "First half" or "Second half".
            DataTable dtblLeaveInfo = new DataTable();
            try
            {
                SqlParameter sqlParameterEmp_CodeId = new SqlParameter("@inEmployee_Code_Id", inEmployeeCodeId);
                SqlParameter sqlParameterdtmDate = new SqlParameter("@dtmDate", dtmDate);
                SqlParameter[] paramCollection = { sqlParameterEmp_CodeId, sqlParameterdtmDate };
                dtblLeaveInfo = objDatafunction.GettingDatasetUsingParameter(paramCollection, "Proc_Ta_SelectLeaveDetailsForService");
            }
            catch (Exception exp)
            {
                WriteErrorToEventLog("CollectRawData", "CheckLeaveAppliedorNot(SwipeCardNo: " + inEmployeeCodeId + ";Date: " + dtmDate.ToString() + ");Error : " + exp.ToString());
            }
            return dtblLeaveInfo;
        }

        /// <summary>
        /// To Get FirstIn 
        /// </summary>
        /// <returns> string</returns>
        public string GetFirstIn(string inSwipeCardNo, string inDate)
        {
            // Returns the FirstIn column of the first returned row as a string. It returns empty
            // when there are no rows, when the value is null or empty, or when the call fails.
            // Callers parse a non-empty result with CI, so the procedure's format must be
            // parseable that way.
            string strFirstIn = string.Empty;
            try
            {
                DataTable dtblFirstIn = new DataTable();

                SqlParameter pSwipeCardNo = new SqlParameter("@inSwipeCardNo", inSwipeCardNo);
                SqlParameter pDate = new SqlParameter("@inDate", inDate);
                SqlParameter[] collection = { pSwipeCardNo, pDate };
                dtblFirstIn = objDatafunction.GettingDatasetUsingParameter(collection, "Proc_Ta_GetFirstInDetailsForService");
                if (dtblFirstIn.Rows.Count > 0)
                {
                    if ((dtblFirstIn.Rows[0]["FirstIn"] != DBNull.Value) && (dtblFirstIn.Rows[0]["FirstIn"].ToString() != string.Empty))
                    {
                        strFirstIn = dtblFirstIn.Rows[0]["FirstIn"].ToString();
                    }
                }
            }
            catch (Exception exp)
            {
                WriteErrorToEventLog("CollectRawData", "GetFirstIn(SwipeCardNo: " + inSwipeCardNo + ";Date: " + inDate + ");Error : " + exp.ToString());
            }
            return strFirstIn;
        }

        /// <summary>
        /// To Insert and Update Processeddata
        /// </summary>
        public void InsertAndUpdateProcessedData(string Employee_Code_Id, string Date, int Shift_Id, string Intime, string Attendance, string InNotation, string Type, string LateIn, double LateInMins, string clockAddress)
        {
            // The Type value ("I", "IO", "O", "UI", "UO" or "U" from the callers shown) is passed
            // straight to the procedure, which decides between insert and update. Errors are
            // logged and swallowed, so a failed write leaves the caller unaware.
            try
            {
                SqlParameter pEmployee_Code_Id = new SqlParameter("@Employee_Code_Id", Employee_Code_Id);
                SqlParameter pDate = new SqlParameter("@Date", Date);
                SqlParameter pShift_Id = new SqlParameter("@Shift_Id", Shift_Id);
                SqlParameter pIntime = new SqlParameter("@Intime", Intime);
                SqlParameter pAttendance = new SqlParameter("@Attendance", Attendance);
                SqlParameter pInNotation = new SqlParameter("@InNotation", InNotation);
                SqlParameter pLateIn = new SqlParameter("@LateIn", LateIn);
                // Two parameters are declared on this line; pType is still included in the
                // collection below.
                SqlParameter pLateInMins = new SqlParameter("@LateInMins", LateInMins); SqlParameter pType = new SqlParameter("@Type", Type);

                SqlParameter pClockAddress = new SqlParameter("@ClockAddress", clockAddress);

                SqlParameter[] paramCollection = { pEmployee_Code_Id, pDate, pShift_Id, pIntime, pAttendance, pInNotation, pLateIn, pLateInMins, pType, pClockAddress };
                objDatafunction.ExecuteQueryUsingParameter(paramCollection, "Proc_TA_InsertAndUpdateProcessedData");
            }
            catch (Exception exp)
            {
                WriteErrorToEventLog("CollectRawData", "InsertAndUpdateProcessedData(SwipeCardNo: " + Employee_Code_Id + ";Date: " + Date + ";Shift_Id: " + Shift_Id.ToString() + ";Intime: " + Intime + ";Attendance: " + Attendance + ";InNotation: " + InNotation + ";LateIn: " + LateIn + ";LateInMins: " + LateInMins.ToString() + ";Type: " + Type + ");Error: " + exp.ToString());
            }
        }

        /// <summary>
        /// To Check Permission Availed During Shift Start Time
        /// </summary>
        /// <returns>DataTable</returns>
        public DataTable CheckingPermissionAvailedDuringShiftStartTime(int gintShiftId, string Shift_StartTime, string Permission_FromTime, string Permission_ToTime)
        {
            // Callers pass the shift start for in punches and the shift end for out punches as the
            // second argument. They use only the returned row count, never the column values.
            DataTable dtblPermission = new DataTable();
            try
            {
                SqlParameter pShiftId = new SqlParameter("@gintShiftId", gintShiftId);
                SqlParameter pShift_StartTime = new SqlParameter("@Shift_StartTime", Shift_StartTime);
                SqlParameter pPermission_FromTime = new SqlParameter("@Permission_FromTime", Permission_FromTime);
                SqlParameter pPermission_ToTime = new SqlParameter("@Permission_ToTime", Permission_ToTime);
                SqlParameter[] collection = { pShiftId, pShift_StartTime, pPermission_FromTime, pPermission_ToTime };
                dtblPermission = objDatafunction.GettingDatasetUsingParameter(collection, "Proc_TA_CheckingPermissionAvailedDuringShiftStartTime");
            }
            catch (Exception exp)
            {
                WriteErrorToEventLog("CollectRawData", "CheckingPermissionAvailedDuringShiftStartTime(ShiftId:" + gintShiftId.ToString() + ";Shift_StartTime:" + Shift_StartTime + ";Permission_FromTime:" + Permission_FromTime + ";Permission_ToTime:" + Permission_ToTime + "); Error : " + exp.ToString());
            }
            return dtblPermission;
        }

        /// <summary>
        /// To CheckingDataAlreadyExistsInProcessedData
        /// </summary>
        /// <returns> DataTable</returns>
        public DataTable CheckingDataAlreadyExistsInProcessedData(string inClk_EmpId, string inClk_Date, string Datafrom)
        {
            // Unlike the other lookups, this one logs and then rethrows. A failure therefore
            // abandons the rest of the calling method, which lands in that method's own catch.
            DataTable result = new DataTable();
            try
            {
                SqlParameter pClk_EmpId = new SqlParameter("@Clk_EmpId", inClk_EmpId);
                SqlParameter pClk_Date = new SqlParameter("@ClockDate", inClk_Date);
                SqlParameter pDatafrom = new SqlParameter("@Datafrom", Datafrom);
                SqlParameter[] collection = { pClk_EmpId, pClk_Date, pDatafrom };
                result = objDatafunction.GettingDatasetUsingParameter(collection, "Proc_TA_CheckingDataAlreadyExistsInProcessedData");
            }
            catch (Exception exp)
            {
                WriteErrorToEventLog("CollectRawData", "CheckingDataAlreadyExistsInProcessedData ; SwipeCardNo : " + inClk_EmpId + " ; Date : " + inClk_Date + "; Error : " + exp.ToString());
                throw exp;
            }
            return result;
        }

        /// <summary>
        /// To Get LastOut
        /// </summary>
        /// <returns> string</returns>
        public string GetLastOut(string inSwipeCardNo, string inDate)
        {
            // Same contract as GetFirstIn, but it reads the LastOut column and takes differently
            // named procedure parameters. Its error log records only the exception message.
            string strLastOut = string.Empty;
            try
            {
                DataTable dtLastOut = new DataTable();

                SqlParameter pSwipeCardNo = new SqlParameter("@Employeecode", inSwipeCardNo);
                SqlParameter pDate = new SqlParameter("@Date", inDate);
                SqlParameter[] collection = { pSwipeCardNo, pDate };
                dtLastOut = objDatafunction.GettingDatasetUsingParameter(collection, "Proc_Ta_GetLastOutForService");
                if (dtLastOut.Rows.Count > 0)
                {
                    if ((dtLastOut.Rows[0]["LastOut"] != DBNull.Value) && (dtLastOut.Rows[0]["LastOut"].ToString() != string.Empty))
                    {
                        strLastOut = Convert.ToString(dtLastOut.Rows[0]["LastOut"]);
                    }
                }
            }
            catch (Exception exp)
            {
                WriteErrorToEventLog("CollectRawData", "GetLastOut(SwipeCardNo:" + inSwipeCardNo + ";Date: " + inDate + ");Error : " + exp.Message);
            }
            return strLastOut;
        }

        /// <summary>
        /// Records first in and last out on a weekly off without lateness, always writing "00:00"
        /// and 0 minutes. Lookups and writes use the shared gstrClockDate, which must already hold
        /// the day being processed. inClk_Type chooses the branch exactly as inType does in
        /// ClockProcess.
        /// </summary>
        public void WeeklyOffProcess(string inClk_EmpId, string inClk_Date, string inClk_Time, string inClk_Type, string clockAddress, string latitude, string longitude)
        {
            DataTable dtbProcessedData = new DataTable();
            try
            {
                if (inClk_Type == "I")
                {
                    string prFirstIn = string.Empty;
                    prFirstIn = GetFirstIn(inClk_EmpId, gstrClockDate);
                    if (prFirstIn != string.Empty)
                    {

                        dtbProcessedData = CheckingDataAlreadyExistsInProcessedData(inClk_EmpId, gstrClockDate, "I");
                        if (dtbProcessedData.Rows.Count == 0)
                        {
                            // A new row gets type "I", with no grace or shift-time calculation.
                            InsertAndUpdateProcessedData(inClk_EmpId, gstrClockDate, gintShiftId, DateTime.Parse(prFirstIn, CI).ToShortTimeString(), "Present", strClk_Status, "I", "00:00", 0, clockAddress);
                        }
                        else
                        {
                            string Result = string.Empty;
                            // Result stays empty when the stored InTime is null or empty. It then
                            // never equals a formatted punch time, so the branch below updates the
                            // row with the recomputed first in.
                            if ((dtbProcessedData.Rows[0]["InTime"] != DBNull.Value) && (Convert.ToString(dtbProcessedData.Rows[0]["InTime"]) != string.Empty))
                            {
                                Result = Convert.ToString(dtbProcessedData.Rows[0]["InTime"]);
                                if ((Result != DateTime.Parse(prFirstIn, CI).ToShortTimeString()) && (Convert.ToString(dtbProcessedData.Rows[0]["InNotation"]) != string.Empty))
                                {
                                    strClk_Status = Convert.ToString(dtbProcessedData.Rows[0]["InNotation"]);
                                }
                            }
                            // Exactly one of these two calls runs, because the else-if is the
                            // complement of the if. A changed first in is written with "UI". An
                            // unchanged one is sent as "U" with shift 0 and empty time, attendance
                            // and notation strings, and the procedure decides what that does.
                            if (Result != DateTime.Parse(prFirstIn, CI).ToShortTimeString())
                            {
                                InsertAndUpdateProcessedData(Convert.ToString(dtbProcessedData.Rows[0]["Employee_Code_Id"]), Convert.ToString(dtbProcessedData.Rows[0]["Date"]), gintShiftId, DateTime.Parse(prFirstIn, CI).ToShortTimeString(), "Present", strClk_Status, "UI", "00:00", 0, clockAddress);
                            }
                            else if (Result == DateTime.Parse(prFirstIn, CI).ToShortTimeString())
                            {
                                InsertAndUpdateProcessedData(Convert.ToString(dtbProcessedData.Rows[0]["Employee_Code_Id"]), Convert.ToString(dtbProcessedData.Rows[0]["Date"]), 0, "", "", "", "U", "", 0, clockAddress);
                            }
                        }
                    }


                }
                else if (inClk_Type == "O")
                {
                    string prLastOut = string.Empty;
                    prLastOut = GetLastOut(inClk_EmpId, gstrClockDate);
                    if (prLastOut != string.Empty)
                    {

                        dtbProcessedData = CheckingDataAlreadyExistsInProcessedData(inClk_EmpId, gstrClockDate, "O");
                        if (dtbProcessedData.Rows.Count == 0)
                        {
                            // A new out row is written with type "O" here, while ClockProcess
                            // inserts with "IO".
                            InsertAndUpdateProcessedData(inClk_EmpId, gstrClockDate, gintShiftId, DateTime.Parse(prLastOut, CI).ToShortTimeString(), "Present", strClk_Status, "O", "00:00", 0, clockAddress);
                        }
                        else
                        {
                            string Result = string.Empty;
                            // Mirrors the in branch: an empty stored OutTime always leads to a
                            // "UO" update, and a stored OutNotation is carried over through
                            // strClk_Status only when the time has changed.
                            if ((dtbProcessedData.Rows[0]["OutTime"] != DBNull.Value) && (Convert.ToString(dtbProcessedData.Rows[0]["OutTime"]) != string.Empty))
                            {
                                Result = Convert.ToString(dtbProcessedData.Rows[0]["OutTime"]);
                                if ((Result != DateTime.Parse(prLastOut, CI).ToShortTimeString()) && (Convert.ToString(dtbProcessedData.Rows[0]["OutNotation"]) != string.Empty))
                                {
                                    strClk_Status = Convert.ToString(dtbProcessedData.Rows[0]["OutNotation"]);
                                }
                            }
                            if (Result != DateTime.Parse(prLastOut, CI).ToShortTimeString())
                            {
                                InsertAndUpdateProcessedData(Convert.ToString(dtbProcessedData.Rows[0]["Employee_Code_Id"]), Convert.ToString(dtbProcessedData.Rows[0]["Date"]), gintShiftId, DateTime.Parse(prLastOut, CI).ToShortTimeString(), "Present", strClk_Status, "UO", "00:00", 0, clockAddress);
                            }
                            else if (Result == DateTime.Parse(prLastOut, CI).ToShortTimeString())
                            {
                                // The unchanged last out is sent with type "U" and blank values,
                                // as for in punches.
                                InsertAndUpdateProcessedData(Convert.ToString(dtbProcessedData.Rows[0]["Employee_Code_Id"]), Convert.ToString(dtbProcessedData.Rows[0]["Date"]), 0, "", "", "", "U", "", 0, clockAddress);
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                WriteErrorToEventLog("CollectRawData", "WeeklyOffProcess(SwipeCardNo: " + inClk_EmpId + ";Date: " + inClk_Date + ";Time: " + inClk_Time + ";Type: " + inClk_Type + "); Error : " + exp.ToString());
            }
        }

        /// <summary>
        /// To Check For IgnoreDuplicate
        /// </summary>
        public bool CheckIgnoreDuplicate(bool inShiftType, string inClk_CardId, string inClk_Date, string inClk_Time, string strClockDate, string inClk_Type)
        {
            // Returns true only when duplicate filtering is switched on for the employee's company
            // and the procedure reports a DuplicateCount above zero. It returns false when
            // filtering is off or when no settings rows exist at all.
            bool booDuplicate = false;
            try
            {
                DataTable Results;
                int intCompanyId = 0;
                DataTable dtbShiftSettings = new DataTable();

                intCompanyId = GetCompanyId(inClk_CardId, inClk_Date);

                // This filters the shared gdtShiftSettings view, so the filter stays in place
                // afterwards. A company with no settings of its own falls back to the rows stored
                // under CompanyId -1.
                gdtShiftSettings.DefaultView.RowFilter = "CompanyId = " + intCompanyId;
                dtbShiftSettings = gdtShiftSettings.DefaultView.ToTable();

                if (dtbShiftSettings.Rows.Count == 0)
                {
                    gdtShiftSettings.DefaultView.RowFilter = "CompanyId = -1";
                    dtbShiftSettings = gdtShiftSettings.DefaultView.ToTable();
                }

                if ((dtbShiftSettings.Rows.Count > 0) && (Convert.ToBoolean(dtbShiftSettings.Rows[0]["IgnoreDuplicatePunch"]) == true))
                {
                    // The interval is stored in the shared gstrPunchInterval field before it is
                    // sent, so it remains set for later readers.
                    gstrPunchInterval = Convert.ToString(dtbShiftSettings.Rows[0]["PunchInterval"]);
                    SqlParameter p_inShiftType = new SqlParameter("@inShiftType", inShiftType);
                    SqlParameter pinClk_CardId = new SqlParameter("@inClk_CardId", inClk_CardId);
                    SqlParameter p_inClk_Date = new SqlParameter("@inClk_Date", inClk_Date);
                    SqlParameter pinClk_Time = new SqlParameter("@inClk_Time", inClk_Time);
                    // The shared gstrClockDate is sent as @strClockDate; the strClockDate argument
                    // is not used.
                    SqlParameter pstrClockDate = new SqlParameter("@strClockDate", gstrClockDate);
                    SqlParameter pinClk_Type = new SqlParameter("@inClk_Type", inClk_Type);
                    SqlParameter pgstrPunchInterval = new SqlParameter("@gstrPunchInterval", gstrPunchInterval);
                    SqlParameter[] collection = { p_inShiftType, pinClk_CardId, p_inClk_Date, pinClk_Time, pstrClockDate, pinClk_Type, pgstrPunchInterval };
                    Results = objDatafunction.GettingDatasetUsingParameter(collection, "Proc_TA_CheckIgnoreDuplicatePunches");
                    {
                        if ((Results.Rows.Count > 0) && (Convert.ToInt32(Results.Rows[0]["DuplicateCount"]) > 0))
                        {
                            booDuplicate = true;
                        }
                    }
                }
            }

            catch (Exception)
            {
                // The exception reaches the caller with its stack trace intact; nothing is logged
                // here.
                throw;
            }
            return booDuplicate;
        }

        /// <summary>
        /// To CheckExactDuplicateRecordExists
        /// </summary>
        /// <returns>DataTable</returns>
        public DataTable CheckExactDuplicateRecordExists(string Clk_CardId, string Clk_Date, string Clk_Time)
        {
            // Returns the procedure's rows, or an empty table on failure, so a failed check looks
            // like "no exact duplicate". Callers judge from the row count.
            DataTable dtExactDuplicateRecord = new DataTable();
            try
            {
                SqlParameter pClk_CardId = new SqlParameter("@Clk_CardId", Clk_CardId);
                SqlParameter pClk_Date = new SqlParameter("@Clk_Date", Clk_Date);
                SqlParameter pClk_Time = new SqlParameter("@Clk_Time", Clk_Time);
                SqlParameter[] paramCollection = { pClk_CardId, pClk_Date, pClk_Time };

                dtExactDuplicateRecord = objDatafunction.GettingDatasetUsingParameter(paramCollection, "Proc_TA_CheckExactDuplicateRecordExists");
            }
            catch (Exception exp)
            {
                WriteErrorToEventLog("CollectRawData", "CheckExactDuplicateRecordExists ; ClockId : " + Clk_CardId + ";Error : " + exp.ToString());
            }
            return dtExactDuplicateRecord;
        }
        /// <summary>
        /// Call When Free Scan Mode
        /// </summary>
        public void FreeScan(string inClk_EmpId, string inClk_DeviceId, string inClk_Date, string inClk_Time, string inClk_Remarks, string inClk_User, string inClk_Status)
        {
            // A return value of 1 from MoveInOutDetails ends the call. Any other value goes on to
            // UpdateInOutDetails with the same arguments and an empty final string. There is no
            // catch here, so exceptions from either call reach the caller.
            if (MoveInOutDetails(inClk_EmpId, inClk_DeviceId, inClk_Date, inClk_Time, inClk_Remarks, inClk_User, inClk_Status) == 1)
            {
                return;
            }
            UpdateInOutDetails(inClk_EmpId, inClk_DeviceId, inClk_Date, inClk_Time, inClk_Remarks, inClk_User, inClk_Status, string.Empty);

        }

        #endregion
    }
}
