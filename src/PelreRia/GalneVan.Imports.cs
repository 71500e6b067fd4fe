/*
 * Turns attendance rows read from an external database into raw punch records, and imports new
 * users from a remote HTTP API into the employee master data. For punches, the first row of a
 * settings table decides where each row's date and time come from: either one combined date-time
 * column, or separate date and time columns that may be plain text or integers passed through
 * DecryptDateTime. Each complete row then goes to InsertRawDataDetails. For users,
 * getSessionValueGlobally stores the API settings and session id in shared fields and then calls
 * GetEmployeeDetailsFromBiostar. That method fetches the user list, keeps only users not already
 * present, and inserts each qualifying one through stored procedures. Failures go to the event
 * log, and employee-related failures also go to an error-log procedure.
 */
using System;
using System.Data;
using System.ServiceProcess;
using System.Timers;
using System.IO.Ports;
using System.Configuration.Install;
using System.Data.Odbc;
using MySql.Data.MySqlClient;
using Npgsql;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Collections;
using System.Linq;

using System.Net;
using System.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;



namespace PelreRia
{
    public partial class GalneVan : ServiceBase
    {
        /// <summary>
        /// Reads the settings from the first row of dtRDBMSDetails, so that table must have at
        /// least one row. A data row is used only when its reader, card and type columns are all
        /// non-null and non-empty. If RDBMS_DateTimeBit is null, or is neither "True" nor "False",
        /// no date is derived and the row is skipped without any message. An exception inside the
        /// try logs the row's values and is rethrown, which stops the loop. Rows inserted before
        /// that point stay inserted.
        /// </summary>
        private void InsertLogToRawDataTable(DataTable dtRDBMSDetails, DataTable dtRdbmsRawData, string strColReaderNo, string strColCardNo,
            string strColDateTime, string strColDate, string strColTime, string strColType)//New Code Added for LogData Collection for all Branch
        {
            // Shared across rows but only read right after it is assigned in the combined-column
            // branch, so a previous row's value never leaks into a later row.
            DateTime dtdatetime = new DateTime();


            foreach (DataRow dr in dtRdbmsRawData.Rows)
            {
                // Reset for every row; an empty value here is what later causes the row to be
                // skipped.
                string strtimelog = string.Empty;
                string strdatelog = string.Empty;
                if (dr[strColReaderNo] != DBNull.Value && dr[strColCardNo] != DBNull.Value && dr[strColType] != DBNull.Value
                    && Convert.ToString(dr[strColReaderNo]) != string.Empty && Convert.ToString(dr[strColCardNo]) != string.Empty
                     && Convert.ToString(dr[strColType]) != string.Empty)
                {
                    // The settings row is checked again for every data row, although its values
                    // never change inside the loop.
                    if (dtRDBMSDetails.Rows[0]["RDBMS_DateTimeBit"] != DBNull.Value)
                    {
                        // Convert.ToString on a boolean column yields exactly "True" or "False". A
                        // text column holding "true" matches neither branch, so every row would be
                        // skipped.
                        if (Convert.ToString(dtRDBMSDetails.Rows[0]["RDBMS_DateTimeBit"]) == "True") //Date and Time Column is Available 
                        {
                            // A value of "0" is treated the same as a missing date-time.
                            if (dr[strColDateTime] != DBNull.Value && Convert.ToString(dr[strColDateTime]) != string.Empty &&
                                Convert.ToString(dr[strColDateTime]) != "0")
                            {
                                // Parsing happens outside the try, so a malformed value escapes
                                // the method without the per-row event-log entry written further
                                // down.
                                dtdatetime = DateTime.Parse(Convert.ToString(dr[strColDateTime]), CI);
                                // Short date and short time use the current culture's patterns, so
                                // seconds are dropped here. The separate-column branch keeps
                                // seconds through ToLongTimeString.
                                strdatelog = dtdatetime.ToShortDateString();
                                strtimelog = dtdatetime.ToShortTimeString();
                            }
                        }
                        else if (Convert.ToString(dtRDBMSDetails.Rows[0]["RDBMS_DateTimeBit"]) == "False")
                        {
                            // Both the date and the time must be present and not "0", and
                            // IsEncrypted must be non-null. Otherwise the date and time stay empty
                            // and the row is skipped.
                            if (dr[strColDate] != DBNull.Value && dr[strColTime] != DBNull.Value && Convert.ToString(dr[strColDate]) != string.Empty &&
                                Convert.ToString(dr[strColTime]) != string.Empty && Convert.ToString(dr[strColDate]) != "0" && Convert.ToString(dr[strColTime]) != "0" &&
                                dtRDBMSDetails.Rows[0]["IsEncrypted"] != DBNull.Value)
                            {
                                if (Convert.ToString(dtRDBMSDetails.Rows[0]["IsEncrypted"]) == "True")
                                {
                                    // The stored values must be whole integers, because int.Parse
                                    // throws on anything else. The date column is passed with mode
                                    // "D" and the time column with mode "T".
                                    strdatelog = DecryptDateTime(int.Parse(Convert.ToString(dr[strColDate])), "D");
                                    strtimelog = DecryptDateTime(int.Parse(Convert.ToString(dr[strColTime])), "T");
                                }
                                else
                                {
                                    // Date and time are parsed separately, so any time part in the
                                    // date column and any date part in the time column are
                                    // discarded.
                                    strdatelog = DateTime.Parse(Convert.ToString(dr[strColDate]), CI).ToShortDateString();
                                    strtimelog = DateTime.Parse(Convert.ToString(dr[strColTime]), CI).ToLongTimeString();
                                }
                            }
                        }
                    }

                    // Collecting Log Data into the Log Table
                    string strlogType = string.Empty;
                    string strPunchType = string.Empty;


                    // Only the type mapping and the insert are guarded. Errors in the date
                    // handling above fall outside this try.
                    try
                    {

                        // Repeats the column checks and also requires a derived date and time.
                        // This is the point where rows with unusable date settings are silently
                        // dropped.
                        if (dr[strColCardNo] != DBNull.Value && dr[strColReaderNo] != DBNull.Value && dr[strColType] != DBNull.Value && strdatelog != string.Empty
                            && strdatelog != "0" && strtimelog != string.Empty && strtimelog != "0")
                        {
                            strPunchType = Convert.ToString(dr[strColType]);
                            // Types "0" through "15" are stored as given; anything else is
                            // replaced by the reader number. For example, type "7" gives log type
                            // "7", while type "16" with reader "3" gives log type "3".
                            switch (strPunchType)
                            {
                                case "10":
                                case "11":
                                case "12":
                                case "13":
                                case "14":
                                case "15":
                                case "0":
                                case "1":
                                case "2":
                                case "3":
                                case "4":
                                case "5":
                                case "6":
                                case "7":
                                case "8":
                                case "9":
                                    strlogType = strPunchType;
                                    break;
                                default:
                                    strlogType = Convert.ToString(dr[strColReaderNo]);
                                    break;

                            }


                            

                            // The date string is parsed again with CI and turned back into a
                            // string by Convert.ToString(DateTime). That adds a midnight time part
                            // in the current culture's general format. The time is passed as it
                            // was built above.
                            InsertRawDataDetails(Convert.ToString(dr[strColCardNo]), Convert.ToString(dr[strColReaderNo]), Convert.ToString(DateTime.Parse(strdatelog, CI)), strtimelog, strlogType);
                        }


                    }
                    catch (Exception ex)
                    {
                        // The message records the raw card and reader values together with
                        // whatever date, time and type had been derived before the failure.
                        WriteErrorToEventLog("CollectRawData", "CollectRBMSRawData(); SwipeCardNo : " + dr[strColCardNo].ToString() + "; ReaderNo : " + dr[strColReaderNo].ToString() + "; Date : " +
                            strdatelog + "; Time : " + strtimelog + "; Punch Type : " + strlogType + "; Error : " + ex.ToString());
                        // Rethrowing ends processing of every remaining row in this batch.
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same steps as InsertLogToRawDataTable, except that the type column is
        /// neither checked nor read. The log type is always the row's reader number.
        /// </summary>
        private void InsertLogToRawDataTable_WithOutPunchTypes(DataTable dtRDBMSDetails, DataTable dtRdbmsRawData, string strColReaderNo, string strColCardNo,
            string strColDateTime, string strColDate, string strColTime, string strcolType)//New Code Added for LogData Collection for all Branch
        {
            // Only read right after it is assigned in the combined-column branch.
            DateTime dtdatetime = new DateTime();


            foreach (DataRow dr in dtRdbmsRawData.Rows)
            {
                string strtimelog = string.Empty;
                string strdatelog = string.Empty;
                // Only the reader and card columns must be non-null and non-empty here; the type
                // column plays no part in this variant.
                if (dr[strColReaderNo] != DBNull.Value && dr[strColCardNo] != DBNull.Value
                    && Convert.ToString(dr[strColReaderNo]) != string.Empty && Convert.ToString(dr[strColCardNo]) != string.Empty)
                {
                    // If the setting is null or unrecognised, the date and time stay empty and the
                    // row is skipped further down.
                    if (dtRDBMSDetails.Rows[0]["RDBMS_DateTimeBit"] != DBNull.Value)
                    {
                        if (Convert.ToString(dtRDBMSDetails.Rows[0]["RDBMS_DateTimeBit"]) == "True") //Date and Time Column is Available 
                        {
                            // "0" counts as a missing date-time, as in the typed variant.
                            if (dr[strColDateTime] != DBNull.Value && Convert.ToString(dr[strColDateTime]) != string.Empty &&
                                Convert.ToString(dr[strColDateTime]) != "0")
                            {
                                // Parsed outside the try, so a bad value escapes without the
                                // per-row log entry.
                                dtdatetime = DateTime.Parse(Convert.ToString(dr[strColDateTime]), CI);
                                strdatelog = dtdatetime.ToShortDateString();
                                strtimelog = dtdatetime.ToShortTimeString();
                            }
                        }
                        else if (Convert.ToString(dtRDBMSDetails.Rows[0]["RDBMS_DateTimeBit"]) == "False")
                        {
                            // Needs both separate columns present and non-"0", plus a non-null
                            // IsEncrypted, before any date or time is produced.
                            if (dr[strColDate] != DBNull.Value && dr[strColTime] != DBNull.Value && Convert.ToString(dr[strColDate]) != string.Empty &&
                                Convert.ToString(dr[strColTime]) != string.Empty && Convert.ToString(dr[strColDate]) != "0" && Convert.ToString(dr[strColTime]) != "0" &&
                                dtRDBMSDetails.Rows[0]["IsEncrypted"] != DBNull.Value)
                            {
                                if (Convert.ToString(dtRDBMSDetails.Rows[0]["IsEncrypted"]) == "True")
                                {
                                    // Both values must parse as integers, or int.Parse throws
                                    // outside the try.
                                    strdatelog = DecryptDateTime(int.Parse(Convert.ToString(dr[strColDate])), "D");
                                    strtimelog = DecryptDateTime(int.Parse(Convert.ToString(dr[strColTime])), "T");
                                }
                                else
                                {
                                    // Only the date part of the date column and the time part of
                                    // the time column are kept.
                                    strdatelog = DateTime.Parse(Convert.ToString(dr[strColDate]), CI).ToShortDateString();
                                    strtimelog = DateTime.Parse(Convert.ToString(dr[strColTime]), CI).ToLongTimeString();
                                }
                            }
                        }
                    }

                    // Collecting Log Data into the Log Table
                    string strlogType = string.Empty;


                    try
                    {

                        // Rows without a derived date and time are dropped here without any
                        // message.
                        if (dr[strColCardNo] != DBNull.Value && dr[strColReaderNo] != DBNull.Value  && strdatelog != string.Empty
                            && strdatelog != "0" && strtimelog != string.Empty && strtimelog != "0")
                        {
                            // For example, reader "2" gives log type "2", whatever the row's type
                            // column holds.
                            strlogType = Convert.ToString(dr[strColReaderNo]);

                            // The date goes through the same parse-and-format round trip as in the
                            // typed variant, which adds a midnight time part.
                            InsertRawDataDetails(Convert.ToString(dr[strColCardNo]), Convert.ToString(dr[strColReaderNo]), Convert.ToString(DateTime.Parse(strdatelog, CI)), strtimelog, strlogType);
                        }


                    }
                    catch (Exception ex)
                    {
                        // The Punch Type field in this message shows the reader-derived log type.
                        WriteErrorToEventLog("CollectRawData", "CollectRBMSRawData(); SwipeCardNo : " + dr[strColCardNo].ToString() + "; ReaderNo : " + dr[strColReaderNo].ToString() + "; Date : " +
                            strdatelog + "; Time : " + strtimelog + "; Punch Type : " + strlogType + "; Error : " + ex.ToString());
                        // Rethrowing stops the remaining rows; rows already inserted are not
                        // undone.
                        throw ex;
                    }
                }
            }
        }



        /// <summary>
        /// Syncs only while SessionID is empty. A failed login leaves it empty, so the next call
        /// tries again; after a login it holds the session id, and later calls do nothing.
        /// </summary>
        private void getSessionValueGlobally()
        {
            // This empty table is replaced as soon as the settings are read.
            DataTable dt = new DataTable();

            // Only an exactly empty string starts a sync; a null SessionID would not match.
            if (SessionID == "")
            {
                dt = GetBiostar_APIDetails();
                // A syncEmp of 0 turns employee sync off. The row-count test runs first, so an
                // empty settings table never reaches the index. A DBNull syncEmp throws
                // InvalidCastException from Convert.ToInt32.
                if (dt.Rows.Count > 0 && Convert.ToInt32(dt.Rows[0]["syncEmp"]) != 0)
                {
                    if (dt.Rows.Count > 0)
                    {
                        // These shared fields are read later by GetEmployeeDetailsFromBiostar, so
                        // they must be set before it is called.
                        APIURL = Convert.ToString(dt.Rows[0]["APIURL"]);
                        Username = Convert.ToString(dt.Rows[0]["BiostarUsername"]);
                        Password = Convert.ToString(dt.Rows[0]["BiostarPassword"]);
                        SessionID = GetSessionID(Username, Password, APIURL);
                    }
                    // Runs even when login returned an empty id. Its own catch swallows the
                    // resulting failure, and the empty SessionID makes the next call try again.
                    GetEmployeeDetailsFromBiostar();
                }
            }
        }

        /// <summary>
        /// Logs in and returns the "bs-session-id" response header. On any exception it logs the
        /// error and returns an empty string, and the caller stores that value as SessionID.
        /// </summary>
        public string GetSessionID(string Username, string Password, string APIURL)
        {
            try
            {
                string contentType = "application/json";
                // Serializes to a JSON body with a User object holding login_id and password.
                string dataValue = JsonConvert.SerializeObject(new { User = new { login_id = Username, password = Password } });

                // Adds the callback again on every call; the callback accepts a server certificate
                // only when there are no SSL policy errors.
                ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
                ServicePointManager.Expect100Continue = true;
                // Permits TLS 1.0, 1.1 and 1.2 for every later request in the process, not just
                // this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // The endpoint name is appended directly, so APIURL must end with a slash. For
                // example, a base ending in "/api/" gives "/api/login".
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(APIURL + "login");

                request.ContentType = contentType;
                request.Method = "POST";
                request.KeepAlive = false;

                byte[] byteData = System.Text.Encoding.UTF8.GetBytes(dataValue);
                System.IO.Stream requestStream = request.GetRequestStream();
                requestStream.Write(byteData, 0, byteData.Length);
                requestStream.Close();

                // A non-success HTTP status raises WebException here, which lands in the catch and
                // produces an empty id.
                System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse();
                var statusCode = response.StatusCode;
                string sessionID = response.GetResponseHeader("bs-session-id");
                response.Close();
                // Abort after Close releases the request; KeepAlive is false, so the connection is
                // not reused.
                request.Abort();

                return sessionID;

            }
            catch (System.Exception ex)
            {
                WriteErrorToEventLog("4.0SyncAttendanceService", "GetSessionID(); Error:" + ex.ToString());
            }
            return string.Empty;
        }

        /// <summary>
        /// Runs the configuration procedure with tag "S" and null values for every other parameter.
        /// Callers expect the first result table to hold APIURL, BiostarUsername, BiostarPassword
        /// and syncEmp.
        /// </summary>
        public DataTable GetBiostar_APIDetails()
        {
            DataSet dataset = new DataSet();
            try
            {
                SqlParameter tag = new SqlParameter("@tag", "S");
                SqlParameter ApiUrl = new SqlParameter("@Apiurl", null);
                SqlParameter userName = new SqlParameter("@userName", null);
                SqlParameter Password = new SqlParameter("@Password", null);
                SqlParameter syncFlag = new SqlParameter("@syncFlag", null);
                SqlParameter empId = new SqlParameter("@EmpId", null);
                SqlParameter[] objParam = { tag, ApiUrl, userName, Password, syncFlag, empId };
                dataset = objDatafunction.GetDatasetUsingParameter(objParam, "Proc_TA_InsertUpdateAPIConfiguration");
            }
            catch (Exception ex)
            {
                WriteErrorToEventLog("4.0SyncAttendanceService", "GetBiostar_APIDetails; Error : " + ex.ToString());
                // Rethrown, so the caller's own error handling decides what happens next.
                throw ex;
            }
            // Throws if the procedure returned no result set.
            return dataset.Tables[0];
        }

        /// <summary>
        /// The returned table must contain a User_id column for the new-user comparison and an
        /// Employee_Code_Id column for the duplicate check in GetEmployeeDetailsFromBiostar.
        /// </summary>
        public DataTable GetAllEmployeeData()
        {
            DataSet dataset = new DataSet();
            try
            {
                SqlParameter[] objParam = { };
                dataset = objDatafunction.GetDatasetUsingParameter(objParam, "Proc_TA_AllActiveEmployees");
            }
            catch (Exception ex)
            {
                // The procedure name is passed in the employee-code slot, so the error log shows
                // which call failed.
                EmployeeErrorLogs("Proc_TA_AllActiveEmployees", ex.ToString());
                WriteErrorToEventLog("4.0SyncAttendanceService", "Error message: " + ex.ToString());
                throw ex;
            }
            return dataset.Tables[0];
        }

        /// <summary>
        /// Returns true only when the platform found no SSL policy errors, which is the same
        /// outcome as default validation.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Requires APIURL and SessionID to have been set by getSessionValueGlobally. It returns
        /// "Success" whenever no exception occurs, including when no users are returned or none are
        /// new, and returns "error" after logging any exception.
        /// </summary>
        public string GetEmployeeDetailsFromBiostar()
        {
            try
            {
                string contentType = "application/json";

                ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(APIURL + "users");

                request.ContentType = contentType;
                // The session id from the login call authenticates this request.
                request.Headers.Add("bs-session-id", SessionID);
                request.Method = "GET";
                request.KeepAlive = false;

                string str;
                // Disposing the reader also closes the response stream.
                using (StreamReader reader = new StreamReader(((System.Net.HttpWebResponse)request.GetResponse()).GetResponseStream())) str = reader.ReadToEnd();
                request.Abort();

                // Wrapping the response in a single-property object gives the XML conversion one
                // root element, Coll. DataSet inference then turns repeated "rows" elements into a
                // "rows" table with a generated rows_Id key. Nested user_custom_fields elements
                // become a child table that carries the same rows_Id.
                string json1 = "{ Coll: " + str + " }";
                DataSet ds = new DataSet();
                StringReader sr = new StringReader(JsonConvert.DeserializeXmlNode(json1).InnerXml);
                ds.ReadXml(sr);

                string designationandlevel = " ";
                bool blnInsertEmp = false;
                // When the response has no "rows" table, nothing is imported but the method still
                // returns "Success".
                if (ds.Tables.Contains("rows"))
                {
                    // The returned table is discarded; an exception from this call ends the whole
                    // import through the catch below.
                    GetImportDataLevel(" ", " ");


                    DataTable dtAllEmployee = new DataTable();

                    dtAllEmployee = GetAllEmployeeData();

                    string strUserTitle = "";

                    int rowsId = 0;


                    DataTable dtDiff = new DataTable();

                    // The comparison uses exact, case-sensitive string equality, checking each
                    // fetched row against every existing employee. Field<string> throws if either
                    // table lacks this column.
                    string columnName = "User_id"; // the name of the column to compare in both tables

                    // Select the fetched rows whose User_id does not exist among the existing employees
                    // and import these new rows into the dtDiff table
                    var newItems = from row1 in ds.Tables["rows"].AsEnumerable()
                                   where !dtAllEmployee.AsEnumerable().Any(row2 => row1.Field<string>(columnName) == row2.Field<string>(columnName))
                                   select row1;
                    // Copies the fetched schema so that ImportRow keeps every column value.
                    foreach (DataColumn dc in ds.Tables["rows"].Columns)
                    {
                        dtDiff.Columns.Add(dc.ColumnName, dc.DataType);
                    }
                    foreach (DataRow dr in newItems)
                    {
                        dtDiff.ImportRow(dr);
                    }

                    if (dtDiff.Rows.Count > 0)
                    {

                        DataTable dtDesignation = new DataTable();
                        // Without custom fields this table stays empty, so every new user is
                        // logged with an organization-level error and none is inserted.
                        if (ds.Tables.Contains("user_custom_fields"))
                        {
                            dtDesignation = ds.Tables["user_custom_fields"];
                        }

                        foreach (DataRowView rowView in dtDiff.DefaultView)
                        {
                            DataRow dr = rowView.Row;
                            // Reset for each user so that one user's eligibility never carries
                            // over to the next.
                            blnInsertEmp = false;
                            string empName = "";
                            string empCode = "";
                            string dateofjoining = "";

                            string email = "";
                            string phone = "";
                            
                            if (dr.Table.Columns.Contains("name"))
                            {
                                empName = Convert.ToString(dr["name"]);

                            }
                            if (dr.Table.Columns.Contains("User_id"))
                            {
                                empCode = Convert.ToString(dr["User_id"]);

                            }
                            if (dr.Table.Columns.Contains("Start_datetime"))
                            {
                                dateofjoining = Convert.ToString(dr["Start_datetime"]);
                            }
                            if (dr.Table.Columns.Contains("email"))
                            {
                                email = Convert.ToString(dr["email"]);
                            }
                            if (dr.Table.Columns.Contains("phone"))
                            {
                                phone = Convert.ToString(dr["phone"]);
                            }

                            // rows_Id is what links this user to their custom-field rows in the
                            // filter below.
                            if (dr.Table.Columns.Contains("rows_Id"))
                            {
                                rowsId = Convert.ToInt32(dr["rows_Id"]);
                            }

                            // Without a title the user is logged here and, because the insert also
                            // needs a non-empty title, is never inserted.
                            if (dr.Table.Columns.Contains("user_title"))
                            {
                                strUserTitle = Convert.ToString(dr["user_title"]);
                            }
                            else
                            {
                                EmployeeErrorLogs(empCode, "Employee Designation is Missing");
                            }

                            Hashtable htlevel = new Hashtable();

                            if (dtDesignation.Rows.Count > 0)
                            {
                                // For example, rowsId 3 gives the filter "rows_Id=3", which
                                // selects only that user's custom-field rows. The filter is set on
                                // the shared DefaultView and stays in place until the next user
                                // replaces it.
                                dtDesignation.DefaultView.RowFilter = "rows_Id=" + rowsId;
                                DataView dt1groups = dtDesignation.DefaultView;

                                if (dt1groups.Count > 0)
                                {
                                    for (int i = 0; i < dt1groups.Count; i++)
                                    {
                                        if (dt1groups[i]["item"] != null)
                                        {
                                            // Keys follow the order of the filtered rows. Three
                                            // items become level0, level1 and level2, which
                                            // InsertMasterDataBiostarAPI maps to Level1 through
                                            // Level3.
                                            htlevel.Add("level" + i, Convert.ToString(dt1groups[i]["item"]));
                                        }
                                    }

                                    // An insert needs at least one level and a non-empty title.
                                    if (htlevel.Count > 0 && strUserTitle != "")
                                    {
                                        blnInsertEmp = true;

                                    }

                                }
                            }
                            else
                            {
                                EmployeeErrorLogs(empCode, "Please check the Organization level details.");
                            }


                            // Doubling single quotes keeps RowFilter syntax valid; for example,
                            // O'Neil becomes 'O''Neil'. This checks the user id against
                            // Employee_Code_Id, whereas the earlier diff compared User_id columns.
                            dtAllEmployee.DefaultView.RowFilter = "Employee_Code_Id='" + empCode.Replace("'", "''") + "'";

                            if (dtAllEmployee.DefaultView.Count > 0)
                            {
                                EmployeeErrorLogs(empCode, "Employee Code already exists in Renvelio.");

                            }
                            else if (blnInsertEmp == true)
                            {
                                // The phone number fills both the phone and mobile fields, the
                                // religion is "All", and the user id serves as both employee code
                                // and swipe card number.
                                InsertMasterDataBiostarAPI(empName, email, phone, phone, "All", empCode, dateofjoining, empCode, strUserTitle, htlevel);
                            }
                            else
                            {
                                // designationandlevel is a single space, so the error logged for a
                                // user missing levels or a title is just that space.
                                EmployeeErrorLogs(empCode, designationandlevel);
                            }
                        }
                    }
                }
                return "Success";
            }
            catch (System.Exception ex)
            {
                WriteErrorToEventLog("4.0SyncAttendanceService", "GetEmployeeDetailsFromBiostar(); error:" + ex.ToString());
            }
            return "error";
        }

        /// <summary>
        /// Failures are logged to both stores and not rethrown, so callers cannot tell whether the
        /// update ran.
        /// </summary>
        public void EmployeeLogUpdate(string LogID)
        {
            try
            {
                SqlParameter LogId = new SqlParameter("@LogID", LogID);

                SqlParameter[] objParam = { LogId };
                objDatafunction.ExecuteQueryUsingParameter(objParam, "Proc_TA_UpdateAPIEmployeeLogs");
            }
            catch (Exception ex)
            {
                EmployeeErrorLogs("Proc_TA_UpdateAPIEmployeeLogs", ex.ToString());
                WriteErrorToEventLog("4.0SyncAttendanceService", "Error message: " + ex.ToString());
            }
        }

        /// <summary>
        /// Passes the level name and department to the procedure and returns its first result
        /// table. Errors are logged and rethrown.
        /// </summary>
        public DataTable GetImportDataLevel(string strDepartment, string levelName)
        {
            DataSet dataset = new DataSet();
            try
            {
                SqlParameter levelNameparam = new SqlParameter("@levelName", levelName);
                SqlParameter department = new SqlParameter("@department", strDepartment);
                SqlParameter[] objParam = { levelNameparam, department };
                dataset = objDatafunction.GetDatasetUsingParameter(objParam, "Proc_TA_ImportDataLevel");
            }
            catch (Exception ex)
            {
                WriteErrorToEventLog("4.0SyncAttendanceService", "Error message: " + ex.ToString());
                throw ex;
            }
            return dataset.Tables[0];
        }

        /// <summary>
        /// Failures are written only to the event log. This method never calls itself, so a broken
        /// error-log procedure cannot cause a loop.
        /// </summary>
        public void EmployeeErrorLogs(string EmployeeCode, string Error)
        {
            try
            {
                SqlParameter Employee_Code = new SqlParameter("@EmployeeCode", EmployeeCode);
                SqlParameter error = new SqlParameter("@Error", Error);
                SqlParameter[] objParam = { Employee_Code, error };
                objDatafunction.ExecuteQueryUsingParameter(objParam, "Proc_Ta_EmployeeErrorLog");
            }
            catch (Exception ex)
            {
                WriteErrorToEventLog("4.0SyncAttendanceService", "Error message: " + ex.ToString());
            }
        }


        /// <summary>
        /// Inserts one employee with many fixed values, including grade "Grade 4", type "Staff",
        /// category "Permanent", status "1" and basic salary "0". Fields with no source are sent as
        /// empty strings or DBNull.Value. All failures are logged and swallowed.
        /// </summary>
        public void InsertMasterDataBiostarAPI(string Emp_FirstName, string Email_Id, string Phone_Number, string Mobile_Number, string Religion, string Employee_Code, string DateOfJoining, string SwipeCardNo, string Designation, Hashtable htlevel)
        {
            try
            {
                SqlParameter Emp_FirstNameP = new SqlParameter("@Emp_FirstName", Emp_FirstName);
                SqlParameter Emp_MiddleNameP = new SqlParameter("@Emp_MiddleName", string.Empty);
                SqlParameter Emp_LastNameP = new SqlParameter("@Emp_LastName ", string.Empty);
                SqlParameter Father_NameP = new SqlParameter("@Father_Name ", string.Empty);
                SqlParameter Mother_NameP = new SqlParameter("@Mother_Name ", string.Empty);
                SqlParameter DateOfBirthP = new SqlParameter("@DateOfBirth ", DBNull.Value);
                SqlParameter DateOfBirth_RecordP = new SqlParameter("@DateOfBirth_Record ", DBNull.Value);
                SqlParameter Blood_GroupP = new SqlParameter("@Blood_Group ", DBNull.Value);
                SqlParameter Email_IdP = new SqlParameter("@Email_Id ", Email_Id);
                SqlParameter Contact_AdressP = new SqlParameter("@Contact_Address ", DBNull.Value);
                SqlParameter Permanent_AddressP = new SqlParameter("@Permanent_Address ", DBNull.Value);
                SqlParameter Phone_NumberP = new SqlParameter("@Phone_Number ", Phone_Number);
                SqlParameter Mobile_NumberP = new SqlParameter("@Mobile_Number ", Mobile_Number);
                SqlParameter GenderP = new SqlParameter("@Gender ", DBNull.Value);
                SqlParameter Marital_StatusP = new SqlParameter("@Marital_Status ", DBNull.Value);
                SqlParameter NationalityP = new SqlParameter("@Nationality ", DBNull.Value);
                SqlParameter ReligionP = new SqlParameter("@Religion ", Religion);
                SqlParameter Personal_EmailID = new SqlParameter("@Personal_EmailID ", DBNull.Value);
                SqlParameter Passport_NoP = new SqlParameter("@Passport_No ", DBNull.Value);
                SqlParameter Passport_ExpiryDateP = new SqlParameter("@Passport_ExpiryDate ", DBNull.Value);
                SqlParameter Visa_NoP = new SqlParameter("@Visa_No ", DBNull.Value);
                SqlParameter Visa_ExpiryDateP = new SqlParameter("@Visa_ExpiryDate ", DBNull.Value);
                SqlParameter Employee_CodeP = new SqlParameter("@Employee_Code ", Employee_Code);
                SqlParameter DateOfJoiningP = new SqlParameter("@DateOfJoining ", DateOfJoining);
                SqlParameter Qualification_joiningtimeP = new SqlParameter("@Qualification_joiningtime", DBNull.Value);
                SqlParameter Qualification_EmployementP = new SqlParameter("@Qualification_Employement", DBNull.Value);
                SqlParameter OutDoorJobP = new SqlParameter("@OutDoorJob", "FALSE");
                SqlParameter CompOff_EligibleP = new SqlParameter("@CompOff_Eligible ", "FALSE");
                SqlParameter OT_EligibleP = new SqlParameter("@OT_Eligible ", "TRUE");
                SqlParameter ESI_EligibleP = new SqlParameter("@ESI_Eligible ", "FALSE");
                SqlParameter PF_EligibleP = new SqlParameter("@PF_Eligible ", "FALSE");
                SqlParameter Report_ExcludeP = new SqlParameter("@Report_Exclude ", "FALSE");
                SqlParameter Employee_StatusP = new SqlParameter("@Employee_Status ", "1");
                SqlParameter SwipeCardNoP = new SqlParameter("@SwipeCardNo ", SwipeCardNo);
                SqlParameter IsDeletedP = new SqlParameter("@IsDeleted ", "FALSE");
                SqlParameter HostelP = new SqlParameter("@Hostel ", "TRUE");
                SqlParameter DesignationP = new SqlParameter("@Designation ", Designation);
                SqlParameter GradeP = new SqlParameter("@Grade ", "Grade 4");
                SqlParameter GradeNoP = new SqlParameter("@GradeNo ", "4");
                SqlParameter EmployeeTypeP = new SqlParameter("@EmployeeType ", "Staff");
                SqlParameter EmployeeCategoryP = new SqlParameter("@EmployeeCategory ", "Permanent");
                SqlParameter BasicSalaryP = new SqlParameter("@BasicSalary ", "0");
                // Hashtable key "levelN" fills @Level(N+1), and missing keys become empty strings.
                // At most ten levels are sent; keys from level10 upward are ignored.
                SqlParameter Level1 = new SqlParameter("@Level1 ", htlevel.Contains("level0") ? Convert.ToString(htlevel["level0"]) : string.Empty);
                SqlParameter Level2 = new SqlParameter("@Level2 ", htlevel.Contains("level1") ? Convert.ToString(htlevel["level1"]) : string.Empty);
                SqlParameter Level3 = new SqlParameter("@Level3 ", htlevel.Contains("level2") ? Convert.ToString(htlevel["level2"]) : string.Empty);
                SqlParameter Level4 = new SqlParameter("@Level4 ", htlevel.Contains("level3") ? Convert.ToString(htlevel["level3"]) : string.Empty);
                SqlParameter Level5 = new SqlParameter("@Level5 ", htlevel.Contains("level4") ? Convert.ToString(htlevel["level4"]) : string.Empty);
                SqlParameter Level6 = new SqlParameter("@Level6 ", htlevel.Contains("level5") ? Convert.ToString(htlevel["level5"]) : string.Empty);
                SqlParameter Level7 = new SqlParameter("@Level7 ", htlevel.Contains("level6") ? Convert.ToString(htlevel["level6"]) : string.Empty);
                SqlParameter Level8 = new SqlParameter("@Level8 ", htlevel.Contains("level7") ? Convert.ToString(htlevel["level7"]) : string.Empty);
                SqlParameter Level9 = new SqlParameter("@Level9 ", htlevel.Contains("level8") ? Convert.ToString(htlevel["level8"]) : string.Empty);
                SqlParameter Level10 = new SqlParameter("@Level10 ", htlevel.Contains("level9") ? Convert.ToString(htlevel["level9"]) : string.Empty);

                SqlParameter[] objParam = { Emp_FirstNameP, Emp_MiddleNameP, Emp_LastNameP, Father_NameP, Mother_NameP, DateOfBirthP, DateOfBirth_RecordP,
                Blood_GroupP, Email_IdP, Contact_AdressP, Permanent_AddressP, Phone_NumberP, Mobile_NumberP, GenderP, Marital_StatusP, NationalityP, ReligionP,
                Personal_EmailID, Passport_NoP, Passport_ExpiryDateP, Visa_NoP, Visa_ExpiryDateP, Employee_CodeP, DateOfJoiningP, Qualification_joiningtimeP,
                Qualification_EmployementP, OutDoorJobP, CompOff_EligibleP, OT_EligibleP, ESI_EligibleP, PF_EligibleP, Report_ExcludeP, Employee_StatusP,
                SwipeCardNoP, IsDeletedP, HostelP, DesignationP, GradeP, GradeNoP, EmployeeTypeP, EmployeeCategoryP, BasicSalaryP, Level1, Level2, Level3, Level4, Level5, Level6, Level7, Level8, Level9, Level10 };
                // If this insert throws, the four follow-up calls below are skipped and only the
                // error is logged.
                objDatafunction.ExecuteQueryUsingParameter(objParam, "Proc_TA_InsertImportMasterData");

                // Level procedures run after every single insert, in this order: insert parents,
                // update parents, update the import, then create or update children.
                InsertMasterDataLevelsParent();
                UpdateMasterDataLevelsParent();
                UpdateMasterDataImport(true);
                CreateUpdateMasterDataLevelsChild(true);

            }
            catch (Exception ex)
            {
                EmployeeErrorLogs("Proc_TA_InsertImportMasterData", ex.ToString());
                WriteErrorToEventLog("4.0SyncAttendanceService", "1084 Error message: " + ex.ToString());
            }

        }


        /// <summary>
        /// Runs the parent-level procedure with no parameters. Errors are logged to both stores and
        /// not rethrown, so the calls after it in InsertMasterDataBiostarAPI still run.
        /// </summary>
        public void InsertMasterDataLevelsParent()
        {
            try
            {
                SqlParameter[] objParam = { };
                objDatafunction.ExecuteQueryUsingParameter(objParam, "Proc_TA_InsertMasterDataLevelsParent");

            }
            catch (Exception ex)
            {
                EmployeeErrorLogs("Proc_TA_InsertMasterDataLevelsParent", ex.ToString());
                WriteErrorToEventLog("4.0SyncAttendanceService", "Error message: " + ex.ToString());
            }
            
        }
        
    }
}
