/*
 * Pairs raw in and out clock punches with rows of a clock-details table, with stored procedures
 * reached through objDatafunction doing the reads and writes. UpdateClockDate resolves a punch's
 * type, its I/O letter and a shift id, then hands the punch to ClockProcess or WeeklyOffProcess
 * once, or twice (in and out) for a shift-type punch. The Replace methods look for a not-mapped
 * row on the device paired with the punch's device. If one is found, its slot is overwritten and
 * the displaced punch is inserted again; otherwise the punch falls through to the InsertUpdate
 * methods, which update a matching row or insert a new one. The methods share the class fields
 * gstrClockDate, gstrCompanyId, CI, RecordFromClockdetails and the two punch-type remarks ids;
 * InsertOutDetails clears the last three after a successful insert. Every method logs failures to
 * the event log and rethrows them, except MappingPunches.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;

namespace PelreRia
{
    public partial class GalneVan
    {
        #region -------------Mapping Punches Using Service--------------
        /// <summary>
        /// This function returns the equivalent punch type ("P") or the in/out type ("T") of the punch type which is in argument.
        /// </summary>
        public string GetEquivalentPunchType(string inPunchType, string inType)
        {
            // Both results start empty, so an inPunchType that matches no case yields an empty
            // string for either request.
            string strPunchTypeKeyName = string.Empty;
            string strPunchTypeKeyValue = string.Empty;
            // Matching is exact and case-sensitive. For example, "lunch in" or "Lunch In " falls
            // through to the empty defaults.
            switch (inPunchType)
            {
                // Each case names the opposite punch of the pair and a letter set per case. For
                // example, "Lunch Out" gives "Lunch In" when asked for "P" and "O" when asked for
                // "T".
                case "In":
                    strPunchTypeKeyName = "Out"; strPunchTypeKeyValue = "I";
                    break;
                case "Out":
                    strPunchTypeKeyName = "In"; strPunchTypeKeyValue = "O";
                    break;
                case "Normal In":
                    strPunchTypeKeyName = "Normal Out"; strPunchTypeKeyValue = "I";
                    break;
                case "Normal Out":
                    strPunchTypeKeyName = "Normal In"; strPunchTypeKeyValue = "O";
                    break;
                case "Personal In":
                    strPunchTypeKeyName = "Personal Out"; strPunchTypeKeyValue = "I";
                    break;
                case "Personal Out":
                    strPunchTypeKeyName = "Personal In"; strPunchTypeKeyValue = "O";
                    break;
                case "Business Out":
                    strPunchTypeKeyName = "Business In"; strPunchTypeKeyValue = "O";
                    break;
                case "Business In":
                    strPunchTypeKeyName = "Business Out"; strPunchTypeKeyValue = "I";
                    break;
                // The letter is assigned per case and not derived from the words In or Out. Here
                // "In Duty" is given "O" and "Out Duty" is given "I", and the Official pair below
                // is assigned the same way.
                case "In Duty":
                    strPunchTypeKeyName = "Out Duty"; strPunchTypeKeyValue = "O";
                    break;
                case "Out Duty":
                    strPunchTypeKeyName = "In Duty"; strPunchTypeKeyValue = "I";
                    break;
                case "Shift In":
                    strPunchTypeKeyName = "Shift Out"; strPunchTypeKeyValue = "I";
                    break;
                case "Shift Out":
                    strPunchTypeKeyName = "Shift In"; strPunchTypeKeyValue = "O";
                    break;
                case "Break In":
                    strPunchTypeKeyName = "Break Out"; strPunchTypeKeyValue = "I";
                    break;
                case "Break Out":
                    strPunchTypeKeyName = "Break In"; strPunchTypeKeyValue = "O";
                    break;
                case "Lunch In":
                    strPunchTypeKeyName = "Lunch Out"; strPunchTypeKeyValue = "I";
                    break;
                case "Lunch Out":
                    strPunchTypeKeyName = "Lunch In"; strPunchTypeKeyValue = "O";
                    break;
                case "Official In":
                    strPunchTypeKeyName = "Official Out"; strPunchTypeKeyValue = "O";
                    break;
                case "Official Out":
                    strPunchTypeKeyName = "Official In"; strPunchTypeKeyValue = "I";
                    break;

            }
            // Only "P" and "T" select a result, and any other inType returns empty. "T" is the
            // form UpdateClockDate uses to get the I/O letter it passes on.
            if (inType == "P")
                return strPunchTypeKeyName;
            else if (inType == "T")
                return strPunchTypeKeyValue;
            else
                return string.Empty;

        }
        /// <summary>
        /// It looks for a not mapped record on the equivalent device.
        /// If found, it updates that record with these in details and inserts the earlier in details again.
        /// If not found, it passes the punch on to InsertUpdateInDetails.
        /// </summary>
        public void ReplaceInDetails(string inClk_EmpId, string inClk_DeviceId, string inClk_Date, string inClk_Time, string inClk_Type, string inClk_Remarks, string inClk_User, string inClk_Status)
        {

            string strInDeviceId = string.Empty;
            string strOutDeviceId = string.Empty;
            DataTable dtDatafromClockdetails;
            string strOutPunchType = string.Empty;
            string strOutDateTime = string.Empty;
            try
            {
                //Getting the equivalent Device Id using which it inverted ins and outs
                strOutDeviceId = GetEquivalentDeviceId(inClk_DeviceId, "I");
                // An empty paired device id means no counterpart device was found, and then the
                // punch is neither replaced nor inserted.
                if (strOutDeviceId != string.Empty)
                {

                    //Getting DateTime using which you want to check univerted ins
                    strOutDateTime = inClk_Date + " " + inClk_Time;

                    //Getting the not mapped data in the clock details for the EmpId,Outdeviceid,Indeviceid and finally datetime
                    dtDatafromClockdetails = GettingNonMappedData(inClk_EmpId, strOutDeviceId, strOutDateTime, "I");
                    // At least one not-mapped row exists on the paired device. Only the first row
                    // is used, in whatever order the procedure returns them.
                    if (dtDatafromClockdetails.Rows.Count > 0)
                    {
                        //It indicated that it is able to find not mapped details which is user has tried to replace.

                        string strEmpId = string.Empty;
                        // These hold the earlier in punch read from the found row, so it can be
                        // inserted again after its slot is taken by the current punch.
                        string strInDeviceId1 = string.Empty;
                        string strInDate = string.Empty;
                        string strInTime = string.Empty;
                        string strInPunchType = string.Empty;

                        // Each column is copied only when it is neither DBNull nor an empty
                        // string. Otherwise its local stays empty, which blocks the replace below.
                        if (dtDatafromClockdetails.Rows[0]["Clk_EmpId"] != System.DBNull.Value && System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_EmpId"]) != string.Empty)
                            strEmpId = System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_EmpId"]);

                        if (dtDatafromClockdetails.Rows[0]["Clk_InDeviceId"] != System.DBNull.Value && System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_InDeviceId"]) != string.Empty)
                            strInDeviceId1 = System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_InDeviceId"]);

                        // The date is parsed with CI and reformatted as a short date, so what is
                        // stored follows the current culture's short-date pattern.
                        if (dtDatafromClockdetails.Rows[0]["Clk_InDate"] != System.DBNull.Value && System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_InDate"]) != string.Empty)
                            strInDate = DateTime.Parse(System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_InDate"]), CI).ToShortDateString();

                        // The time is parsed with CI and kept in long-time form, so the seconds
                        // survive when it is inserted again.
                        if (dtDatafromClockdetails.Rows[0]["Clk_InTime"] != System.DBNull.Value && System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_InTime"]) != string.Empty)
                            strInTime = DateTime.Parse(System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_InTime"]), CI).ToLongTimeString();

                        // The punch type is not part of the check below, so the earlier punch can
                        // be inserted again with an empty type.
                        if (dtDatafromClockdetails.Rows[0]["Clk_InPunchType"] != System.DBNull.Value && System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_InPunchType"]) != string.Empty)
                            strInPunchType = System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_InPunchType"]);

                        // If any of these four is missing, nothing is updated or inserted and the
                        // current punch is dropped without an error.
                        if (strEmpId != string.Empty
                            && strInDeviceId1 != string.Empty
                            && strInDate != string.Empty
                            && strInTime != string.Empty)
                        {
                            //If data available,it updates the found record with the current details.
                            UpdateInAndOutDetailsIntoClockDetails(inClk_DeviceId, inClk_Date, inClk_Time, inClk_Type, inClk_Remarks, inClk_User, gstrClockDate, inClk_Status,
                                                                    System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_Id"]), "I", 0, "");

                            //Inserting the replaced in details again
                            InsertInAndOutDetails(strEmpId, strInDeviceId1,
                                                DateTime.Parse(strInDate, CI).ToShortDateString(), strInTime,
                                                strInPunchType, inClk_Remarks,
                                                inClk_User, inClk_Status, "I", "");
                        }

                    }
                    else
                    {

                        //If the not mapped line does not exists then internally call in process
                        InsertUpdateInDetails(inClk_EmpId, inClk_DeviceId, DateTime.Parse(inClk_Date, CI).ToShortDateString(),
                                                inClk_Time,
                                                inClk_Type, inClk_Remarks, inClk_User,
                                                inClk_Status, strOutDeviceId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and rethrown, as in ReplaceOutDetails, so the caller sees the failure.
                WriteErrorToEventLog("CollectRawData", "ReplaceInDetails ; SwipeCardNo : " + inClk_EmpId + "; DeviceID : " + inClk_DeviceId + "; Date : " + inClk_Date + "; Time : " + inClk_Time + "; Type : " + inClk_Type + "; Error : " + ex.ToString());
                // The exception has already been logged with the punch details before it goes to
                // the caller.
                throw ex;
            }
        }

        /// <summary>
        /// It gets data which is not maped from details for the EmpId,Outdeviceid,Indeviceid and finally datetime
        /// </summary>
        public DataTable GettingNonMappedData(string inClk_EmpId, string strInDeviceId, string strOutDateTime, string Type)
        {
            // The table starts empty, but it is replaced by the procedure's result on success. On
            // failure the method throws, so a caller never gets this empty instance back.
            DataTable dtDetails = new DataTable();

            try
            {

                // The device argument is bound as @strOutDeviceId and the date-time argument as
                // @strInDateTime, whichever direction Type selects.
                SqlParameter parEmpNo = new SqlParameter("@inClk_EmpId", inClk_EmpId);
                SqlParameter parOutDeviceId = new SqlParameter("@strOutDeviceId", strInDeviceId);
                SqlParameter parInDateTime = new SqlParameter("@strInDateTime", strOutDateTime);
                SqlParameter parType = new SqlParameter("@Type", Type);

                // Type, "I" or "O", tells the procedure which side of the row to search for a
                // not-mapped punch.
                SqlParameter[] paroNonMappedData = { parEmpNo, parOutDeviceId, parInDateTime, parType };
                // A failure is logged and rethrown, so it is not read as nothing to replace.
                dtDetails = objDatafunction.GettingDatasetUsingParameter(paroNonMappedData, "Proc_TA_GettingDataFromClockDetails");
            }
            catch (Exception ex)
            {
                WriteErrorToEventLog("CollectRawData", "GettingNonMappedData ; SwipeCardNo : " + inClk_EmpId + "; DeviceID : " + strInDeviceId + "; InDateTime : " + strOutDateTime + ";Error : " + ex.ToString());
                throw ex;
            }
            // A table with no rows means no not-mapped punch was found; the Replace methods then
            // pass the punch to the InsertUpdate methods.
            return dtDetails;
        }

        /// <summary>
        /// Update InAndOut Details In ClockDetails.
        /// </summary>
        public void UpdateInAndOutDetailsIntoClockDetails(string inClk_DeviceId, string inClk_Date, string inClk_Time, string inPunchType,
                                                        string inClk_Remarks, string inClk_User, string gstrClockDate, string inClk_Status,
                                                        string clockID, string type, int RecordFromClockdetails, string strPunchTypeRemarksId)
        {

            // Overwrites one side of the clock row identified by clockID with the current punch.
            // The type argument, "I" or "O", chooses the side.
            try
            {

                // Callers pass an unnormalised date from ReplaceInDetails and
                // InsertUpdateInDetails, but a CI-normalised one from InsertUpdateOutDetails.
                SqlParameter parDeviceId = new SqlParameter("@inClk_DeviceId", inClk_DeviceId);
                SqlParameter parDate = new SqlParameter("@inClk_Date", inClk_Date);
                SqlParameter parTime = new SqlParameter("@inClk_Time", inClk_Time);
                SqlParameter parPunchType = new SqlParameter("@inClk_Type", inPunchType);
                SqlParameter parRemarks = new SqlParameter("@inClk_Remarks", inClk_Remarks);

                SqlParameter parUser = new SqlParameter("@inClk_User", inClk_User);
                // This parameter hides the field of the same name. In callers pass the field
                // gstrClockDate, while out callers pass an empty string.
                SqlParameter parClockDate = new SqlParameter("@gstrClockDate", gstrClockDate);
                SqlParameter parStatus = new SqlParameter("@inClk_Status", inClk_Status);
                // Clk_Id is taken from the row the caller found earlier, so the update targets
                // exactly that row.
                SqlParameter parClk_Id = new SqlParameter("@Clk_Id", clockID);
                SqlParameter parType = new SqlParameter("@Type", type);
                // This int parameter hides the RecordFromClockdetails field. In-side callers pass
                // 0 and an empty remarks id, and out-side callers pass the current field values.
                SqlParameter parRecordFromClockdetails = new SqlParameter("@RecordFromClockdetails", RecordFromClockdetails);
                SqlParameter parPunchTypeRemarksId = new SqlParameter("@strPunchTypeRemarksId", strPunchTypeRemarksId);

                // The array holds twelve parameters, matched by name to the procedure's
                // parameters.
                SqlParameter[] parAllInAndOut = { parDeviceId, 
                                                parDate,
                                                parTime,
                                                parPunchType,
                                                parRemarks,
                                                parUser,
                                                parClockDate,
                                                parStatus,
                                                parClk_Id,
                                                parType,
                                                parRecordFromClockdetails,
                                                parPunchTypeRemarksId
                                                };

                // Errors are logged and rethrown, so ReplaceInDetails and ReplaceOutDetails do not
                // go on to insert the earlier punch after a failed update.
                objDatafunction.ExecuteQueryUsingParameter(parAllInAndOut, "Proc_TA_UpdateInAndOutPunchDetails");
            }
            catch (Exception ex)
            {
                // The log entry records every argument except the record flag and the remarks id.
                WriteErrorToEventLog("CollectRawData", "UpdateInAndOutDetailsIntoClockDetails" +
                                                            "; Type : " + type +
                                                            ";Status : " + inClk_Status +
                                                            ";ClockDate : " + gstrClockDate +
                                                            ";User : " + inClk_User +
                                                            ";Remarks : " + inClk_Remarks +
                                                            ";Clk_Id : " + clockID +
                                                            " ; DeviceID : " + inClk_DeviceId +
                                                            "; Date : " + inClk_Date +
                                                            "; Time : " + inClk_Time +
                                                            "; PunchType : " + inPunchType +
                                                            "; Error : " + ex.ToString());
                throw ex;
            }
        }


        /// <summary>
        /// Insert in or out details into the clock details.
        /// </summary>
        public void InsertInAndOutDetails(string inClk_EmpId, string inClk_DeviceId, string inClk_Date, string inClk_Time,
                                            string inPunchType, string inClk_Remarks, string inClk_User, string inClk_Status,
                                            string Type, string PunchType_Remarks)
        {

            // Adds one new clock row. Type "I" or "O" says which side the punch fills, and
            // PunchType_Remarks is passed only on the out side through InsertOutDetails.
            try
            {
                // The company id comes from the shared field, so it must be set before each
                // insert; it is cleared below once the insert succeeds.
                SqlParameter parCompanyId = new SqlParameter("@gstrCompanyId", gstrCompanyId);
                SqlParameter parEmpId = new SqlParameter("@inClk_EmpId", inClk_EmpId);
                SqlParameter parDeviceId = new SqlParameter("@inClk_DeviceId", inClk_DeviceId);
                SqlParameter parDate = new SqlParameter("@inClk_Date", inClk_Date);
                SqlParameter parTime = new SqlParameter("@inClk_Time", inClk_Time);
                SqlParameter parPunchType = new SqlParameter("@inPunchType", inPunchType);
                // The clock date comes from the field gstrClockDate, not from a parameter, so
                // every insert is tagged with the current clock date.
                SqlParameter parClockDate = new SqlParameter("@gstrClockDate", gstrClockDate);
                SqlParameter parRemarks = new SqlParameter("@inClk_Remarks", inClk_Remarks);
                SqlParameter parUser = new SqlParameter("@inClk_User", inClk_User);
                SqlParameter parStatus = new SqlParameter("@inClk_Status", inClk_Status);
                SqlParameter parInOrOut = new SqlParameter("@Type", Type);
                SqlParameter parPunchTypeRemarks = new SqlParameter("@PunchType_Remarks", PunchType_Remarks);

                SqlParameter[] parAllInAndOut = {   parCompanyId,
                                                    parEmpId, 
                                                    parDeviceId,
                                                    parDate, 
                                                    parTime,
                                                    parPunchType,
                                                    parClockDate,
                                                    parRemarks,
                                                    parUser,
                                                    parStatus, 
                                                    parInOrOut,
                                                    parPunchTypeRemarks
                                                 };
                // Insertion is unconditional here. Callers first check for a duplicate or a row to
                // update.
                objDatafunction.ExecuteQueryUsingParameter(parAllInAndOut, "Proc_TA_InsertInAndOutPunchDetails");
                // Clearing the company id happens only after the procedure returns, so when an
                // insert throws, the id is left set.
                gstrCompanyId = string.Empty;
            }
            catch (Exception ex)
            {
                // The log records only the punch identity and type, without remarks, user or
                // status.
                WriteErrorToEventLog("CollectRawData", "InsertInAndOutDetails(SwipeCardNo: " + inClk_EmpId + ";DeviceID: " + inClk_DeviceId + ";Date: " + inClk_Date + ";Time: " + inClk_Time + ";PunchType: " + inPunchType + "); Error : " + ex.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// First it will check for the data.
        /// If no data exists it inserts the in details.
        /// If the data exists and its out data(i.e date and time) is updated,
        /// it checks for not mapped punches between the in and the out date and time.
        /// If such punches are present it inserts the in details, otherwise it updates the found record.
        /// </summary>
        public void InsertUpdateInDetails(string inClk_EmpId, string inClk_DeviceId, string inClk_Date, string inClk_Time,
                                        string inType, string inClk_Remarks, string inClk_User, string inClk_Status,
                                        string inOutDeviceId)
        {
            // Decides whether an in punch updates an existing row found for the paired out device
            // or is inserted as a new row.
            DataTable dtDataFromInLine = new DataTable();
            string strOutDate = string.Empty;
            string strOutTime = string.Empty;
            string strOutDeviceId = string.Empty;
            string strTime = string.Empty;
            string strPunchType = string.Empty;
            // strInsert is a "Y"/"N" flag so that both the empty-table case and the non-mapped
            // case lead to the single insert below.
            string strInsert = "N";
            try
            {
                // The punch type is passed through unchanged; it is not mapped here.
                strPunchType = inType;
                // An empty paired device id skips all work, as in ReplaceInDetails.
                if (inOutDeviceId != string.Empty)
                {
                    // The date is used as given. ReplaceInDetails passes it already normalised
                    // with CI, then the time follows after a space.
                    strTime = inClk_Date + " " + inClk_Time;
                    dtDataFromInLine = CheckingDataAlreadyExists(inClk_EmpId,
                                                                inOutDeviceId, strTime,
                                                                gstrClockDate, "I");
                    // No row was found for this employee, device and time, so the in punch becomes
                    // a new row.
                    if (dtDataFromInLine.Rows.Count == 0)
                        strInsert = "Y";
                    else if (dtDataFromInLine.Rows[0]["Clk_OutDate"] != System.DBNull.Value
                        && dtDataFromInLine.Rows[0]["Clk_OutTime"] != System.DBNull.Value
                        && System.Convert.ToString(dtDataFromInLine.Rows[0]["Clk_OutDate"]) != string.Empty
                        && System.Convert.ToString(dtDataFromInLine.Rows[0]["Clk_OutTime"]) != string.Empty)
                    {
                        // The found row already has its out side. Its out date and time are
                        // rebuilt here as short date and long time strings for the range check.
                        strOutDate = DateTime.Parse(System.Convert.ToString(dtDataFromInLine.Rows[0]["Clk_OutDate"]), CI).ToShortDateString();
                        strOutTime = DateTime.Parse(System.Convert.ToString(dtDataFromInLine.Rows[0]["Clk_OutTime"]), CI).ToLongTimeString();
                        DataTable dtNonMapped = new DataTable();
                        // The check covers the range from the new in time to the row's out time.
                        // For example, an in at 08:00 against an out at 17:00 counts not-mapped in
                        // punches between them.
                        dtNonMapped = CheckingAnyNonMappedDataExists(strTime, strOutDate + " " + strOutTime,
                                                                    inClk_EmpId, "I");
                        // Row 0's RecordCount is read without checking that a row came back. If
                        // the procedure returns none, the index throws, and the error is logged
                        // and rethrown.
                        if (System.Convert.ToInt32(dtNonMapped.Rows[0]["RecordCount"]) > 0)
                            strInsert = "Y";
                        else
                            UpdateInAndOutDetailsIntoClockDetails(inClk_DeviceId, inClk_Date, inClk_Time, strPunchType, inClk_Remarks,
                                                                inClk_User, gstrClockDate, inClk_Status,
                                                                System.Convert.ToString(dtDataFromInLine.Rows[0]["Clk_Id"]), "I", 0, "");

                    }

                    // A row that exists but has no out date or time leaves strInsert as "N", so in
                    // that case the punch is neither inserted nor used to update.
                    if (strInsert == "Y")
                        InsertInAndOutDetails(inClk_EmpId,
                                                inClk_DeviceId,
                                                DateTime.Parse(inClk_Date, CI).ToShortDateString(), inClk_Time,
                                                strPunchType, inClk_Remarks, inClk_User, inClk_Status,
                                                "I", "");


                }
            }
            catch (Exception ex)
            {
                // The log also records the paired device id, so the in-side lookup can be traced.
                WriteErrorToEventLog("CollectRawData", "InsertUpdateInDetails ; SwipeCardNo : " + inClk_EmpId + " ; DeviceID : " + inClk_DeviceId + "; Date : " + inClk_Date + "; Time : " + inClk_Time + "; Type : " + inType + "; OutDeviceId : " + inOutDeviceId + "; Error : " + ex.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// It checks the presence of data if exists it gets the required data if not returns an empty table
        /// </summary>
        public DataTable CheckingDataAlreadyExists(string inClk_EmpId, string strInDeviceId, string strOutDateTime, string gstrClockDate, string Type)
        {
            // Reads the row that could pair with a punch. Type "I" or "O" tells the procedure
            // which side is being filled.
            DataTable dtAlreadyExists = new DataTable();
            try
            {

                // As in GettingNonMappedData, the device argument goes to @strOutDeviceId and the
                // date-time to @strInDateTime for both directions.
                SqlParameter parEmpNo = new SqlParameter("@inClk_EmpId", inClk_EmpId);
                SqlParameter parOutDeviceId = new SqlParameter("@strOutDeviceId", strInDeviceId);
                SqlParameter parInDateTime = new SqlParameter("@strInDateTime", strOutDateTime);
                SqlParameter parClockDate = new SqlParameter("@gstrClockDate", gstrClockDate);
                SqlParameter parType = new SqlParameter("@Type", Type);

                // The in side passes gstrClockDate as stored, and the out side passes it reparsed
                // with CI as a short date.
                SqlParameter[] paroAlreadyExists = { parEmpNo, parOutDeviceId, parInDateTime, parClockDate, parType };
                // A failure is logged and rethrown, so InsertUpdateInDetails and
                // InsertUpdateOutDetails do not read it as "no row" and insert a new line.
                dtAlreadyExists = objDatafunction.GettingDatasetUsingParameter(paroAlreadyExists, "Proc_TA_CheckingDataExistsAlready");
            }
            catch (Exception ex)
            {
                WriteErrorToEventLog("CollectRawData", "CheckingDataAlreadyExists(Type:" + Type + ";SwipeCardNo:" + inClk_EmpId + ";DeviceID: " + strInDeviceId + ";Date: " + gstrClockDate + ";Time: " + strOutDateTime + ");Error : " + ex.ToString());
                throw ex;
            }
            // Callers read only row 0 of this table.
            return dtAlreadyExists;
        }

        /// <summary>
        /// This method checks whether any not mapped punch exists between InDateTime and OutDateTime
        /// </summary>
        public DataTable CheckingAnyNonMappedDataExists(string strInDateTime, string strOutDateTime, string inClk_EmpId, string Type)
        {
            // Counts not-mapped punches between two date-times. Callers read the RecordCount
            // column of the first row.
            DataTable dtNonMappedData = new DataTable();
            try
            {

                // Both bounds are strings built by the callers from a short date, a space and a
                // time.
                SqlParameter parInDateTime = new SqlParameter("@strInDateTime", strInDateTime);
                SqlParameter parOutDateTime = new SqlParameter("@strOutDateTime", strOutDateTime);
                SqlParameter parEmpNo = new SqlParameter("@inClk_EmpId", inClk_EmpId);
                SqlParameter parType = new SqlParameter("@Type", Type);

                SqlParameter[] paroNonMappedData = { parInDateTime, parOutDateTime, parEmpNo, parType };
                // The procedure name says In, but Type still goes along with it and the out side
                // calls it with "O".
                dtNonMappedData = objDatafunction.GettingDatasetUsingParameter(paroNonMappedData, "Proc_TA_CheckingAnyNonMappedInDataExists");
            }
            catch (Exception ex)
            {
                WriteErrorToEventLog("CollectRawData", "CheckingAnyNonMappedDataExists(Type: " + Type + ";SwipeCardNo: " + inClk_EmpId + ";InDateTime: " + strInDateTime + ";OutDateTime: " + strOutDateTime + ");Error : " + ex.ToString());
                // Rethrown, so callers abort instead of reading a failed
                // count as zero. The logged ex.ToString() keeps the original trace.
                throw ex;
            }
            // A RecordCount above zero makes the InsertUpdate methods insert a new row rather than
            // overwrite the found one.
            return dtNonMappedData;
        }
        /// <summary>
        /// It looks for a not mapped record on the equivalent device.
        /// If found, it updates that record with these out details and inserts the earlier out details again.
        /// If not found, it passes the punch on to InsertUpdateOutDetails.
        /// </summary>
        public void ReplaceOutDetails(string inClk_EmpId, string inClk_DeviceId, string inClk_Date, string inClk_Time, string inClk_Type, string inClk_Remarks, string inClk_User, string inClk_Status)
        {
            // Mirrors ReplaceInDetails for an out punch, but also carries the punch-type remarks
            // ids through the shared fields.
            string strInDeviceId = string.Empty;
            string strOutDeviceId = string.Empty;
            DataTable dtDatafromClockdetails;
            string strOutPunchType = string.Empty;
            string strOutDateTime = string.Empty;
            try
            {
                // The letter "O" asks for the in device paired with this out device.
                strInDeviceId = GetEquivalentDeviceId(inClk_DeviceId, "O");
                // An empty paired device id means the out punch is skipped silently.
                if (strInDeviceId != string.Empty)
                {
                    // Unlike ReplaceInDetails, the date is first reparsed with CI and reformatted
                    // before the time is added.
                    strOutDateTime = DateTime.Parse(inClk_Date, CI).ToShortDateString() + " " + inClk_Time;
                    // For the out direction, this returns not-mapped rows whose out side is on the
                    // paired device.
                    dtDatafromClockdetails = GettingNonMappedData(inClk_EmpId, strInDeviceId, strOutDateTime, "O");
                    // Only the first returned row is used.
                    if (dtDatafromClockdetails.Rows.Count > 0)
                    {

                        string strEmpId = string.Empty;
                        string strOutDeviceId1 = string.Empty;
                        string strOutDate = string.Empty;
                        string strOutTime = string.Empty;
                        string strInPunchType = string.Empty;
                        string strInRemarks = string.Empty;

                        // Each column is copied only when it is neither DBNull nor empty.
                        if (dtDatafromClockdetails.Rows[0]["Clk_EmpId"] != System.DBNull.Value && System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_EmpId"]) != string.Empty)
                            strEmpId = System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_EmpId"]);

                        if (dtDatafromClockdetails.Rows[0]["Clk_OutDeviceId"] != System.DBNull.Value && System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_OutDeviceId"]) != string.Empty)
                            strOutDeviceId1 = System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_OutDeviceId"]);

                        // The date is parsed with CI and reformatted as a short date, and the time
                        // below is kept as a long time string with seconds.
                        if (dtDatafromClockdetails.Rows[0]["Clk_OutDate"] != System.DBNull.Value && System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_OutDate"]) != string.Empty)
                            strOutDate = DateTime.Parse(System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_OutDate"]), CI).ToShortDateString();

                        if (dtDatafromClockdetails.Rows[0]["Clk_OutTime"] != System.DBNull.Value && System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_OutTime"]) != string.Empty)
                            strOutTime = DateTime.Parse(System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_OutTime"]), CI).ToLongTimeString();

                        // This writes a class field, not a local. InsertOutDetails reads it first,
                        // so the displaced punch is inserted again with this row's remarks id;
                        // when the column is empty the field keeps its previous value.
                        if (dtDatafromClockdetails.Rows[0]["PunchType_Remarks"] != System.DBNull.Value && System.Convert.ToString(dtDatafromClockdetails.Rows[0]["PunchType_Remarks"]) != string.Empty)
                            strOldPunchTypeRemarksId = System.Convert.ToString(dtDatafromClockdetails.Rows[0]["PunchType_Remarks"]);

                        if (dtDatafromClockdetails.Rows[0]["Clk_Remarks"] != System.DBNull.Value && System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_Remarks"]) != string.Empty)
                            strInRemarks = System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_Remarks"]);

                        // Missing any of these four values stops the replace, and the current
                        // punch is then neither written nor reported.
                        if (strEmpId != string.Empty
                            && strOutDeviceId1 != string.Empty
                            && strOutDate != string.Empty
                            && strOutTime != string.Empty)
                        {
                            // The empty clock date and the current RecordFromClockdetails and
                            // strPunchTypeRemarksId field values go to the update of the found
                            // row.
                            UpdateInAndOutDetailsIntoClockDetails(inClk_DeviceId, inClk_Date, inClk_Time, inClk_Type, inClk_Remarks,
                                                                    inClk_User, string.Empty, inClk_Status,
                                                                    System.Convert.ToString(dtDatafromClockdetails.Rows[0]["Clk_Id"]), "O",
                                                                    RecordFromClockdetails,strPunchTypeRemarksId);

                            // This remarks id has now been written to the found row. Clearing it
                            // means InsertOutDetails takes the old row's id, or nothing, instead
                            // of reusing it.
                            strPunchTypeRemarksId = string.Empty;

                            // The displaced punch is inserted again with the found row's employee,
                            // device, date and time, but with the current punch's type, remarks,
                            // user and status.
                            InsertOutDetails(strEmpId, strOutDeviceId1,
                                                DateTime.Parse(strOutDate, CI).ToShortDateString(), strOutTime,
                                                inClk_Type, inClk_Remarks,
                                                inClk_User, inClk_Status);
                        }
                    }
                    //If the Outline does not exists then internally call out process

                    else
                    {
                        // With no not-mapped row, the out punch goes through the normal pairing
                        // logic, along with the paired in device id.
                        InsertUpdateOutDetails(inClk_EmpId, inClk_DeviceId, DateTime.Parse(inClk_Date, CI).ToShortDateString(),
                                             inClk_Time,
                                             inClk_Type, inClk_Remarks, inClk_User,
                                             inClk_Status, strInDeviceId);
                    }
                }
            }
            catch (Exception ex)
            {
                // The logged date is the raw argument, not the CI-normalised string used in the
                // lookup.
                WriteErrorToEventLog("CollectRawData", "ReplaceOutDetails ; SwipeCardNo : " + inClk_EmpId + "; DeviceID : " + inClk_DeviceId + "; Date : " + inClk_Date + "; Time : " + inClk_Time + "; Type : " + inClk_Type + "; Error : " + ex.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// Insert out details into the clock details.
        /// </summary>
        public void InsertOutDetails(string inClk_EmpId, string inClk_DeviceId, string inClk_Date, string inClk_Time, string inType, string inClk_Remarks, string inClk_User, string inClk_Status)
        {
            // Picks the remarks id for the new out row, then inserts it and clears the shared
            // punch state.
            string strpunchtyperemarks = "";
            try
            {
                // An id read by ReplaceOutDetails wins. For example, with the old id "5" and the
                // current id "7", the row gets "5".
                if (strOldPunchTypeRemarksId != string.Empty)
                {
                    strpunchtyperemarks = strOldPunchTypeRemarksId;
                }
                else if (RecordFromClockdetails != 0)
                {
                    // When no old id is set, the current id is used only if RecordFromClockdetails
                    // is nonzero; with a zero flag the row gets an empty remarks id.
                    strpunchtyperemarks = strPunchTypeRemarksId;
                }
                else
                {
                    strpunchtyperemarks = "";
                }
                // The insert uses Type "O".
                InsertInAndOutDetails(inClk_EmpId, inClk_DeviceId, inClk_Date, inClk_Time, inType, inClk_Remarks,
                                        inClk_User, inClk_Status, "O", strpunchtyperemarks);
                // The company id, both remarks ids and the record flag are reset here, and before
                // each punch after a failed insert, so they never carry over to the next punch.
                gstrCompanyId = string.Empty;
                // These resets run only when the insert returns without throwing.
                strPunchTypeRemarksId = string.Empty;
                strOldPunchTypeRemarksId = string.Empty;
                RecordFromClockdetails = 0;
            }
            catch (Exception ex)
            {
                // The log records the remarks id that was chosen, which helps trace which of the
                // three sources was used.
                WriteErrorToEventLog("CollectRawData", "InsertOutDetails(PunchType_Remarks: " + strpunchtyperemarks + ";Clk_Status: " + inClk_Status + ";Clk_User: " + inClk_User + ";Clk_Remarks: " + inClk_Remarks + ";SwipeCardNo: " + inClk_EmpId + ";DeviceID: " + inClk_DeviceId + ";Date: " + inClk_Date + ";Time: " + inClk_Time + ";Type: " + inType + ";)Error : " + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// First it will check for the data.
        /// If no data exists it inserts the out details.
        /// If the data exists and its in data(i.e date and time) is updated,
        /// it checks for not mapped punches between the in and the out date and time.
        /// If such punches are present it inserts the out details, otherwise it updates the found record.
        /// </summary>
        public void InsertUpdateOutDetails(string inClk_EmpId, string inClk_DeviceId, string inClk_Date, string inClk_Time,
                                            string inType, string inClk_Remarks, string inClk_User, string inClk_Status,
                                            string inInDeviceId)
        {
            // Decides whether an out punch updates an existing row found for the paired in device
            // or is inserted as a new row.
            DataTable dtDataFromOutLine = new DataTable();
            string strInDate = string.Empty;
            string strInTime = string.Empty;
            string strInDeviceId = string.Empty;
            string strPunchType = string.Empty;
            string strTime = string.Empty;
            // The "Y"/"N" flag joins the no-row case and the non-mapped case into one insert
            // below.
            string strInsert = "N";
            try
            {
                strPunchType = inType;
                // This is the in device paired with the punch's own device, from
                // ReplaceOutDetails. The empty check follows.
                strInDeviceId = inInDeviceId;
                // An empty paired device id leaves the punch unprocessed.
                if (strInDeviceId != string.Empty)
                {
                    // The punch date and gstrClockDate are both normalised through CI. An empty or
                    // unparsable gstrClockDate throws here, and the failure is logged and passed on.
                    strTime = DateTime.Parse(inClk_Date, CI).ToShortDateString() + " " + inClk_Time;
                    // The lookup uses the out direction, the normalised punch date-time and the
                    // normalised clock date.
                    dtDataFromOutLine = CheckingDataAlreadyExists(inClk_EmpId,strInDeviceId, strTime,DateTime.Parse(gstrClockDate, CI).ToShortDateString(),"O");
                    // No matching row, so the out punch becomes a new row through
                    // InsertOutDetails, which also picks the remarks id.
                    if (dtDataFromOutLine.Rows.Count == 0)
                        strInsert = "Y";

                    else if (dtDataFromOutLine.Rows[0]["Clk_InDate"] != System.DBNull.Value
                        && dtDataFromOutLine.Rows[0]["Clk_InTime"] != System.DBNull.Value
                        && System.Convert.ToString(dtDataFromOutLine.Rows[0]["Clk_InDate"]) != string.Empty
                        && System.Convert.ToString(dtDataFromOutLine.Rows[0]["Clk_InTime"]) != string.Empty)
                    {
                        // The row already has its in side, so its in date and time become the
                        // lower bound of the range check.
                        strInDate = DateTime.Parse(System.Convert.ToString(dtDataFromOutLine.Rows[0]["Clk_InDate"]), CI).ToShortDateString();
                        strInTime = DateTime.Parse(System.Convert.ToString(dtDataFromOutLine.Rows[0]["Clk_InTime"]), CI).ToLongTimeString();
                        DataTable dtNonMapped = new DataTable();
                        // The bounds run from the row's in time to the new out time, the reverse
                        // of the in side, where the new punch is the lower bound.
                        dtNonMapped = CheckingAnyNonMappedDataExists(strInDate + " " + strInTime, strTime,
                                                                    inClk_EmpId, "O");
                        // As on the in side, row 0 must exist. A count above zero means another
                        // not-mapped punch lies inside the range, so a new row is inserted
                        // instead.
                        if (System.Convert.ToInt32(dtNonMapped.Rows[0]["RecordCount"]) > 0)
                            strInsert = "Y";
                        else
                        {
                            // Overwrites the found row's out side with the current record flag and
                            // remarks id. This path does not reset the shared fields; only
                            // InsertOutDetails does that.
                            UpdateInAndOutDetailsIntoClockDetails(inClk_DeviceId, DateTime.Parse(inClk_Date, CI).ToShortDateString(), inClk_Time, strPunchType
                                                                    , inClk_Remarks,
                                                                 inClk_User, string.Empty, inClk_Status,
                                                                 System.Convert.ToString(dtDataFromOutLine.Rows[0]["Clk_Id"]), "O",
                                                                 RecordFromClockdetails, strPunchTypeRemarksId);
                        }
                    }
                    // A row that exists but has no in date or time leaves strInsert "N", so the
                    // punch is neither inserted nor used to update.
                    if (strInsert == "Y")
                        InsertOutDetails(inClk_EmpId, inClk_DeviceId,
                                DateTime.Parse(inClk_Date, CI).ToShortDateString(), inClk_Time,
                                strPunchType, inClk_Remarks,
                                inClk_User, inClk_Status);

                }
            }
            catch (Exception ex)
            {
                // The log records the paired in device id as well as the punch details.
                WriteErrorToEventLog("CollectRawData", "InsertUpdateOutDetails(SwipeCardNo: " + inClk_EmpId + ";DeviceID: " + inClk_DeviceId + ";Date: " + inClk_Date + ";Time: " + inClk_Time + ";Type: " + inType + ";InDeviceId: " + inInDeviceId + ");Error : " + ex.ToString());
                throw ex;
            }
        }
        #endregion

        #region -----------Mapping Corresponding Punches--------------
        /// <summary>
        /// This method will search for corresponding data and maps them.
        /// </summary>
        public void MappingPunches(string inClk_EmpId,
                                    string inClk_DeviceId,
                                    string inClk_Date,
                                    string inClk_Time,
                                    string inClk_Type,
                                    string clk_date)
        {
            // Passes one punch to a procedure that pairs it with its corresponding punch.
            try
            {


                // The names say in-or-out because the same device, date, time and type parameters
                // serve either direction.
                SqlParameter parSwipeCardNo = new SqlParameter("@clk_empid", inClk_EmpId);
                SqlParameter parInOrOutDeviceId = new SqlParameter("@clk_InOrOutDeviceId", inClk_DeviceId);
                SqlParameter parInOrOutDate = new SqlParameter("@clk_InOrOutDate", inClk_Date);
                SqlParameter parInOrOutTime = new SqlParameter("@clk_InOrOutTime", inClk_Time);
                SqlParameter parInOrOutPunchType = new SqlParameter("@clk_InOrOutPunchType", inClk_Type);
                SqlParameter parClockDate = new SqlParameter("@clk_date", clk_date);

                SqlParameter[] paroDetails = { parSwipeCardNo, parInOrOutDeviceId, parInOrOutDate, parInOrOutTime, parInOrOutPunchType,parClockDate };
                // Nothing is returned; the result exists only in the database.
                objDatafunction.ExecuteQueryUsingParameter(paroDetails, "Proc_Ta_MappingCorrespondingPunches");
            }
            catch (Exception ex)
            {
                // Unlike the other methods, only ex.Message is logged, and the exception is not
                // rethrown, so the caller continues as if the mapping had succeeded.
                WriteErrorToEventLog("CollectRawData", "MappingPunches(Empid:" + inClk_EmpId + ";InOrOutDeviceId:" + inClk_DeviceId + ";Clk_Date:" + inClk_Date + ";Clk_Time:" + inClk_Time + ";Clk_Type:" + inClk_Type + ";Clk_Date:" + clk_date + ");\r\n" + ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// Update ClockDate
        /// </summary>
        public void UpdateClockDate(string inClk_EmpId, string inClk_DeviceId, string inClk_Date, string inClk_Time, string inClk_Type, Boolean inShiftType, string strClk_Status, string clockAddress, string latitude, string longitude)
        {

            // Entry point for one raw punch. It decides the punch's in/out letter and whether a
            // shift applies, then routes the punch.
            string strPunchType = string.Empty;
            string strEquPunchType = string.Empty;
            try
            {
                // GetPunchType derives the punch-type name from the device and the raw type; that
                // name feeds the lookup below.
                strPunchType = GetPunchType(inClk_DeviceId, inClk_Type);
                // The "T" form gives only the letter, "I" or "O". An unrecognised name gives an
                // empty letter, which is passed on as it is.
                strEquPunchType = GetEquivalentPunchType(strPunchType, "T");
                // The shift id is stored in the field gintShiftId, not a local, and looked up by
                // the field gstrClockDate and the punch time.
                gintShiftId = GetShiftId(inClk_EmpId, gstrClockDate, inClk_Time);
                // The value -1 sends the punch to WeeklyOffProcess. Any other value sends it to
                // ClockProcess with the clock date from gstrClockDate.
                if (gintShiftId != -1)
                {
                    // A non-shift punch is processed once, in the direction its type maps to.
                    if (!inShiftType)
                    {
                        ClockProcess(inClk_EmpId, inClk_DeviceId, gstrClockDate, inClk_Time, strPunchType, strEquPunchType, clockAddress, latitude, longitude);
                    }
                    else
                    {
                        // A shift-type punch is processed twice, first as "I" and then as "O",
                        // with the same time, device and location, whatever its own letter is.
                        ClockProcess(inClk_EmpId, inClk_DeviceId, gstrClockDate, inClk_Time, strPunchType, "I", clockAddress, latitude, longitude);
                        ClockProcess(inClk_EmpId, inClk_DeviceId, gstrClockDate, inClk_Time, strPunchType, "O", clockAddress, latitude, longitude);
                    }

                }
                else
                {
                    // This branch passes the punch's own date, inClk_Date, instead of
                    // gstrClockDate.
                    if (!inShiftType)
                        WeeklyOffProcess(inClk_EmpId, inClk_Date, inClk_Time, strEquPunchType, clockAddress, latitude, longitude);
                    else
                    {
                        // As above, the shift-type punch is handled as both an in and an out on
                        // the weekly-off path.
                        WeeklyOffProcess(inClk_EmpId, inClk_Date, inClk_Time, "I", clockAddress, latitude, longitude);
                        WeeklyOffProcess(inClk_EmpId, inClk_Date, inClk_Time, "O", clockAddress, latitude, longitude);
                    }
                }
            }
            catch (Exception ex)
            {
                // The log keeps the raw arguments. The derived punch type and shift id are not
                // included.
                WriteErrorToEventLog("CollectRawData", "UpdateClockDate(SwipeCardNo: " + inClk_EmpId + ";DeviceID: " + inClk_DeviceId + ";Date: " + inClk_Date + ";Time: " + inClk_Time + ";Type: " + inClk_Type + ");Error : " + ex.ToString());

                // Rethrown after logging, so the caller sees the failure, as in the replace and
                // insert methods.
                throw ex;
            }
        }
    }
}
