using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.ServiceProcess;
using RenvelioCollectRawConsole;

namespace PelreRia
{
    // The host of the Zoho classes (namespace RenvelioCollectRawConsole) in the collection cycle:
    // CollectZohoPunches collects from Zoho People, PostToZoho posts and pushes.
    public partial class GalneVan : ServiceBase
    {
        private ZohoEmployeeMapper zohoMapper;

        private void CollectZohoPunches()
        {
            // The settings are read again every cycle: the collector's checkpoint is saved through
            // SaveZohoSetting and read back from the store.
            ZohoConfigStore.Load(objDatafunction.GettingDatasetUsingParameter(new SqlParameter[] { }, "Proc_TA_GetZohoConfiguration"), null);
            foreach (string warning in ZohoConfigStore.LoadWarnings)
            {
                WriteErrorToEventLog("Zoho", warning);
            }
            ZohoApiCallLog.Execute = objDatafunction.ExecuteProcedure;
            zohoMapper = new ZohoEmployeeMapper(objDatafunction.GettingDatasetUsingParameter(new SqlParameter[] { }, "Proc_TA_AllActiveEmployees"));
            if (!ZohoAttendanceCollector.IsEnabled()) return;

            ZohoAttendanceCollector collector = new ZohoAttendanceCollector(WriteErrorToEventLog, InsertRawDataDetails,
                audit => Execute("Proc_TA_SaveZohoPunchAudit", audit.ToSqlParameters()),
                regularization =>
                {
                    regularization.EmployeeCodeId = zohoMapper.Resolve(regularization.EmployeeId, regularization.EmployeeName);
                    Execute("Proc_TA_SaveZohoRegularization", regularization.ToRequestSqlParameters());
                },
                wfh =>
                {
                    // EmployeeId is the Zoho id: stored as the code when it maps.
                    wfh.EmployeeId = zohoMapper.Resolve(wfh.EmployeeId, null) ?? wfh.EmployeeId;
                    Execute("Proc_TA_SaveZohoWfhRequest", wfh.ToSqlParameters());
                },
                zohoMapper.Resolve,
                SyncZohoEmployee,
                leave => Execute("Proc_TA_SaveZohoLeaveRequest", leave.ToSqlParameters()),
                SaveZohoSetting,
                ListZohoEmployees);
            collector.SaveLeaveBalances = (json, yearFrom, yearTo) => Execute("Proc_TA_SaveZohoLeaveBalances",
                new SqlParameter("@Json", json), new SqlParameter("@YearFrom", yearFrom), new SqlParameter("@YearTo", yearTo));
            collector.Collect();
        }

        private void PostToZoho()
        {
            Func<string, object[], DataTable> procedure = objDatafunction.ExecuteProcedure;
            // The manual-entry poster's own switches default to on, so the posters run only with Zoho
            // on; Post() checks its WFH and regularization switches itself.
            if (ZohoAttendanceCollector.IsEnabled())
            {
                RunStep("Zoho", "ZohoWfhManualEntryPoster", () => new ZohoWfhManualEntryPoster(WriteErrorToEventLog, procedure).Post());
                // The leave poster also maps leave types, keeps the leave policy and applies the staged
                // balances when posting is off, so it runs when Zoho leave is read too.
                if (ZohoLeavePoster.IsEnabled() || string.Equals(ZohoConfigStore.Get("Zoho_LeaveSyncEnabled"), "true", StringComparison.OrdinalIgnoreCase))
                {
                    RunStep("Zoho", "ZohoLeavePoster", () => new ZohoLeavePoster(WriteErrorToEventLog, procedure).Post());
                }
            }
            RunStep("Zoho", "ZohoWorkModeRule", () => new ZohoWorkModeRule(WriteErrorToEventLog, procedure).Apply());
            if (ZohoClockPusher.IsEnabled())
            {
                RunStep("Zoho", "ZohoClockPusher", () => new ZohoClockPusher(WriteErrorToEventLog, procedure, SaveZohoSetting).Push());
            }
        }

        // Writes the same store that ZohoConfigStore.Load reads.
        private void SaveZohoSetting(string key, string value)
        {
            Execute("Proc_TA_SaveZohoConfiguration", new SqlParameter("@ConfigKey", key), new SqlParameter("@ConfigValue", value));
        }

        // Employees whose Zoho id is set, as Zoho id and employee code, in a stable order; read again,
        // as the employee sync earlier in the cycle may have linked some.
        private IList<KeyValuePair<string, string>> ListZohoEmployees()
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            foreach (DataRow row in objDatafunction.GettingDatasetUsingParameter(new SqlParameter[] { }, "Proc_TA_AllActiveEmployees").Rows)
            {
                if (Convert.ToString(row["ZohoEmployeeId"]) != string.Empty)
                {
                    list.Add(new KeyValuePair<string, string>(Convert.ToString(row["ZohoEmployeeId"]), Convert.ToString(row["Employee_Code_Id"])));
                }
            }
            return list;
        }

        // One Zoho employee record: links its Zoho id to the employee (by code, else e-mail or name),
        // creating the employee first when it is missing and Zoho_EmployeeCreateMissing is on.
        private void SyncZohoEmployee(ZohoEmployeeRecord record)
        {
            string code = ZohoEmployeeMapper.ToRenvelioCode(record.EmployeeId);
            string linked = LinkZohoEmployee(code, record);
            if (linked == string.Empty && record.CreateIfMissing)
            {
                Hashtable htlevel = new Hashtable();
                htlevel.Add("level0", ZohoDefault(record.Department, "Zoho_DefaultEmployeeDepartment"));
                InsertMasterDataBiostarAPI(record.FullName, record.Email, record.Phone, record.Mobile, "All", code,
                    (record.DateOfJoining ?? DateTime.Today).ToString("MM/dd/yyyy", CI), code,
                    ZohoDefault(record.Designation, "Zoho_DefaultEmployeeDesignation"), htlevel);
                linked = LinkZohoEmployee(code, record);
            }
            if (linked == string.Empty)
            {
                WriteErrorToEventLog("ZohoEmployeeSync", "Zoho employee " + record.EmployeeId + " (" + record.FullName + ") matches no employee"
                    + (record.CreateIfMissing ? " and could not be created." : "; Zoho_EmployeeCreateMissing is off."));
                return;
            }
            zohoMapper.RememberZohoId(record.EmployeeId, linked);
        }

        private string LinkZohoEmployee(string code, ZohoEmployeeRecord record)
        {
            return Scalar("Proc_TA_LinkZohoEmployee", new SqlParameter("@inEmployeeCode", code), new SqlParameter("@inZohoEmployeeId", record.EmployeeId),
                new SqlParameter("@inEmail", record.Email), new SqlParameter("@inFirstName", record.FirstName), new SqlParameter("@inLastName", record.LastName));
        }

        private static string ZohoDefault(string value, string key)
        {
            return string.IsNullOrWhiteSpace(value) ? ZohoConfigStore.Get(key) ?? string.Empty : value;
        }
    }
}
