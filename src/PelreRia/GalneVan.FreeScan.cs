#region Calling Namespaces
using System;
using System.Data;
using System.Data.SqlClient;
using System.ServiceProcess;
#endregion
namespace PelreRia
{
    public partial class GalneVan : ServiceBase
    {
        #region Functions
        /* Function Name : MoveInOutDetails
           Parameters    : inClk_EmpId - Employee ID
                           inClk_DeviceId - Device Code
                           inClk_Date - Date to Insert
                           inClk_Time - Time to Insert
                           inClk_Remarks - Remarks
                           inClk_User - User Name
                           inClk_Status - Status
            Description  : This Function is called whenever insert need to be validated
        */
        public int MoveInOutDetails(string inClk_EmpId, string inClk_DeviceId, string inClk_Date, string inClk_Time, string inClk_Remarks, string inClk_User, string inClk_Status)
        {
            DataTable dt = new DataTable();
            DataTable dtTemp = new DataTable();
            DataTable dtInPunch = new DataTable();
            DataTable dtDefaultPunches = new DataTable();
            string strOutDateTime = string.Empty;
            string strInDateTime = inClk_Date + " " + inClk_Time; //12/24/2013 11:00:10 AM ;
            SqlParameter[] sqlPara;
            try
            {
                try
                {
                    //Calling Stored Procedure CheckingInAndOutTimeLiesBwAnyExistingData to check whether Punch Lies between In and Out Shifts
                    sqlPara = new SqlParameter[3] { new SqlParameter("@inClk_EmpId", inClk_EmpId), new SqlParameter("@gstrClockDate", gstrClockDate), new SqlParameter("@strDateTime", strInDateTime) };
                    // All three lookups reuse the same parameter array and are tried in this
                    // order. A failed lookup reaches the caller, so the punch is tried again.
                    dt = objDatafunction.GettingDatasetUsingParameter(sqlPara, "Proc_TA_CheckingInAndOutTimeLiesBwAnyExistingData");
                    dtTemp = objDatafunction.GettingDatasetUsingParameter(sqlPara, "Proc_TA_CheckingInAndOutTimeLiesBwAnyExistingData1");
                    dtInPunch = objDatafunction.GettingDatasetUsingParameter(sqlPara, "Proc_TA_CheckingInAndOutTimeLiesBwAnyExistingData2");
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                // The checks run in a fixed order: a matching record first, then an exactly
                // two-row bracket, then the first In punch. Only the first branch that matches
                // runs.
                if (dt.Rows.Count > 0)
                {
                    //Execute Replace Punches 
                    ReplaceInOutDetails(Convert.ToInt32(dt.Rows[0]["Clk_Id"]), "O", inClk_EmpId, inClk_DeviceId, inClk_Date, inClk_Time, inClk_Remarks, inClk_User, inClk_Status, "N");
                    //Return Integer Value as 1 to Indicate punches are already Present
                    return 1;
                }
                else if (dtTemp.Rows.Count == 2)
                {
                    // If row 0's Type is neither "Out" nor "In", this stays 0 and strOutDateTime
                    // stays empty, and both are passed on as they are.
                    int intChkId = 0;
                    // The two rows can come in either order. When row 0 is the Out, the record to
                    // replace is row 1, and the boundary time is row 0's PunchDateTime. When row 0
                    // is the In, it is the other way round.
                    if (Convert.ToString(dtTemp.Rows[0]["Type"]) == "Out")
                    {
                        intChkId = Convert.ToInt32(dtTemp.Rows[1]["Clk_Id"]);
                        strOutDateTime = Convert.ToString(dtTemp.Rows[0]["PunchDateTime"]);
                    }
                    else if (Convert.ToString(dtTemp.Rows[0]["Type"]) == "In")
                    {
                        intChkId = Convert.ToInt32(dtTemp.Rows[0]["Clk_Id"]);
                        strOutDateTime = Convert.ToString(dtTemp.Rows[1]["PunchDateTime"]);
                    }
                    DataTable dtIncompleteFlagTemp = new DataTable();
                    string strIsDataAvailableInBtnTime = "N";
                    sqlPara = new SqlParameter[2] { new SqlParameter("@inClk_EmpId", inClk_EmpId), new SqlParameter("@strOutDateTime", strOutDateTime) };
                    // This counts the employee's punches against strOutDateTime. Any count above 0
                    // means other data lies in the gap, so a plain replace would overwrite it.
                    dtIncompleteFlagTemp = objDatafunction.GettingDatasetUsingParameter(sqlPara, "Proc_Ta_CountTotInAndOutPunches");
                    if (dtIncompleteFlagTemp.Rows.Count > 0)
                    {
                        // A null or empty Count is treated like zero and leaves the flag at "N".
                        if (dtIncompleteFlagTemp.Rows[0]["Count"] != DBNull.Value && Convert.ToString(dtIncompleteFlagTemp.Rows[0]["Count"]) != string.Empty)
                        {
                            if (Convert.ToInt32(dtIncompleteFlagTemp.Rows[0]["Count"]) > 0)
                            {
                                strIsDataAvailableInBtnTime = "Y";
                            }
                        }
                    }
                    // With nothing in between, the In of the bracketing record is replaced
                    // directly and no update is tried.
                    if (strIsDataAvailableInBtnTime == "N")
                    {
                        //Execute Replace Punches 
                        ReplaceInOutDetails(intChkId, "I", inClk_EmpId, inClk_DeviceId, inClk_Date, inClk_Time, inClk_Remarks, inClk_User, inClk_Status, "N");
                        return 1;
                    }
                    // UpdateInOutDetails returns 0 only for this caller name, and only when it
                    // found no record to fill and would otherwise add a free scan. In that case
                    // the bracketing In is replaced instead.
                    if (UpdateInOutDetails(inClk_EmpId, inClk_DeviceId, inClk_Date, inClk_Time, inClk_Remarks, inClk_User, inClk_Status, "MoveInOutDetails") == 0)
                    {
                        //Execute Replace Punches 
                        ReplaceInOutDetails(intChkId, "I", inClk_EmpId, inClk_DeviceId, inClk_Date, inClk_Time, inClk_Remarks, inClk_User, inClk_Status, "N");
                    }
                    //Return Integer Value as 1 to Indicate punches are already Present
                    return 1;
                }
                else if (dtInPunch.Rows.Count > 0)
                {
                    // A null InDateTime skips all handling, and the punch is left to the caller.
                    if (dtInPunch.Rows[0]["InDateTime"] != DBNull.Value)
                    {
                        // Only a punch earlier than the employee's first In is handled here. A
                        // later punch returns 0.
                        if (DateTime.Parse(strInDateTime, CI) < DateTime.Parse(Convert.ToString(dtInPunch.Rows[0]["InDateTime"]), CI))
                        {
                            sqlPara = new SqlParameter[2] { new SqlParameter("@inClk_EmpId", inClk_EmpId), new SqlParameter("@strDateTime", strInDateTime) };
                            dtDefaultPunches = objDatafunction.GettingDatasetUsingParameter(sqlPara, "Proc_TA_CheckingInAndOutTimeLiesBwAnyExistingData3");
                            if (dtDefaultPunches.Rows.Count == 2)
                            {
                                string strIsDataAvailableInOutTime = "N";
                                // Only the first row whose Type is "F" is checked. If row 0 is
                                // "F", row 1 is never looked at.
                                if (Convert.ToString(dtDefaultPunches.Rows[0]["Type"]) == "F")
                                {
                                    // An "F" record with no Out date is still open. This flag then
                                    // routes the punch through the update path instead of a direct
                                    // replace.
                                    if (dtDefaultPunches.Rows[0]["Clk_OutDate"] == DBNull.Value || Convert.ToString(dtDefaultPunches.Rows[0]["Clk_OutDate"]) == string.Empty)
                                    {
                                        strIsDataAvailableInOutTime = "Y";
                                    }
                                }
                                else if (Convert.ToString(dtDefaultPunches.Rows[1]["Type"]) == "F")
                                {
                                    if (dtDefaultPunches.Rows[1]["Clk_OutDate"] == DBNull.Value || Convert.ToString(dtDefaultPunches.Rows[1]["Clk_OutDate"]) == string.Empty)
                                    {
                                        strIsDataAvailableInOutTime = "Y";
                                    }
                                }
                                if (strIsDataAvailableInOutTime == "N")
                                {
                                    ReplaceInOutDetails(Convert.ToInt32(dtInPunch.Rows[0]["Clk_Id"]), "I", inClk_EmpId, inClk_DeviceId, inClk_Date, inClk_Time, inClk_Remarks, inClk_User, inClk_Status, "N");
                                    return 1;
                                }
                                //Execute Replace Punches 
                                if (UpdateInOutDetails(inClk_EmpId, inClk_DeviceId, inClk_Date, inClk_Time, inClk_Remarks, inClk_User, inClk_Status, "MoveInOutDetails") == 0)
                                {
                                    ReplaceInOutDetails(Convert.ToInt32(dtInPunch.Rows[0]["Clk_Id"]), "I", inClk_EmpId, inClk_DeviceId, inClk_Date, inClk_Time, inClk_Remarks, inClk_User, inClk_Status, "N");
                                }
                                return 1;
                            }
                            else if (dtDefaultPunches.Rows.Count == 1)
                            {
                                //Execute Replace Punches 
                                ReplaceInOutDetails(Convert.ToInt32(dtInPunch.Rows[0]["Clk_Id"]), "I", inClk_EmpId, inClk_DeviceId, inClk_Date, inClk_Time, inClk_Remarks, inClk_User, inClk_Status, "N");
                                return 1;
                            }
                            // The nested returns of 0 all mean the punch could not be placed
                            // against existing records.
                            return 0;
                        }
                        return 0;
                    }
                    return 0;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /* Function Name : ReplaceInOutDetails
           Parameters    : inClk_Id - Clock Id
                           inPunchType - Punch Type
                           inClk_EmpId - Employee ID
                           inClk_DeviceId - Device Code
                           inClk_Date - Date to Insert
                           inClk_Time - Time to Insert
                           inClk_Remarks - Remarks
                           inClk_User - User Name
                           inClk_Status - Status
                           strType - Intial Data
            Description  : This Function is called whenever Replace Punches need to be done
        */
        public void ReplaceInOutDetails(int inClk_Id, string inPunchType, string inClk_EmpId, string inClk_DeviceId, string inClk_Date, string inClk_Time, string inClk_Remarks, string inClk_User, string inClk_Status, string strType)
        {
            DataTable dtTemp = new DataTable();
            DataTable dtInAndOutTimes = new DataTable();
            string strAllowPunchForFreehandEntryPunches = "N";
            SqlParameter[] sqlPara;
            try
            {
                //Calling Stored Procedure GetInAndOutPunchDetails to get details about the matched record to replace it
                sqlPara = new SqlParameter[2] { new SqlParameter("@inClk_Id", inClk_Id), new SqlParameter("@Type", inPunchType) };
                // Any punch type other than "O" or "I" does nothing and returns quietly.
                if (inPunchType == "O")
                {
                    // The lookup uses only the clock id and the type. The employee id passed in is
                    // not part of the query.
                    dtInAndOutTimes = objDatafunction.GettingDatasetUsingParameter(sqlPara, "Proc_TA_GetInAndOutPunchDetails");
                    //Logic for only Out Replacement
                    if (dtInAndOutTimes.Rows.Count > 0) //If any one of the Time is Present to Replace
                    {
                        //Get Details about the Record to Hold it
                        string strOEmpId = string.Empty;
                        // Empty strings here mean the value was missing. In that case the replaced
                        // Out is dropped rather than moved.
                        string strOTerminalId = string.Empty;
                        string strODate = string.Empty;
                        string strOTime = string.Empty;
                        if (dtInAndOutTimes.Rows[0]["Clk_EmpId"] != DBNull.Value && Convert.ToString(dtInAndOutTimes.Rows[0]["Clk_EmpId"]) != string.Empty)
                        {
                            strOEmpId = Convert.ToString(dtInAndOutTimes.Rows[0]["Clk_EmpId"]);
                        }
                        if (dtInAndOutTimes.Rows[0]["Clk_OutDeviceId"] != DBNull.Value && Convert.ToString(dtInAndOutTimes.Rows[0]["Clk_OutDeviceId"]) != string.Empty)
                        {
                            strOTerminalId = Convert.ToString(dtInAndOutTimes.Rows[0]["Clk_OutDeviceId"]);
                        }
                        if (dtInAndOutTimes.Rows[0]["Clk_OutDate"] != DBNull.Value && Convert.ToString(dtInAndOutTimes.Rows[0]["Clk_OutDate"]) != string.Empty)
                        {
                            // The short date is built in the current culture, and later code
                            // parses it again with CI. The two formats must agree for that parse
                            // to succeed.
                            strODate = DateTime.Parse(Convert.ToString(dtInAndOutTimes.Rows[0]["Clk_OutDate"]), CI).ToShortDateString();
                        }
                        if (dtInAndOutTimes.Rows[0]["Clk_OutTime"] != DBNull.Value && Convert.ToString(dtInAndOutTimes.Rows[0]["Clk_OutTime"]) != string.Empty)
                        {
                            strOTime = DateTime.Parse(Convert.ToString(dtInAndOutTimes.Rows[0]["Clk_OutTime"]), CI).ToLongTimeString();
                        }
                        if (dtInAndOutTimes.Rows[0]["Clk_Date"] != DBNull.Value && Convert.ToString(dtInAndOutTimes.Rows[0]["Clk_Date"]) != string.Empty)
                        {
                            DateTime dtDate = DateTime.Parse(Convert.ToString(dtInAndOutTimes.Rows[0]["Clk_Date"]), CI);
                        }

                        //Update IN or OUT Details
                        UpdateInAndOutDetailsIntoClockDetails(inClk_DeviceId, inClk_Date, inClk_Time, inPunchType, inClk_Remarks, inClk_User, "", inClk_Status, Convert.ToString(inClk_Id), "O", 0, "");

                        //Insert the Replaced Record into Clock Details by calling Insert Procedure 
                        if (strOEmpId != string.Empty && strOTerminalId != string.Empty && strODate != string.Empty && strOTime != string.Empty)
                        {
                            // The moved Out is rebuilt from the stored date and time, for example
                            // "12/24/2013" and "6:00:10 PM". It is then offered as an In to the
                            // next record.
                            string strIDateTimeTemp = strODate + " " + strOTime;
                            SqlParameter[] sqlPara1;
                            //Calling IN CHECKING PROCEDUR to Check, Whether the In is available or Not.
                            sqlPara1 = new SqlParameter[4] { new SqlParameter("@inClk_EmpId", inClk_EmpId), new SqlParameter("@strInDateTime", strIDateTimeTemp), new SqlParameter("@gstrClockDate", gstrClockDate), new SqlParameter("@Type", "R") };
                            // Type "R" asks for the record that the displaced Out should become
                            // the In of. That record is then replaced in turn with strType "R",
                            // and each step can move one more punch along.
                            dtInAndOutTimes = objDatafunction.GettingDatasetUsingParameter(sqlPara1, "Proc_Ta_GetClockID_FirstData");
                            if (dtInAndOutTimes.Rows.Count > 0)
                            {
                                if (dtInAndOutTimes.Rows[0]["Clk_Id"] != DBNull.Value)
                                {
                                    //Call The Replace Punches
                                    ReplaceInOutDetails(Convert.ToInt32(dtInAndOutTimes.Rows[0]["Clk_Id"]), "I", strOEmpId, strOTerminalId, DateTime.Parse(strODate, CI).ToShortDateString(), strOTime, inClk_Remarks, inClk_User, inClk_Status, "R");
                                }
                                else
                                {
                                    // A row with a null Clk_Id counts the same as no row. The
                                    // displaced punch is then stored on its own as a free scan.
                                    strAllowPunchForFreehandEntryPunches = "Y";
                                }
                            }
                            else
                            {
                                strAllowPunchForFreehandEntryPunches = "Y";
                            }
                            if (strAllowPunchForFreehandEntryPunches == "Y")
                            {
                                //Calling Free Scan Entry
                                FreeScanInsertInDetails(inClk_EmpId, strOTerminalId, DateTime.Parse(strODate, CI).ToShortDateString(), DateTime.Parse(strOTime, CI).ToLongTimeString(), inClk_Remarks, inClk_User, inClk_Status);
                            }
                        }
                    }
                    else
                    {
                        //Calling Free Scan Entry
                        FreeScanInsertInDetails(inClk_EmpId, inClk_DeviceId, inClk_Date, inClk_Time, inClk_Remarks, inClk_User, inClk_Status);
                    }
                }
                else if (inPunchType == "I")
                {
                    // This lookup uses the same id and type as the Out branch. The columns read
                    // from it are the In columns.
                    dtTemp = objDatafunction.GettingDatasetUsingParameter(sqlPara, "Proc_TA_GetInAndOutPunchDetails");
                    //Logic for only In Replacement
                    if (dtTemp.Rows.Count > 0)
                    {
                        //Get Details about the Record to Hold it
                        string strOEmpId = string.Empty;
                        string strOTerminalId = string.Empty;
                        string strODate = string.Empty;
                        string strOTime = string.Empty;
                        if (dtTemp.Rows[0]["Clk_EmpId"] != DBNull.Value && Convert.ToString(dtTemp.Rows[0]["Clk_EmpId"]) != string.Empty)
                        {
                            strOEmpId = Convert.ToString(dtTemp.Rows[0]["Clk_EmpId"]);
                        }
                        if (dtTemp.Rows[0]["Clk_InDeviceId"] != DBNull.Value && Convert.ToString(dtTemp.Rows[0]["Clk_InDeviceId"]) != string.Empty)
                        {
                            strOTerminalId = Convert.ToString(dtTemp.Rows[0]["Clk_InDeviceId"]);
                        }
                        if (dtTemp.Rows[0]["Clk_InDate"] != DBNull.Value && Convert.ToString(dtTemp.Rows[0]["Clk_InDate"]) != string.Empty)
                        {
                            strODate = DateTime.Parse(Convert.ToString(dtTemp.Rows[0]["Clk_InDate"]), CI).ToShortDateString();
                        }
                        // The time is kept in long form so that seconds survive when it is reused
                        // below.
                        if (dtTemp.Rows[0]["Clk_InTime"] != DBNull.Value && Convert.ToString(dtTemp.Rows[0]["Clk_InTime"]) != string.Empty)
                        {
                            strOTime = DateTime.Parse(Convert.ToString(dtTemp.Rows[0]["Clk_InTime"]), CI).ToLongTimeString();
                        }
                        if (dtTemp.Rows[0]["Clk_Date"] != DBNull.Value && Convert.ToString(dtTemp.Rows[0]["Clk_Date"]) != string.Empty)
                        {
                            DateTime dtDate = DateTime.Parse(Convert.ToString(dtTemp.Rows[0]["Clk_Date"]), CI);
                        }

                        //Update IN or OUT Details
                        UpdateInAndOutDetailsIntoClockDetails(inClk_DeviceId, inClk_Date, inClk_Time, inPunchType, inClk_Remarks, inClk_User, gstrClockDate, inClk_Status, Convert.ToString(inClk_Id), "I", 0, "");
                        //Insert the Replaced Record into Clock Details by calling Insert Procedure 
                        if (strOEmpId != string.Empty && strOTerminalId != string.Empty && strODate != string.Empty && strOTime != string.Empty)
                        {
                            //Call The Replace Punches
                            ReplaceInOutDetails(inClk_Id, "O", strOEmpId, strOTerminalId, DateTime.Parse(strODate, CI).ToShortDateString(), strOTime, inClk_Remarks, inClk_User, inClk_Status, "R");
                        }
                    }
                    else
                    {
                        //Calling Free Scan Entry
                        FreeScanInsertInDetails(inClk_EmpId, inClk_DeviceId, inClk_Date, inClk_Time, inClk_Remarks, inClk_User, inClk_Status);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /* Function Name : FreeScanInsertInDetails
           Parameters    : inClk_EmpId - Employee ID
                           inClk_DeviceId - Device Code
                           inClk_Date - Date to Insert
                           inClk_Time - Time to Insert
                           inClk_Remarks - Remarks
                           inClk_User - User Name
                           inClk_Status - Status
             Description  : This Function is called whenever Free Scan Punch need to be done
        */
        public void FreeScanInsertInDetails(string inClk_EmpId, string inClk_DeviceId, string inClk_Date, string inClk_Time, string inClk_Remarks, string inClk_User, string inClk_Status)
        {
            // gstrCompanyId is shared state. It holds the company id only while the insert runs.
            try
            {
                gstrCompanyId = Convert.ToString(gintCompanyId);
                // A free scan is always stored as an In punch with kind "I".
                InsertInAndOutDetails(inClk_EmpId, inClk_DeviceId, inClk_Date, inClk_Time, "I", inClk_Remarks, inClk_User, inClk_Status, "I", "");
                // The field is cleared only after a successful insert. If the insert throws, it
                // keeps the company id.
                gstrCompanyId = "";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /* Function Name : UpdateInOutDetails
           Parameters    : inClk_EmpId - Employee ID
                           inClk_DeviceId - Device Code
                           inClk_Date - Date to Insert
                           inClk_Time - Time to Insert
                           inClk_Remarks - Remarks
                           inClk_User - User Name
                           inClk_Status - Status
                           inCallerType - Caller Type
            Description  : This Function is called whenever Update need to be done
        */
        public int UpdateInOutDetails(string inClk_EmpId, string inClk_DeviceId, string inClk_Date, string inClk_Time, string inClk_Remarks, string inClk_User, string inClk_Status, string inCallerType)
        {
            DataTable dtTemp = new DataTable();
            string strType = string.Empty;
            string strInDateTime = string.Empty;
            string strAllowPunchForFreehandEntryPunches = "N";
            try
            {
                // The date and time are joined with one space, for example "12/25/2013" and
                // "8:00:10 AM" give "12/25/2013 8:00:10 AM". Both parts must be parseable together
                // by the stored procedures.
                strInDateTime = inClk_Date + " " + inClk_Time; // 12/25/2013 8:00:10 AM
                //Checking whether Employeee Details are Already Available or not
                SqlParameter[] sqlPara = new SqlParameter[1] { new SqlParameter("@inClk_EmpId", inClk_EmpId) };
                DataTable dsSP = objDatafunction.GettingDatasetUsingParameter(sqlPara, "Proc_TA_CheckingEmployeeAvailedInClockDetails");
                // An employee with no clock records at all goes straight to the free-scan path.
                if (dsSP.Rows.Count > 0)
                {
                    //Checking whether IN or OUT or Replace or Quit
                    SqlParameter[] sqlPara1 = new SqlParameter[4] { new SqlParameter("@inClk_EmpId", inClk_EmpId), new SqlParameter("@strInDateTime", strInDateTime), new SqlParameter("@gstrClockDate", gstrClockDate), new SqlParameter("@Type", "U") };
                    // Type "U" looks for a record whose In this punch should fill. Type "T" is
                    // only tried when that finds nothing.
                    dtTemp = objDatafunction.GettingDatasetUsingParameter(sqlPara1, "Proc_Ta_GetClockID_FirstData");
                    if (dtTemp.Rows.Count > 0) //if Last out Record NULL
                    {
                        strType = string.Empty;
                        strType = "I";
                        UpdateInAndOutDetailsIntoClockDetails(inClk_DeviceId, inClk_Date, inClk_Time, strType, inClk_Remarks, inClk_User, gstrClockDate, inClk_Status, Convert.ToString(dtTemp.Rows[0]["Clk_Id"]), "I", 0, "");
                    }
                    else
                    {
                        DataTable dtTemp2 = new DataTable();

                        SqlParameter[] sqlPara2 = new SqlParameter[4] { new SqlParameter("@inClk_EmpId", inClk_EmpId), new SqlParameter("@strInDateTime", strInDateTime), new SqlParameter("@gstrClockDate", gstrClockDate), new SqlParameter("@Type", "T") };
                        dtTemp2 = objDatafunction.GettingDatasetUsingParameter(sqlPara2, "Proc_Ta_GetClockID_FirstData");
                        if (dtTemp2.Rows.Count > 0) //if Last out Record NULL
                        {
                            strType = string.Empty;
                            strType = "O";
                            // An Out is written with an empty clock date, unlike the In above,
                            // which passes gstrClockDate.
                            UpdateInAndOutDetailsIntoClockDetails(inClk_DeviceId, inClk_Date, inClk_Time, strType, inClk_Remarks, inClk_User, "", inClk_Status, Convert.ToString(dtTemp2.Rows[0]["Clk_Id"]), "O", 0, "");
                        }
                        else
                        {
                            strType = "I";
                            strAllowPunchForFreehandEntryPunches = "Y";
                        }
                    }
                }
                else
                {
                    strType = "I";
                    strAllowPunchForFreehandEntryPunches = "Y";
                }
                if (strAllowPunchForFreehandEntryPunches == "Y")
                {
                    // For MoveInOutDetails nothing is inserted here. The 0 tells that caller to
                    // replace a record itself.
                    if (inCallerType == "MoveInOutDetails")
                    {
                        return 0;
                    }
                    else
                    {
                        FreeScanInsertInDetails(inClk_EmpId, inClk_DeviceId, inClk_Date, inClk_Time, inClk_Remarks, inClk_User, inClk_Status);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed lookup, update or insert reaches the caller, so the punch is tried again.
                throw ex;
            }
            // Every other path returns 1.
            return 1;
        }

        /* Function Name : InsertVoidPunches
           Parameters    : inClk_EmpId - Employee ID
                           inClk_DeviceId - Device Code
                           inClk_Date - Date to Insert
                           inClk_Time - Time to Insert
                           inClk_Remarks - Remarks
                           inClk_User - User Name
                           inClk_Status - Status
                           inClk_Type - In or Out Punch
            Description  : This Function is called whenever Free punch Replacement need to be done         
        */
        public void InsertVoidPunches(string inClk_EmpId, string inClk_DeviceId, string inClk_Date, string inClk_Time, string inClk_Remarks, string inClk_User, string inClk_Status, string inClk_Type)
        {
            try
            {
                // As with free scans, the company id is set only around the insert and is cleared
                // afterwards.
                gstrCompanyId = Convert.ToString(gintCompanyId);
                // Any type other than "I" is stored as an Out. The kind becomes "IV" or "OV",
                // which marks the punch as void.
                InsertInAndOutDetails(inClk_EmpId, inClk_DeviceId, inClk_Date, inClk_Time, inClk_Type == "I" ? "I" : "O", inClk_Remarks, inClk_User, inClk_Status, inClk_Type == "I" ? "IV" : "OV", "");
                gstrCompanyId = "";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /*
        Function Name: TimezoneGetDateTime
        Parameters:
        Description: THis function is used to get current date time to update in db
        */
        public DateTime TimezoneGetDateTime(int hours,int min)
        {
            // The base is UTC, not the server's local clock. The offset is added as given, so it
            // can be negative.
            DateTime myDatetime = DateTime.UtcNow;
            // Hours and minutes add on their own. For example, 10:00 UTC with 5 and 30 gives
            // 15:30, while -5 and 30 gives 05:30. The result keeps DateTimeKind.Utc even though it
            // is shifted.
            myDatetime = myDatetime.AddHours(hours).AddMinutes(min);
            return myDatetime;
        }

        #endregion  
    }
}
