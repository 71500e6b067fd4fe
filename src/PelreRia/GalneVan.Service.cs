using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.ServiceProcess;
using System.Timers;
using RenvelioCollectRawConsole;

namespace PelreRia
{
    // The service's state, its start and stop, the collection cycle, and the members the other
    // parts of GalneVan call.
    public partial class GalneVan : ServiceBase
    {
        // Every date and time text is read with CI; dates travel as US text ("12/24/2013").
        private readonly CultureInfo CI = new CultureInfo("en-US");
        private readonly DataFunction objDatafunction = new DataFunction();
        private readonly object cycleLock = new object();
        private Timer timer;

        private DataTable gdtShift = new DataTable();
        private DataTable gdtShiftSettings = new DataTable();
        private TimeSpan tsMaxHoursNextDayIsWeeklyOff;
        private TimeSpan tsWeeklyOffStartHours_24HrsShift;

        // State of the punch being processed.
        private string gstrClockDate = string.Empty;
        private int gintShiftId = -1;
        private string gstrCompanyId = string.Empty;
        private int gintCompanyId;
        private string strClk_Status = string.Empty;
        private string gstrPunchInterval = string.Empty;
        private string strPunchTypeRemarksId = string.Empty;
        private string strOldPunchTypeRemarksId = string.Empty;
        private int RecordFromClockdetails;

        // Shift windows of the day before, the day and the day after the punch.
        private int gintNextDayShiftId;
        private string gstrNextDayIsWeeklyOff = string.Empty;
        private string gstrWeeklyOffDate = string.Empty;
        private int gintWeeklyOffShiftCount;
        private string gstrPreviousShiftStartTime = string.Empty, gstrPreviousShiftEndTime = string.Empty;
        private string gstrCurrentShiftStartTime = string.Empty, gstrCurrentShiftEndTime = string.Empty;
        private string gstrNextShiftStartTime = string.Empty, gstrNextShiftEndTime = string.Empty;
        private DateTime gdtmPreviousShiftStartTime, gdtmPreviousShiftEndTime;
        private DateTime gdtmCurrentShiftStartTime, gdtmCurrentShiftEndTime;
        private DateTime gdtmNextShiftStartTime, gdtmNextShiftEndTime;
        private bool IsPreviousShift_24Hours, IsCurrentShift_24Hours, IsNextShift_24Hours;

        // Biostar API session: "" until the first sync attempt.
        private string SessionID = "";
        private string APIURL = string.Empty;
        private string Username = string.Empty;
        private string Password = string.Empty;

        public GalneVan()
        {
            ServiceName = "PelreRia";
            // The short date and time texts the code builds are read back with CI.
            CultureInfo.DefaultThreadCurrentCulture = CI;
        }

        protected override void OnStart(string[] args)
        {
            // The first cycle runs at once; each later one starts an interval after the last ended.
            timer = new Timer(1) { AutoReset = false };
            timer.Elapsed += delegate
            {
                lock (cycleLock)
                {
                    if (timer == null) return;
                    RunCollectionCycle();
                    timer.Interval = Convert.ToDouble(ConfigurationManager.AppSettings["TimerInterval"], CI);
                    timer.Start();
                }
            };
            timer.Start();
        }

        protected override void OnStop()
        {
            lock (cycleLock)
            {
                timer.Dispose();
                timer = null;
            }
        }

        // One collection cycle; each step logs its own failure and the next step still runs.
        public void RunCollectionCycle()
        {
            RunStep("CollectRawData", "Loading shifts", delegate
            {
                gdtShift = objDatafunction.GettingDatasetUsingParameter(new SqlParameter[] { }, "Proc_TA_GetShiftMasterForService");
                gdtShiftSettings = objDatafunction.GettingDatasetUsingParameter(new SqlParameter[] { }, "Proc_TA_GetShiftSettingsForService");
                tsMaxHoursNextDayIsWeeklyOff = TimeSpan.Parse(ConfigurationManager.AppSettings["MaxHoursNextDayIsWeeklyOff"], CI);
                tsWeeklyOffStartHours_24HrsShift = TimeSpan.Parse(ConfigurationManager.AppSettings["WeeklyOffStartHours_24HrsShift"], CI);
            });
            RunStep("4.0SyncAttendanceService", "getSessionValueGlobally", getSessionValueGlobally);
            RunStep("CollectRawData", "CollectDevicePunches", CollectDevicePunches);
            RunStep("Zoho", "CollectZohoPunches", CollectZohoPunches);
            RunStep("CollectRawData", "ProcessRawPunches", ProcessRawPunches);
            RunStep("Zoho", "PostToZoho", PostToZoho);
            CollectorErrorLogger.Write("PelreRia", "Collection cycle finished", 0, EventLogEntryType.Information);
        }

        private void RunStep(string source, string name, Action step)
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                WriteErrorToEventLog(source, name + " ; Error : " + ex.ToString());
            }
        }

        public void WriteErrorToEventLog(string source, string message)
        {
            CollectorErrorLogger.Write(source, message, 0);
        }

        private string Scalar(string storedProcedureName, params SqlParameter[] parameters)
        {
            return objDatafunction.GettingScalarValueUsingParameter(parameters, storedProcedureName);
        }

        private void Execute(string storedProcedureName, params SqlParameter[] parameters)
        {
            objDatafunction.ExecuteQueryUsingParameter(parameters, storedProcedureName);
        }

        // The employee's shift on the date; -1 when there is none (a weekly off).
        public int GetShiftId(string inClk_EmpId, string inClk_Date, string Clk_time)
        {
            DateTime date = DateTime.Parse(inClk_Date, CI);
            int shiftId;
            int.TryParse(Scalar("Proc_TA_SelectShiftId", new SqlParameter("@EmployeeCode", inClk_EmpId),
                new SqlParameter("@inYear", date.Year.ToString(CI)), new SqlParameter("@inMonth", date.Month.ToString(CI)),
                new SqlParameter("@inDay", date.Day.ToString(CI))), out shiftId);
            return shiftId > 0 ? shiftId : -1;
        }

        // The reader paired with this one for the other direction; "" when there is none.
        public string GetEquivalentDeviceId(string inClk_DeviceId, string inType)
        {
            return Scalar("Proc_TA_GetEquivalentDeviceId", new SqlParameter("@inClk_DeviceId", inClk_DeviceId), new SqlParameter("@inType", inType));
        }

        // A late-in or early-out span as "HH:mm".
        public string GetTotalHours(TimeSpan span)
        {
            return ((int)span.TotalHours).ToString("00", CI) + ":" + span.Minutes.ToString("00", CI);
        }

        // 1 when the date is a holiday.
        public int CheckForHoliday(DateTime dtmDate)
        {
            return Convert.ToInt32(Scalar("Proc_TA_CheckForHoliday", new SqlParameter("@inDate", dtmDate)), CI);
        }

        public int GetCompanyId(string inClk_CardId, string inClk_Date)
        {
            return Convert.ToInt32(Scalar("Proc_TA_GetCompanyId", new SqlParameter("@inClk_CardId", inClk_CardId), new SqlParameter("@inDate", inClk_Date)), CI);
        }

        public void UpdateRawDataFlag(long Clk_Id, int intFlag, int intIsProcessed, int intIsVoid, string strUpdatedBy)
        {
            Execute("Proc_TA_UpdateRawDataFlag", new SqlParameter("@inClk_Id", Clk_Id), new SqlParameter("@inFlag", intFlag),
                new SqlParameter("@inIsProcessed", intIsProcessed), new SqlParameter("@inIsVoid", intIsVoid), new SqlParameter("@inUpdatedBy", strUpdatedBy));
        }

        // Stores one raw punch; the procedure skips a punch already stored.
        public void InsertRawDataDetails(string inClk_CardId, string inClk_DeviceId, string inClk_Date, string inClk_Time, string inClk_Type)
        {
            Execute("Proc_TA_InsertRawDataDetails", new SqlParameter("@inClk_CardId", inClk_CardId), new SqlParameter("@inClk_DeviceId", inClk_DeviceId),
                new SqlParameter("@inClk_Date", inClk_Date), new SqlParameter("@inClk_Time", inClk_Time), new SqlParameter("@inClk_Type", inClk_Type));
        }

        // An encrypted device stores the date as the integer yyyyMMdd ("D") and the time as HHmmss ("T").
        public string DecryptDateTime(int value, string part)
        {
            return part == "D"
                ? DateTime.ParseExact(value.ToString("00000000", CI), "yyyyMMdd", CI).ToString("MM/dd/yyyy", CI)
                : DateTime.ParseExact(value.ToString("000000", CI), "HHmmss", CI).ToString("h:mm:ss tt", CI);
        }

        public void UpdateProcessFlagFromPrevToNextDay(string inClk_EmpId, string inDate)
        {
            Execute("Proc_TA_UpdateProcessFlagFromPrevToNextDay", new SqlParameter("@inClk_EmpId", inClk_EmpId), new SqlParameter("@inDate", inDate));
        }

        // The procedures that follow InsertMasterDataLevelsParent in an employee import; like it they log
        // their own errors.
        public void UpdateMasterDataLevelsParent()
        {
            ImportStep("Proc_TA_UpdateMasterDataLevelsParent");
        }

        public void UpdateMasterDataImport(bool blFromApi)
        {
            ImportStep("Proc_TA_UpdateMasterDataImport", new SqlParameter("@FromApi", blFromApi));
        }

        public void CreateUpdateMasterDataLevelsChild(bool blFromApi)
        {
            ImportStep("Proc_TA_CreateUpdateMasterDataLevelsChild", new SqlParameter("@FromApi", blFromApi));
        }

        private void ImportStep(string storedProcedureName, params SqlParameter[] parameters)
        {
            try
            {
                Execute(storedProcedureName, parameters);
            }
            catch (Exception ex)
            {
                EmployeeErrorLogs(storedProcedureName, ex.ToString());
                WriteErrorToEventLog("4.0SyncAttendanceService", "Error message: " + ex.ToString());
            }
        }
    }
}
