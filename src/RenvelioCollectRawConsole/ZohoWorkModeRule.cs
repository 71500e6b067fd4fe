/*
 * Reads settings to build a date window, a default work mode and two lists of device IDs, then
 * passes them to a stored procedure that voids or restores punches. Apply runs only when the
 * enable setting is "true". It logs the counts only when the procedure reports a change. Any
 * exception is logged rather than thrown, so one failed cycle does not stop the caller.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;

namespace RenvelioCollectRawConsole
{
    public sealed class ZohoWorkModeRule
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private readonly Action<string, string> _log;
        private readonly Func<string, object[], DataTable> _procedure;

        public ZohoWorkModeRule(Action<string, string> log, Func<string, object[], DataTable> procedure)
        {
            if (log == null) throw new ArgumentNullException("log");
            if (procedure == null) throw new ArgumentNullException("procedure");
            _log = log;
            _procedure = procedure;
        }

        public static bool IsEnabled()
        {
            return string.Equals(Setting("Zoho_WorkModeRuleEnabled", "false"), "true", StringComparison.OrdinalIgnoreCase);
        }

        public void Apply()
        {
            // The check runs inside Apply as well, so a caller that skips IsEnabled still gets no
            // work done when the setting is off.
            if (!IsEnabled()) return;

            try
            {
                // Any value other than WFH, in any case, becomes WFO, so a mistyped setting falls
                // back to office.
                string defaultMode = Setting("Zoho_DefaultWorkMode", "WFO").ToUpperInvariant() == "WFH" ? "WFH" : "WFO";
                int days;
                if (!int.TryParse(Setting("Zoho_WorkModeLookbackDays", "7"), NumberStyles.Integer, Invariant, out days)) days = 7;
                // Clamps the lookback to 0..62 days; for example, 90 becomes 62 and -5 becomes 0.
                days = Math.Max(0, Math.Min(62, days));

                var officeIds = new List<string> { "ZOHO" };
                Add(officeIds, Setting("Zoho_InDeviceId", ""));
                Add(officeIds, Setting("Zoho_OutDeviceId", ""));
                Add(officeIds, Setting("Zoho_WebDeviceIds", ""));

                var homeIds = new List<string> { "ZOHO_REG" };
                Add(homeIds, Setting("Zoho_RegDeviceId", ""));
                // A device listed as both office and home counts only as home.
                officeIds.RemoveAll(homeIds.Contains);

                DateTime today = DateTime.Today;
                DateTime from = today.AddDays(-days);
                DateTime start;
                // The configured start date can only widen the window. It is used when it is
                // earlier than today minus the lookback and no more than a year back. For example,
                // with a lookback of 7, a start date 30 days ago replaces the 7-day start.
                if (DateTime.TryParseExact(Setting("Zoho_WorkModeFromDate", ""), new[] { "yyyy-MM-dd", "dd-MMM-yyyy", "dd/MM/yyyy" }, Invariant, DateTimeStyles.None, out start) &&
                    start < from && start >= today.AddYears(-1))
                {
                    from = start;
                }

                var result = _procedure("Proc_TA_ApplyZohoWorkModeRule", new object[] {
                    from, today, defaultMode, string.Join(",", officeIds.ToArray()), string.Join(",", homeIds.ToArray()), true
                });
                if (result != null && result.Rows.Count > 0)
                {
                    DataRow row = result.Rows[0];
                    // The first row must have Voided, Unvoided and UserKept columns. A missing
                    // column throws, and the catch below logs it.
                    int voided = Convert.ToInt32(row["Voided"], Invariant), unvoided = Convert.ToInt32(row["Unvoided"], Invariant);
                    if (voided > 0 || unvoided > 0 || Convert.ToInt32(row["UserKept"], Invariant) > 0)
                    {
                        _log("ZohoWorkMode", "WFO/WFH rule (" + from.ToString("dd-MMM-yyyy", Invariant) + " - today, default " + defaultMode + "): voided " +
                             voided + ", un-voided " + unvoided + ", kept by user " + row["UserKept"] + ", punches checked " + row["PunchesChecked"] + ". The affected days are processed again.");
                    }
                }
            }
            catch (Exception ex)
            {
                _log("ZohoWorkMode", "WFO/WFH rule not applied this cycle: " + ex.Message);
            }
        }

        private static void Add(List<string> list, string csv)
        {
            // Entries may be separated by commas or semicolons. Each entry is trimmed, and
            // duplicates are skipped, keeping the order in which they first appear.
            foreach (string raw in (csv ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string value = raw.Trim();
                if (value.Length > 0 && !list.Contains(value)) list.Add(value);
            }
        }

        private static string Setting(string key, string fallback)
        {
            string stored = ZohoConfigStore.Get(key);
            // A blank or whitespace-only stored value falls back to the default.
            if (!string.IsNullOrWhiteSpace(stored)) return stored.Trim();
            return fallback;
        }
    }
}
