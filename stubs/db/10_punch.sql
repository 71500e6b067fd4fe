-- Stand-in for the site's SQL Server database procedures of the punch processing (ProcessRawPunches):
-- the raw punches to process, the device punch types, the clock details (in/out pair lines), the
-- processed data (daily attendance), permission and leave.
-- Dates and times arrive as US text: "6/4/2024", "9:10:00 AM", "6/4/2024 9:10:00 AM".
-- Clock-details lines belong to a clock date (Clk_Date); Clk_EntryType is the insert's kind (I, O, IV, OV).
ALTER TABLE TA_ClockDetails ADD COLUMN IF NOT EXISTS InDateTime DATETIME AS (TIMESTAMP(Clk_InDate, Clk_InTime)) VIRTUAL,
  ADD COLUMN IF NOT EXISTS OutDateTime DATETIME AS (TIMESTAMP(Clk_OutDate, Clk_OutTime)) VIRTUAL;

DELIMITER $$
CREATE OR REPLACE FUNCTION Fn_TA_PunchTime(x VARCHAR(40)) RETURNS TIME DETERMINISTIC
  RETURN IF(TRIM(x) REGEXP '[AP]M$', STR_TO_DATE(TRIM(x), IF(TRIM(x) LIKE '%:%:%', '%h:%i:%s %p', '%h:%i %p')),
            TIME(NULLIF(TRIM(x), '')))$$

CREATE OR REPLACE FUNCTION Fn_TA_PunchDateTime(x VARCHAR(60)) RETURNS DATETIME DETERMINISTIC
  RETURN TIMESTAMP(STR_TO_DATE(SUBSTRING_INDEX(TRIM(x), ' ', 1), '%m/%d/%Y'),
                   COALESCE(Fn_TA_PunchTime(SUBSTRING(TRIM(x), LENGTH(SUBSTRING_INDEX(TRIM(x), ' ', 1)) + 2)), '0:00'))$$

-- The raw punches not yet processed, oldest first, with the employee whose card (or code) it is. A
-- punch waits while its card has no employee with a shift on or before the punch's next day: the
-- shift-window methods walk back over days without a shift until they find one.
CREATE OR REPLACE PROCEDURE Proc_TA_GetRawDataForService()
  SELECT r.Clk_Id, r.Clk_CardId, e.Employee_Code_Id AS Clk_EmpId, r.Clk_DeviceId, DATE_FORMAT(r.Clk_Date, '%c/%e/%Y') AS Clk_Date,
         DATE_FORMAT(TIMESTAMP(r.Clk_Date, r.Clk_Time), '%l:%i:%s %p') AS Clk_Time, r.Clk_Type, r.Clk_Remarks, r.Clk_User, r.Clk_Status
    FROM TA_RawData r JOIN TA_Employee e ON r.Clk_CardId IN (e.Employee_Code_Id, e.SwipeCardNo)
   WHERE r.Clk_Flag = 0 AND (e.Shift_Id > 0 OR EXISTS (SELECT 1 FROM TA_EmployeeShift s
           WHERE s.Employee_Code_Id = e.Employee_Code_Id AND s.Shift_Id > 0 AND s.ShiftDate <= r.Clk_Date + INTERVAL 1 DAY))
   ORDER BY r.Clk_Date, r.Clk_Time, r.Clk_Id$$

-- The punch type of a reader's clock type, and the remarks id of a clock type and punch type.
CREATE OR REPLACE PROCEDURE Proc_Ta_CheckingSpecificDeviceAndPunchTypeStatus(IN inClk_DeviceId VARCHAR(50), IN inClk_Type VARCHAR(20))
  SELECT t.PunchType FROM TA_DevicePunchType t WHERE t.DeviceId = inClk_DeviceId AND t.Clk_Type = inClk_Type$$

CREATE OR REPLACE PROCEDURE Proc_Ta_GettingPunchTypeRemarks(IN Clk_Type VARCHAR(20), IN PunchType VARCHAR(30))
  SELECT t.PunchType_Remarks FROM TA_DevicePunchType t
   WHERE t.Clk_Type = Clk_Type AND t.PunchType = PunchType AND t.PunchType_Remarks <> '' LIMIT 1$$

-- The same card, date and time already handled (read again through another reader or source).
CREATE OR REPLACE PROCEDURE Proc_TA_CheckExactDuplicateRecordExists(IN Clk_CardId VARCHAR(50), IN Clk_Date VARCHAR(40), IN Clk_Time VARCHAR(20))
  SELECT r.Clk_Id FROM TA_RawData r WHERE r.Clk_CardId = Clk_CardId AND r.Clk_Flag <> 0
     AND TIMESTAMP(r.Clk_Date, r.Clk_Time) = Fn_TA_PunchDateTime(CONCAT(Clk_Date, ' ', Clk_Time))$$

-- Processed punches of the card less than PunchInterval minutes from this one, of the same
-- clock type unless the shift is free scan.
CREATE OR REPLACE PROCEDURE Proc_TA_CheckIgnoreDuplicatePunches(IN inShiftType TINYINT(1), IN inClk_CardId VARCHAR(50),
  IN inClk_Date VARCHAR(40), IN inClk_Time VARCHAR(20), IN strClockDate VARCHAR(40), IN inClk_Type VARCHAR(20),
  IN gstrPunchInterval VARCHAR(10))
  SELECT COUNT(*) AS DuplicateCount FROM TA_RawData r
   WHERE r.Clk_CardId = inClk_CardId AND r.Clk_Flag = 1 AND (inShiftType OR r.Clk_Type = inClk_Type)
     AND ABS(TIMESTAMPDIFF(SECOND, TIMESTAMP(r.Clk_Date, r.Clk_Time), Fn_TA_PunchDateTime(CONCAT(inClk_Date, ' ', inClk_Time))))
         < 60 * gstrPunchInterval$$

-- Lines already holding this punch as their In ("I") or Out ("O").
CREATE OR REPLACE PROCEDURE Proc_TA_CheckingDataExistsOrNotUsingPunchType(IN PunchType VARCHAR(1), IN inClk_EmpId VARCHAR(50),
  IN inClk_Date VARCHAR(40), IN inClk_Time VARCHAR(20))
  SELECT COUNT(*) AS RecordCount FROM TA_ClockDetails c WHERE c.Clk_EmpId = inClk_EmpId
     AND IF(PunchType = 'I', c.InDateTime, c.OutDateTime) = Fn_TA_PunchDateTime(CONCAT(inClk_Date, ' ', inClk_Time))$$

-- The pair from the equivalent reader whose In and Out enclose the punch: a later In (or an
-- earlier Out) takes the place of the pair's own, which the caller stores on a line of its own.
CREATE OR REPLACE PROCEDURE Proc_TA_GettingDataFromClockDetails(IN inClk_EmpId VARCHAR(50), IN strOutDeviceId VARCHAR(50),
  IN strInDateTime VARCHAR(60), IN Type VARCHAR(1))
  SELECT c.Clk_Id, c.Clk_EmpId, c.Clk_InDeviceId, c.Clk_InDate, c.Clk_InTime, c.Clk_InPunchType, c.Clk_OutDeviceId,
         c.Clk_OutDate, c.Clk_OutTime, c.Clk_Remarks, c.PunchType_Remarks
    FROM TA_ClockDetails c
   WHERE c.Clk_EmpId = inClk_EmpId AND IF(Type = 'I', c.Clk_OutDeviceId, c.Clk_InDeviceId) = strOutDeviceId
     AND Fn_TA_PunchDateTime(strInDateTime) > c.InDateTime AND Fn_TA_PunchDateTime(strInDateTime) < c.OutDateTime
   ORDER BY c.InDateTime LIMIT 1$$

-- Puts the punch on a line as its In ("I", which also sets the clock date) or its Out ("O").
CREATE OR REPLACE PROCEDURE Proc_TA_UpdateInAndOutPunchDetails(IN inClk_DeviceId VARCHAR(50), IN inClk_Date VARCHAR(40),
  IN inClk_Time VARCHAR(20), IN inClk_Type VARCHAR(30), IN inClk_Remarks VARCHAR(500), IN inClk_User VARCHAR(100),
  IN gstrClockDate VARCHAR(40), IN inClk_Status VARCHAR(50), IN Clk_Id VARCHAR(20), IN Type VARCHAR(2),
  IN RecordFromClockdetails INT, IN strPunchTypeRemarksId VARCHAR(50))
BEGIN
  DECLARE p DATETIME DEFAULT Fn_TA_PunchDateTime(CONCAT(inClk_Date, ' ', inClk_Time));
  DECLARE i BOOL DEFAULT Type = 'I';
  UPDATE TA_ClockDetails c SET
    c.Clk_InDeviceId = IF(i, inClk_DeviceId, c.Clk_InDeviceId), c.Clk_InDate = IF(i, DATE(p), c.Clk_InDate),
    c.Clk_InTime = IF(i, TIME(p), c.Clk_InTime), c.Clk_InPunchType = IF(i, inClk_Type, c.Clk_InPunchType),
    c.Clk_OutDeviceId = IF(i, c.Clk_OutDeviceId, inClk_DeviceId), c.Clk_OutDate = IF(i, c.Clk_OutDate, DATE(p)),
    c.Clk_OutTime = IF(i, c.Clk_OutTime, TIME(p)), c.Clk_OutPunchType = IF(i, c.Clk_OutPunchType, inClk_Type),
    c.Clk_Date = COALESCE(DATE(Fn_TA_PunchDateTime(NULLIF(gstrClockDate, ''))), c.Clk_Date),
    c.Clk_Remarks = inClk_Remarks, c.Clk_User = inClk_User, c.Clk_Status = inClk_Status,
    c.PunchType_Remarks = IF(RecordFromClockdetails <> 0, strPunchTypeRemarksId, c.PunchType_Remarks)
   WHERE c.Clk_Id = Clk_Id;
END$$

-- A new line holding the punch as its In (I, IV) or Out (O, OV); no company id: the employee's.
CREATE OR REPLACE PROCEDURE Proc_TA_InsertInAndOutPunchDetails(IN gstrCompanyId VARCHAR(20), IN inClk_EmpId VARCHAR(50),
  IN inClk_DeviceId VARCHAR(50), IN inClk_Date VARCHAR(40), IN inClk_Time VARCHAR(20), IN inPunchType VARCHAR(30),
  IN gstrClockDate VARCHAR(40), IN inClk_Remarks VARCHAR(500), IN inClk_User VARCHAR(100), IN inClk_Status VARCHAR(50),
  IN Type VARCHAR(2), IN PunchType_Remarks VARCHAR(50))
BEGIN
  DECLARE p DATETIME DEFAULT Fn_TA_PunchDateTime(CONCAT(inClk_Date, ' ', inClk_Time));
  DECLARE i BOOL DEFAULT Type IN ('I', 'IV');
  INSERT INTO TA_ClockDetails (Clk_EmpId, CompanyId, Clk_Date, Clk_InDeviceId, Clk_InDate, Clk_InTime, Clk_InPunchType,
    Clk_OutDeviceId, Clk_OutDate, Clk_OutTime, Clk_OutPunchType, Clk_Remarks, Clk_User, Clk_Status, PunchType_Remarks, Clk_EntryType)
  SELECT inClk_EmpId, COALESCE(NULLIF(gstrCompanyId, ''), (SELECT e.CompanyId FROM TA_Employee e WHERE e.Employee_Code_Id = inClk_EmpId)),
    COALESCE(DATE(Fn_TA_PunchDateTime(NULLIF(gstrClockDate, ''))), DATE(p)),
    IF(i, inClk_DeviceId, NULL), IF(i, DATE(p), NULL), IF(i, TIME(p), NULL), IF(i, inPunchType, NULL),
    IF(i, NULL, inClk_DeviceId), IF(i, NULL, DATE(p)), IF(i, NULL, TIME(p)), IF(i, NULL, inPunchType),
    inClk_Remarks, inClk_User, inClk_Status, NULLIF(PunchType_Remarks, ''), Type;
END$$

-- The line of the clock date, from the equivalent reader, that the punch completes: for an In
-- the nearest Out-only line after it, for an Out the nearest In-only line before it.
CREATE OR REPLACE PROCEDURE Proc_TA_CheckingDataExistsAlready(IN inClk_EmpId VARCHAR(50), IN strOutDeviceId VARCHAR(50),
  IN strInDateTime VARCHAR(60), IN gstrClockDate VARCHAR(40), IN Type VARCHAR(1))
BEGIN
  DECLARE p DATETIME DEFAULT Fn_TA_PunchDateTime(strInDateTime);
  SELECT c.Clk_Id, c.Clk_InDate, c.Clk_InTime, c.Clk_OutDate, c.Clk_OutTime FROM TA_ClockDetails c
   WHERE c.Clk_EmpId = inClk_EmpId AND c.Clk_Date = DATE(Fn_TA_PunchDateTime(gstrClockDate))
     AND IF(Type = 'I', c.InDateTime IS NULL AND c.Clk_OutDeviceId = strOutDeviceId AND c.OutDateTime > p,
                        c.OutDateTime IS NULL AND c.Clk_InDeviceId = strOutDeviceId AND c.InDateTime < p)
   ORDER BY ABS(TIMESTAMPDIFF(SECOND, p, COALESCE(c.InDateTime, c.OutDateTime))) LIMIT 1;
END$$

-- Lone punches of the employee strictly between the two times that pair more closely: In-only
-- lines for an In ("I"), Out-only lines for an Out ("O"). Always one row.
CREATE OR REPLACE PROCEDURE Proc_TA_CheckingAnyNonMappedInDataExists(IN strInDateTime VARCHAR(60), IN strOutDateTime VARCHAR(60),
  IN inClk_EmpId VARCHAR(50), IN Type VARCHAR(1))
  SELECT COUNT(*) AS RecordCount FROM TA_ClockDetails c
   WHERE c.Clk_EmpId = inClk_EmpId AND IF(Type = 'I', c.OutDateTime, c.InDateTime) IS NULL
     AND IF(Type = 'I', c.InDateTime, c.OutDateTime) > Fn_TA_PunchDateTime(strInDateTime)
     AND IF(Type = 'I', c.InDateTime, c.OutDateTime) < Fn_TA_PunchDateTime(strOutDateTime)$$

-- Pairs the punch's lone line with the lone line of the other direction next to it on the clock
-- date (whatever the readers) when no other punch of the employee lies between; the Out joins the In.
CREATE OR REPLACE PROCEDURE Proc_Ta_MappingCorrespondingPunches(IN clk_empid VARCHAR(50), IN clk_InOrOutDeviceId VARCHAR(50),
  IN clk_InOrOutDate VARCHAR(40), IN clk_InOrOutTime VARCHAR(20), IN clk_InOrOutPunchType VARCHAR(20), IN clk_date VARCHAR(40))
BEGIN
  DECLARE p DATETIME DEFAULT Fn_TA_PunchDateTime(CONCAT(clk_InOrOutDate, ' ', clk_InOrOutTime));
  DECLARE i, o BIGINT;
  SELECT a.Clk_Id, b.Clk_Id INTO i, o FROM TA_ClockDetails a JOIN TA_ClockDetails b
      ON b.Clk_EmpId = a.Clk_EmpId AND b.Clk_Date = a.Clk_Date AND b.InDateTime IS NULL AND b.OutDateTime > a.InDateTime
   WHERE a.Clk_EmpId = clk_empid AND a.Clk_Date = DATE(Fn_TA_PunchDateTime(clk_date)) AND a.OutDateTime IS NULL
     AND p IN (a.InDateTime, b.OutDateTime)
     AND NOT EXISTS (SELECT 1 FROM TA_ClockDetails c WHERE c.Clk_EmpId = a.Clk_EmpId AND c.Clk_Id NOT IN (a.Clk_Id, b.Clk_Id)
           AND (c.InDateTime BETWEEN a.InDateTime AND b.OutDateTime OR c.OutDateTime BETWEEN a.InDateTime AND b.OutDateTime))
   ORDER BY TIMESTAMPDIFF(SECOND, a.InDateTime, b.OutDateTime) LIMIT 1;
  IF o IS NOT NULL THEN
    UPDATE TA_ClockDetails a JOIN TA_ClockDetails b ON b.Clk_Id = o
       SET a.Clk_OutDeviceId = b.Clk_OutDeviceId, a.Clk_OutDate = b.Clk_OutDate, a.Clk_OutTime = b.Clk_OutTime,
           a.Clk_OutPunchType = b.Clk_OutPunchType, a.PunchType_Remarks = COALESCE(b.PunchType_Remarks, a.PunchType_Remarks)
     WHERE a.Clk_Id = i;
    DELETE FROM TA_ClockDetails WHERE Clk_Id = o;
  END IF;
END$$

-- Free scan (punches alternate In, Out by time whatever the reader):
-- the line of the clock date whose In and Out enclose the punch;
CREATE OR REPLACE PROCEDURE Proc_TA_CheckingInAndOutTimeLiesBwAnyExistingData(IN inClk_EmpId VARCHAR(50), IN gstrClockDate VARCHAR(40),
  IN strDateTime VARCHAR(60))
  SELECT c.Clk_Id FROM TA_ClockDetails c WHERE c.Clk_EmpId = inClk_EmpId AND c.Clk_Date = DATE(Fn_TA_PunchDateTime(gstrClockDate))
     AND Fn_TA_PunchDateTime(strDateTime) > c.InDateTime AND Fn_TA_PunchDateTime(strDateTime) < c.OutDateTime LIMIT 1$$

-- the lines either side of a punch falling between lines: the Out before it and the In after it;
CREATE OR REPLACE PROCEDURE Proc_TA_CheckingInAndOutTimeLiesBwAnyExistingData1(IN inClk_EmpId VARCHAR(50), IN gstrClockDate VARCHAR(40),
  IN strDateTime VARCHAR(60))
BEGIN
  DECLARE p DATETIME DEFAULT Fn_TA_PunchDateTime(strDateTime);
  DECLARE d DATE DEFAULT DATE(Fn_TA_PunchDateTime(gstrClockDate));
  (SELECT 'Out' AS Type, c.Clk_Id, c.OutDateTime AS PunchDateTime FROM TA_ClockDetails c
    WHERE c.Clk_EmpId = inClk_EmpId AND c.Clk_Date = d AND c.OutDateTime < p ORDER BY c.OutDateTime DESC LIMIT 1)
  UNION ALL
  (SELECT 'In', c.Clk_Id, c.InDateTime FROM TA_ClockDetails c
    WHERE c.Clk_EmpId = inClk_EmpId AND c.Clk_Date = d AND c.InDateTime > p ORDER BY c.InDateTime LIMIT 1);
END$$

-- the first In of the clock date;
CREATE OR REPLACE PROCEDURE Proc_TA_CheckingInAndOutTimeLiesBwAnyExistingData2(IN inClk_EmpId VARCHAR(50), IN gstrClockDate VARCHAR(40),
  IN strDateTime VARCHAR(60))
  SELECT c.Clk_Id, c.InDateTime FROM TA_ClockDetails c
   WHERE c.Clk_EmpId = inClk_EmpId AND c.Clk_Date = DATE(Fn_TA_PunchDateTime(gstrClockDate)) AND c.InDateTime IS NOT NULL
   ORDER BY c.InDateTime LIMIT 1$$

-- the employee's first line after the punch ('F') and last line before it ('L');
CREATE OR REPLACE PROCEDURE Proc_TA_CheckingInAndOutTimeLiesBwAnyExistingData3(IN inClk_EmpId VARCHAR(50), IN strDateTime VARCHAR(60))
BEGIN
  DECLARE p DATETIME DEFAULT Fn_TA_PunchDateTime(strDateTime);
  (SELECT 'F' AS Type, c.Clk_Id, c.Clk_OutDate FROM TA_ClockDetails c
    WHERE c.Clk_EmpId = inClk_EmpId AND c.InDateTime > p ORDER BY c.InDateTime LIMIT 1)
  UNION ALL
  (SELECT 'L', c.Clk_Id, c.Clk_OutDate FROM TA_ClockDetails c
    WHERE c.Clk_EmpId = inClk_EmpId AND COALESCE(c.OutDateTime, c.InDateTime) < p
    ORDER BY COALESCE(c.OutDateTime, c.InDateTime) DESC LIMIT 1);
END$$

-- the employee's lone punches at or after the given time.
CREATE OR REPLACE PROCEDURE Proc_Ta_CountTotInAndOutPunches(IN inClk_EmpId VARCHAR(50), IN strOutDateTime VARCHAR(60))
  SELECT COUNT(*) AS `Count` FROM TA_ClockDetails c
   WHERE c.Clk_EmpId = inClk_EmpId AND (c.InDateTime IS NULL OR c.OutDateTime IS NULL)
     AND COALESCE(c.InDateTime, c.OutDateTime) >= Fn_TA_PunchDateTime(strOutDateTime)$$

-- One line.
CREATE OR REPLACE PROCEDURE Proc_TA_GetInAndOutPunchDetails(IN inClk_Id INT, IN Type VARCHAR(1))
  SELECT c.Clk_EmpId, c.Clk_InDeviceId, c.Clk_InDate, c.Clk_InTime, c.Clk_OutDeviceId, c.Clk_OutDate, c.Clk_OutTime, c.Clk_Date
    FROM TA_ClockDetails c WHERE c.Clk_Id = inClk_Id$$

-- The line of the clock date a punch fills: "U" the nearest Out-only line after it (as its In),
-- "T" the nearest open line before it (as its Out), "R" the next line after it (a moved Out becomes its In).
CREATE OR REPLACE PROCEDURE Proc_Ta_GetClockID_FirstData(IN inClk_EmpId VARCHAR(50), IN strInDateTime VARCHAR(60),
  IN gstrClockDate VARCHAR(40), IN Type VARCHAR(1))
BEGIN
  DECLARE p DATETIME DEFAULT Fn_TA_PunchDateTime(strInDateTime);
  SELECT c.Clk_Id FROM TA_ClockDetails c
   WHERE c.Clk_EmpId = inClk_EmpId AND c.Clk_Date = DATE(Fn_TA_PunchDateTime(gstrClockDate))
     AND CASE Type WHEN 'U' THEN c.InDateTime IS NULL AND c.OutDateTime > p
                   WHEN 'T' THEN c.OutDateTime IS NULL AND c.InDateTime < p ELSE c.InDateTime > p END
   ORDER BY ABS(TIMESTAMPDIFF(SECOND, p, COALESCE(c.InDateTime, c.OutDateTime))) LIMIT 1;
END$$

-- Any line of the employee.
CREATE OR REPLACE PROCEDURE Proc_TA_CheckingEmployeeAvailedInClockDetails(IN inClk_EmpId VARCHAR(50))
  SELECT c.Clk_Id FROM TA_ClockDetails c WHERE c.Clk_EmpId = inClk_EmpId LIMIT 1$$

-- The first In and the last Out of the employee's lines of a clock date.
CREATE OR REPLACE PROCEDURE Proc_Ta_GetFirstInDetailsForService(IN inSwipeCardNo VARCHAR(50), IN inDate VARCHAR(40))
  SELECT MIN(c.InDateTime) AS FirstIn FROM TA_ClockDetails c
   WHERE c.Clk_EmpId = inSwipeCardNo AND c.Clk_Date = DATE(Fn_TA_PunchDateTime(inDate))$$

CREATE OR REPLACE PROCEDURE Proc_Ta_GetLastOutForService(IN Employeecode VARCHAR(50), IN Date VARCHAR(40))
  SELECT MAX(c.OutDateTime) AS LastOut FROM TA_ClockDetails c
   WHERE c.Clk_EmpId = Employeecode AND c.Clk_Date = DATE(Fn_TA_PunchDateTime(Date))$$

-- The employee's processed day.
CREATE OR REPLACE PROCEDURE Proc_TA_CheckingDataAlreadyExistsInProcessedData(IN Clk_EmpId VARCHAR(50), IN ClockDate VARCHAR(40),
  IN Datafrom VARCHAR(1))
  SELECT p.Employee_Code_Id, p.Date, p.InTime, p.OutTime, p.InNotation, p.OutNotation FROM TA_ProcessedData p
   WHERE p.Employee_Code_Id = Clk_EmpId AND p.Date = DATE(Fn_TA_PunchDateTime(ClockDate))$$

-- Stores the day's first in (I, UI) or last out (IO, O, UO; @Intime, @InNotation and @LateIn*
-- then carry the out time, notation and early out); "U" only adds the address.
CREATE OR REPLACE PROCEDURE Proc_TA_InsertAndUpdateProcessedData(IN Employee_Code_Id VARCHAR(50), IN Date VARCHAR(40), IN Shift_Id INT,
  IN Intime VARCHAR(20), IN Attendance VARCHAR(20), IN InNotation VARCHAR(50), IN LateIn VARCHAR(10), IN LateInMins DOUBLE,
  IN Type VARCHAR(2), IN ClockAddress VARCHAR(500))
BEGIN
  DECLARE d DATE DEFAULT DATE(Fn_TA_PunchDateTime(Date));
  DECLARE i BOOL DEFAULT Type IN ('I', 'UI');
  DECLARE o BOOL DEFAULT Type IN ('IO', 'O', 'UO');
  INSERT IGNORE INTO TA_ProcessedData (Employee_Code_Id, Date) VALUES (Employee_Code_Id, d);
  UPDATE TA_ProcessedData p SET
    p.Shift_Id = IF(i OR o, Shift_Id, p.Shift_Id), p.Attendance = IF(i OR o, Attendance, p.Attendance),
    p.InTime = IF(i, Intime, p.InTime), p.InNotation = IF(i, InNotation, p.InNotation),
    p.LateIn = IF(i, LateIn, p.LateIn), p.LateInMins = IF(i, LateInMins, p.LateInMins),
    p.OutTime = IF(o, Intime, p.OutTime), p.OutNotation = IF(o, InNotation, p.OutNotation),
    p.EarlyOut = IF(o, LateIn, p.EarlyOut), p.EarlyOutMins = IF(o, LateInMins, p.EarlyOutMins),
    p.ClockAddress = COALESCE(NULLIF(ClockAddress, ''), p.ClockAddress)
   WHERE p.Employee_Code_Id = Employee_Code_Id AND p.Date = d;
END$$

-- The approved permission of the day, whether it covers the shift boundary given (the
-- start for an In, the end for an Out), and the approved leave covering the day.
CREATE OR REPLACE PROCEDURE Proc_Ta_GettingPermissionDetailsForService(IN inEmployee_Code_Id VARCHAR(50), IN dtmDate DATETIME)
  SELECT p.Permission_FromTime, p.Permission_ToTime FROM TA_Permission p
   WHERE p.Employee_Code_Id = inEmployee_Code_Id AND p.Permission_Date = DATE(dtmDate) AND p.Status = 'Approved'$$

CREATE OR REPLACE PROCEDURE Proc_TA_CheckingPermissionAvailedDuringShiftStartTime(IN gintShiftId INT, IN Shift_StartTime VARCHAR(60),
  IN Permission_FromTime VARCHAR(20), IN Permission_ToTime VARCHAR(20))
  SELECT gintShiftId AS Shift_Id FROM DUAL
   WHERE TIME(Fn_TA_PunchDateTime(Shift_StartTime)) BETWEEN Fn_TA_PunchTime(Permission_FromTime) AND Fn_TA_PunchTime(Permission_ToTime)$$

CREATE OR REPLACE PROCEDURE Proc_Ta_SelectLeaveDetailsForService(IN inEmployee_Code_Id VARCHAR(50), IN dtmDate DATETIME)
  SELECT l.Leave_SessionFrom, l.Leave_SessionTo FROM TA_LeaveApplication l
   WHERE l.Employee_Code_Id = inEmployee_Code_Id AND DATE(dtmDate) BETWEEN l.Leave_FromDate AND l.Leave_ToDate
     AND l.Status = 'Approved'$$
