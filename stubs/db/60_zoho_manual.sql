-- Stand-in for the site's SQL Server database procedures of the Zoho manual-entry poster and the
-- work-mode rule (ZohoWfhManualEntryPoster.cs, ZohoWorkModeRule.cs): Manual Time Entry lines, the
-- marks of what was posted, and the voiding of Zoho punches. An approved manual line reaches the
-- clock details as a raw punch on its entrance terminal, which the cycle's punch processing takes.

-- Manual Time Entry: one In or one Out line each. RawPosted: the line is in TA_RawData.
CREATE TABLE IF NOT EXISTS TA_ManualTimeEntry (
  ManualEntry_Id INT AUTO_INCREMENT PRIMARY KEY, Employee_Code_Id VARCHAR(50), EntryDate DATE,
  InDate DATE, InTime TIME, InPunchType VARCHAR(30), OutDate DATE, OutTime TIME, OutPunchType VARCHAR(30),
  InReaderId INT, OutReaderId INT, Reason VARCHAR(500), Status VARCHAR(20), CreatedDate DATETIME, CreatedBy INT,
  YearSettings_Id INT, ApprovedBy INT, RawPosted TINYINT(1) NOT NULL DEFAULT 0);

-- What the poster did with each WFH day and each regularization day.
CREATE TABLE IF NOT EXISTS TA_Tbl_ZohoWfhManualEntry (
  ZohoRecordId VARCHAR(100), EntryDate DATE, EmployeeCodeId VARCHAR(50), Outcome VARCHAR(20),
  ZohoInTime TIME, ZohoOutTime TIME, InMode VARCHAR(20), OutMode VARCHAR(20), WfhFrom VARCHAR(50),
  MarkedOn DATETIME DEFAULT CURRENT_TIMESTAMP, PRIMARY KEY (ZohoRecordId, EntryDate, EmployeeCodeId));

CREATE TABLE IF NOT EXISTS TA_Tbl_ZohoRegManualEntry (
  RecordId VARCHAR(100), RegDate DATE, EmployeeCodeId VARCHAR(50), Outcome VARCHAR(20),
  CheckIn DATETIME, CheckOut DATETIME, Status VARCHAR(20), Message VARCHAR(500),
  MarkedOn DATETIME DEFAULT CURRENT_TIMESTAMP, PRIMARY KEY (RecordId, RegDate, EmployeeCodeId));

-- Entrances group the terminals (Reader_Id = TA_Device.DeviceId, numeric); a terminal's punch types
-- get an id. WorkModeVoid: voided by the work-mode rule; WorkModeKept: a user keeps the punch.
ALTER TABLE TA_Device ADD COLUMN IF NOT EXISTS Entrance_Id INT NULL;
ALTER TABLE TA_DevicePunchType ADD COLUMN IF NOT EXISTS PunchType_Id INT NOT NULL AUTO_INCREMENT UNIQUE;
ALTER TABLE TA_RawData ADD COLUMN IF NOT EXISTS WorkModeVoid TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS WorkModeKept TINYINT(1) NOT NULL DEFAULT 0;

-- Every day of each approved Zoho WFH request that is not marked yet; the request's EmployeeId is
-- the Zoho id or the employee code.
CREATE OR REPLACE VIEW TA_View_ZohoWfhPendingDay AS
  WITH RECURSIVE d (ZohoRecordId, EmployeeCodeId, EntryDate, LastDate) AS (
    SELECT w.ZohoRecordId, e.Employee_Code_Id, w.FromDate, w.ToDate
      FROM TA_Tbl_ZohoWfhRequest w JOIN TA_Employee e ON w.EmployeeId IN (e.Employee_Code_Id, e.ZohoEmployeeId)
     WHERE w.ApprovalStatus = 'Approved'
    UNION ALL
    SELECT ZohoRecordId, EmployeeCodeId, EntryDate + INTERVAL 1 DAY, LastDate FROM d WHERE EntryDate < LastDate)
  SELECT d.ZohoRecordId, d.EmployeeCodeId, d.EntryDate FROM d
   WHERE NOT EXISTS (SELECT 1 FROM TA_Tbl_ZohoWfhManualEntry m WHERE m.ZohoRecordId = d.ZohoRecordId
                       AND m.EntryDate = d.EntryDate AND m.EmployeeCodeId = d.EmployeeCodeId);

DELIMITER $$
-- The current year setting (TA_YearSettings, 50_zoho_leave.sql); the poster stamps every line with it.
CREATE OR REPLACE PROCEDURE Proc_TA_SelectYearSetting()
  SELECT YearSettings_Id FROM TA_YearSettings WHERE CURDATE() BETWEEN YearSettings_FromDate AND YearSettings_ToDate
   ORDER BY YearSettings_Id DESC LIMIT 1$$

-- The terminal of the entrance for "In" or "Out".
CREATE OR REPLACE PROCEDURE Proc_TA_SelectEntranceINOUTDetails(IN inEntranceId INT, IN inDirection VARCHAR(5))
  SELECT DeviceId AS Reader_Id FROM TA_Device WHERE Entrance_Id = inEntranceId AND Direction = LEFT(inDirection, 1)
   ORDER BY DeviceId LIMIT 1$$

CREATE OR REPLACE PROCEDURE Proc_TA_GetPunchTypesByTerminalId(IN inReaderId INT, IN inFlag VARCHAR(1))
  SELECT p.PunchType_Id, p.PunchType AS PunchType_Value FROM TA_DevicePunchType p JOIN TA_Device d ON d.DeviceId = p.DeviceId
   WHERE p.DeviceId = CAST(inReaderId AS CHAR) AND d.Direction = inFlag ORDER BY p.PunchType_Id$$

CREATE OR REPLACE PROCEDURE Proc_TA_GetZohoWfhManualEntryPending(IN inFromDate DATETIME, IN inToDate DATETIME, IN inMaxPerRun INT)
  SELECT ZohoRecordId, EmployeeCodeId, EntryDate FROM TA_View_ZohoWfhPendingDay
   WHERE EntryDate BETWEEN DATE(inFromDate) AND DATE(inToDate) ORDER BY EntryDate, EmployeeCodeId LIMIT inMaxPerRun$$

-- WFH days with the first In and last Out the employee punched in Zoho by the given modes (the
-- punch audit's source); days with neither wait for the log.
CREATE OR REPLACE PROCEDURE Proc_TA_GetZohoWfhLogPending(IN inFromDate DATETIME, IN inToDate DATETIME, IN inModes VARCHAR(100),
  IN inMaxPerRun INT)
  SELECT * FROM (
    SELECT d.ZohoRecordId, d.EmployeeCodeId, d.EntryDate,
      (SELECT MIN(a.PunchTime) FROM TA_Tbl_ZohoPunchAudit a WHERE a.EmployeeCodeId = d.EmployeeCodeId
          AND DATE(a.PunchTime) = d.EntryDate AND a.PunchType = 'In' AND FIND_IN_SET(a.PunchSource, inModes)) AS FirstIn,
      (SELECT MAX(a.PunchTime) FROM TA_Tbl_ZohoPunchAudit a WHERE a.EmployeeCodeId = d.EmployeeCodeId
          AND DATE(a.PunchTime) = d.EntryDate AND a.PunchType = 'Out' AND FIND_IN_SET(a.PunchSource, inModes)) AS LastOut,
      (SELECT a.PunchSource FROM TA_Tbl_ZohoPunchAudit a WHERE a.EmployeeCodeId = d.EmployeeCodeId
          AND DATE(a.PunchTime) = d.EntryDate AND a.PunchType = 'In' AND FIND_IN_SET(a.PunchSource, inModes)
        ORDER BY a.PunchTime LIMIT 1) AS InMode,
      (SELECT a.PunchSource FROM TA_Tbl_ZohoPunchAudit a WHERE a.EmployeeCodeId = d.EmployeeCodeId
          AND DATE(a.PunchTime) = d.EntryDate AND a.PunchType = 'Out' AND FIND_IN_SET(a.PunchSource, inModes)
        ORDER BY a.PunchTime DESC LIMIT 1) AS OutMode,
      'Request' AS WfhFrom
    FROM TA_View_ZohoWfhPendingDay d WHERE d.EntryDate BETWEEN DATE(inFromDate) AND DATE(inToDate)) x
   WHERE FirstIn IS NOT NULL OR LastOut IS NOT NULL ORDER BY EntryDate, EmployeeCodeId LIMIT inMaxPerRun$$

-- Regularization days approved in Zoho (the day's status) and not posted yet; NoShift days come again.
CREATE OR REPLACE PROCEDURE Proc_TA_GetZohoRegManualEntryPending(IN inFromDate DATETIME, IN inToDate DATETIME,
  IN inApprovedValues VARCHAR(500), IN inMaxPerRun INT)
  SELECT r.RecordId, r.EmployeeCodeId, r.RegDate, r.CheckIn, r.CheckOut FROM TA_Tbl_ZohoRegularization r
   WHERE r.RegDate BETWEEN DATE(inFromDate) AND DATE(inToDate) AND r.EmployeeCodeId <> ''
     AND FIND_IN_SET(r.DayStatus, REPLACE(inApprovedValues, ', ', ','))
     AND NOT EXISTS (SELECT 1 FROM TA_Tbl_ZohoRegManualEntry m WHERE m.RecordId = r.RecordId AND m.RegDate = r.RegDate
                       AND m.EmployeeCodeId = r.EmployeeCodeId AND m.Outcome = 'Posted')
   ORDER BY r.RegDate, r.EmployeeCodeId LIMIT inMaxPerRun$$

-- The id of a manual line the employee already has on the In or Out day (" " = no side), else 0.
CREATE OR REPLACE PROCEDURE Proc_TA_CheckManualEntry(IN inEmployeeCode VARCHAR(50), IN inInDate VARCHAR(20),
  IN inInTime VARCHAR(20), IN inOutDate VARCHAR(20), IN inOutTime VARCHAR(20))
  SELECT COALESCE(MIN(ManualEntry_Id), 0) AS ManualEntry FROM TA_ManualTimeEntry
   WHERE Employee_Code_Id = inEmployeeCode
     AND (InDate = STR_TO_DATE(NULLIF(TRIM(inInDate), ''), '%m/%d/%Y') OR OutDate = STR_TO_DATE(NULLIF(TRIM(inOutDate), ''), '%m/%d/%Y'))$$

-- Approved lines not yet in the raw data become raw punches on their terminal, with the terminal's
-- punch type code, new (Clk_Flag 0) for the punch processing.
CREATE OR REPLACE PROCEDURE Proc_TA_ManualEntriesToRawData()
BEGIN
  INSERT IGNORE INTO TA_RawData (Clk_CardId, Clk_DeviceId, Clk_Date, Clk_Time, Clk_Type, Clk_Remarks, Clk_User, Clk_Status)
  SELECT m.Employee_Code_Id, p.DeviceId, COALESCE(m.InDate, m.OutDate), COALESCE(m.InTime, m.OutTime), p.Clk_Type,
         m.Reason, m.CreatedBy, 'Manual'
    FROM TA_ManualTimeEntry m JOIN TA_DevicePunchType p ON p.PunchType_Id = COALESCE(m.InReaderId, m.OutReaderId)
   WHERE m.Status = 'Approved' AND m.RawPosted = 0;
  UPDATE TA_ManualTimeEntry m JOIN TA_DevicePunchType p ON p.PunchType_Id = COALESCE(m.InReaderId, m.OutReaderId)
     SET m.RawPosted = 1 WHERE m.Status = 'Approved' AND m.RawPosted = 0;
END$$

-- One In or Out line. The readers are the punch type ids of the entrance terminals (0 = none); dates
-- come as "MM/dd/yyyy", times as "hh:mm:ss tt" or "HH:mm". Arguments 12, 17 and 18 (the poster
-- sends 0) have no meaning in the code and are not stored.
CREATE OR REPLACE PROCEDURE Proc_TA_InsertManualTimeEntry(IN inEmployeeCode VARCHAR(50), IN inEntryDate DATETIME,
  IN inInDate VARCHAR(20), IN inInTime VARCHAR(20), IN inInPunchType VARCHAR(30), IN inOutDate VARCHAR(20),
  IN inOutTime VARCHAR(20), IN inOutPunchType VARCHAR(30), IN inInReaderId INT, IN inOutReaderId INT,
  IN inReason VARCHAR(500), IN inArg12 INT, IN inStatus VARCHAR(20), IN inCreatedDate DATETIME, IN inUserId INT,
  IN inYearSettingsId VARCHAR(20), IN inArg17 INT, IN inArg18 INT)
BEGIN
  INSERT INTO TA_ManualTimeEntry (Employee_Code_Id, EntryDate, InDate, InTime, InPunchType, OutDate, OutTime, OutPunchType,
    InReaderId, OutReaderId, Reason, Status, CreatedDate, CreatedBy, YearSettings_Id)
  VALUES (inEmployeeCode, DATE(inEntryDate), STR_TO_DATE(NULLIF(TRIM(inInDate), ''), '%m/%d/%Y'),
    STR_TO_DATE(NULLIF(TRIM(inInTime), ''), IF(inInTime LIKE '%M', '%h:%i:%s %p', '%H:%i')), NULLIF(inInPunchType, ''),
    STR_TO_DATE(NULLIF(TRIM(inOutDate), ''), '%m/%d/%Y'),
    STR_TO_DATE(NULLIF(TRIM(inOutTime), ''), IF(inOutTime LIKE '%M', '%h:%i:%s %p', '%H:%i')), NULLIF(inOutPunchType, ''),
    NULLIF(inInReaderId, 0), NULLIF(inOutReaderId, 0), inReason, inStatus, inCreatedDate, inUserId, inYearSettingsId);
  CALL Proc_TA_ManualEntriesToRawData();
END$$

CREATE OR REPLACE PROCEDURE Proc_TA_MarkZohoWfhManualEntry(IN inZohoRecordId VARCHAR(100), IN inEntryDate DATETIME,
  IN inEmployeeCode VARCHAR(50), IN inOutcome VARCHAR(20))
  INSERT INTO TA_Tbl_ZohoWfhManualEntry (ZohoRecordId, EntryDate, EmployeeCodeId, Outcome)
  VALUES (inZohoRecordId, DATE(inEntryDate), inEmployeeCode, inOutcome)
  ON DUPLICATE KEY UPDATE Outcome = VALUES(Outcome), MarkedOn = NOW()$$

CREATE OR REPLACE PROCEDURE Proc_TA_MarkZohoWfhLogEntry(IN inZohoRecordId VARCHAR(100), IN inEntryDate DATETIME,
  IN inEmployeeCode VARCHAR(50), IN inOutcome VARCHAR(20), IN inZohoInTime TIME, IN inZohoOutTime TIME,
  IN inInMode VARCHAR(20), IN inOutMode VARCHAR(20), IN inWfhFrom VARCHAR(50))
  INSERT INTO TA_Tbl_ZohoWfhManualEntry (ZohoRecordId, EntryDate, EmployeeCodeId, Outcome, ZohoInTime, ZohoOutTime, InMode, OutMode, WfhFrom)
  VALUES (inZohoRecordId, DATE(inEntryDate), inEmployeeCode, inOutcome, inZohoInTime, inZohoOutTime, inInMode, inOutMode, inWfhFrom)
  ON DUPLICATE KEY UPDATE Outcome = VALUES(Outcome), ZohoInTime = VALUES(ZohoInTime), ZohoOutTime = VALUES(ZohoOutTime),
    InMode = VALUES(InMode), OutMode = VALUES(OutMode), WfhFrom = VALUES(WfhFrom), MarkedOn = NOW()$$

CREATE OR REPLACE PROCEDURE Proc_TA_MarkZohoRegManualEntry(IN inRecordId VARCHAR(100), IN inRegDate DATETIME,
  IN inEmployeeCode VARCHAR(50), IN inOutcome VARCHAR(20), IN inCheckIn DATETIME, IN inCheckOut DATETIME,
  IN inStatus VARCHAR(20), IN inMessage VARCHAR(500))
  INSERT INTO TA_Tbl_ZohoRegManualEntry (RecordId, RegDate, EmployeeCodeId, Outcome, CheckIn, CheckOut, Status, Message)
  VALUES (inRecordId, DATE(inRegDate), inEmployeeCode, inOutcome, inCheckIn, inCheckOut, inStatus, inMessage)
  ON DUPLICATE KEY UPDATE Outcome = VALUES(Outcome), CheckIn = VALUES(CheckIn), CheckOut = VALUES(CheckOut),
    Status = VALUES(Status), Message = VALUES(Message), MarkedOn = NOW()$$

-- A regularization day without a shift gets the employee's shift (else the first shift) on the roster.
CREATE OR REPLACE PROCEDURE Proc_TA_ZohoAllocateShiftForDay(IN inEmployeeCode VARCHAR(50), IN inDate DATETIME, IN inUserId INT)
BEGIN
  DECLARE s INT DEFAULT NULL;
  SELECT COALESCE(e.Shift_Id, (SELECT MIN(Shift_Id) FROM TA_Shift)) INTO s FROM TA_Employee e
   WHERE e.Employee_Code_Id = inEmployeeCode LIMIT 1;
  IF s IS NULL THEN
    SELECT 0 AS ShiftId, 'NoShift' AS Action;
  ELSE
    REPLACE INTO TA_EmployeeShift (Employee_Code_Id, ShiftDate, Shift_Id) VALUES (inEmployeeCode, DATE(inDate), s);
    SELECT s AS ShiftId, 'Allocated' AS Action;
  END IF;
END$$

-- Voids (1) or un-voids (0) the raw punches listed in tmp_ZohoVoid (Clk_Id). A voided punch leaves
-- its clock line (a line left empty is deleted) and needs no processing; an un-voided one is new
-- again for the punch processing. With inReprocess the days around each punch are processed again.
CREATE OR REPLACE PROCEDURE Proc_TA_ZohoVoidPunches(IN inVoid TINYINT(1), IN inReprocess TINYINT(1))
BEGIN
  CREATE OR REPLACE TEMPORARY TABLE tmp_ZohoVoidPunch AS
    SELECT r.Clk_Id, r.Clk_CardId, r.Clk_DeviceId, r.Clk_Date, r.Clk_Time FROM tmp_ZohoVoid v JOIN TA_RawData r ON r.Clk_Id = v.Clk_Id;
  IF inVoid THEN
    UPDATE TA_ClockDetails c JOIN tmp_ZohoVoidPunch p ON c.Clk_EmpId = p.Clk_CardId AND c.Clk_InDeviceId = p.Clk_DeviceId
       AND c.Clk_InDate = p.Clk_Date AND c.Clk_InTime = p.Clk_Time
       SET c.Clk_InDeviceId = NULL, c.Clk_InDate = NULL, c.Clk_InTime = NULL, c.Clk_InPunchType = NULL;
    UPDATE TA_ClockDetails c JOIN tmp_ZohoVoidPunch p ON c.Clk_EmpId = p.Clk_CardId AND c.Clk_OutDeviceId = p.Clk_DeviceId
       AND c.Clk_OutDate = p.Clk_Date AND c.Clk_OutTime = p.Clk_Time
       SET c.Clk_OutDeviceId = NULL, c.Clk_OutDate = NULL, c.Clk_OutTime = NULL, c.Clk_OutPunchType = NULL;
    DELETE FROM TA_ClockDetails WHERE Clk_InTime IS NULL AND Clk_OutTime IS NULL
       AND Clk_EmpId IN (SELECT Clk_CardId FROM tmp_ZohoVoidPunch);
  END IF;
  UPDATE TA_RawData r JOIN tmp_ZohoVoidPunch p ON p.Clk_Id = r.Clk_Id
     SET r.IsVoid = inVoid, r.Clk_Flag = IF(inVoid, IF(r.Clk_Flag = 0, 1, r.Clk_Flag), 0);
  IF inReprocess THEN
    UPDATE TA_ProcessedData d JOIN tmp_ZohoVoidPunch p ON d.Employee_Code_Id = p.Clk_CardId
       AND d.Date BETWEEN p.Clk_Date - INTERVAL 1 DAY AND p.Clk_Date + INTERVAL 1 DAY
       SET d.ProcessFlag = 0;
  END IF;
END$$

-- Posted regularization days that are no longer approved in Zoho: their lines are deleted, their raw
-- punches voided, and the mark says Cancelled.
CREATE OR REPLACE PROCEDURE Proc_TA_ZohoRegManualEntryCancel(IN inApprovedValues VARCHAR(500), IN inUserId INT)
BEGIN
  CREATE OR REPLACE TEMPORARY TABLE tmp_ZohoRegCancel AS
    SELECT m.RecordId, m.RegDate, m.EmployeeCodeId, CONCAT('Regularization - Zoho ', m.RecordId) AS Reason
      FROM TA_Tbl_ZohoRegManualEntry m
     WHERE m.Outcome = 'Posted' AND NOT EXISTS (SELECT 1 FROM TA_Tbl_ZohoRegularization r WHERE r.RecordId = m.RecordId
       AND r.RegDate = m.RegDate AND r.EmployeeCodeId = m.EmployeeCodeId AND FIND_IN_SET(r.DayStatus, REPLACE(inApprovedValues, ', ', ',')));
  CREATE OR REPLACE TEMPORARY TABLE tmp_ZohoRegCancelLine AS
    SELECT l.ManualEntry_Id, l.Employee_Code_Id, COALESCE(l.InDate, l.OutDate) AS PunchDate, COALESCE(l.InTime, l.OutTime) AS PunchTime,
           COALESCE(l.InReaderId, l.OutReaderId) AS PunchTypeId, l.Reason
      FROM TA_ManualTimeEntry l JOIN tmp_ZohoRegCancel c ON l.Employee_Code_Id = c.EmployeeCodeId AND l.EntryDate = c.RegDate
       AND l.Reason = c.Reason;
  CREATE OR REPLACE TEMPORARY TABLE tmp_ZohoVoid AS
    SELECT r.Clk_Id FROM tmp_ZohoRegCancelLine l JOIN TA_DevicePunchType p ON p.PunchType_Id = l.PunchTypeId
      JOIN TA_RawData r ON r.Clk_CardId = l.Employee_Code_Id AND r.Clk_DeviceId = p.DeviceId AND r.Clk_Date = l.PunchDate
       AND r.Clk_Time = l.PunchTime AND r.Clk_Remarks = l.Reason AND r.IsVoid = 0;
  CALL Proc_TA_ZohoVoidPunches(1, 1);
  DELETE l FROM TA_ManualTimeEntry l JOIN tmp_ZohoRegCancelLine c ON c.ManualEntry_Id = l.ManualEntry_Id;
  UPDATE TA_Tbl_ZohoRegManualEntry m JOIN tmp_ZohoRegCancel c ON c.RecordId = m.RecordId AND c.RegDate = m.RegDate
     AND c.EmployeeCodeId = m.EmployeeCodeId
     SET m.Outcome = 'Cancelled', m.Message = 'No longer approved in Zoho; Manual Time Entry removed.', m.MarkedOn = NOW();
  SELECT COUNT(*) AS Cancelled FROM tmp_ZohoRegCancel;
END$$

-- Pending connector lines whose WFH day or regularization day was posted from an approved Zoho request.
CREATE OR REPLACE PROCEDURE Proc_TA_ZohoApproveManualEntries(IN inUserId INT)
BEGIN
  DECLARE approved INT;
  UPDATE TA_ManualTimeEntry l SET l.Status = 'Approved', l.ApprovedBy = inUserId
   WHERE l.Status = 'Pending' AND (
     EXISTS (SELECT 1 FROM TA_Tbl_ZohoWfhManualEntry m JOIN TA_Tbl_ZohoWfhRequest w ON w.ZohoRecordId = m.ZohoRecordId
              WHERE m.Outcome = 'Posted' AND w.ApprovalStatus = 'Approved' AND m.EmployeeCodeId = l.Employee_Code_Id
                AND m.EntryDate = l.EntryDate
                AND (l.Reason = CONCAT('WFH - Zoho ', m.ZohoRecordId) OR l.Reason LIKE CONCAT('WFH - Zoho ', m.ZohoRecordId, ' (%')))
     OR EXISTS (SELECT 1 FROM TA_Tbl_ZohoRegManualEntry m
              WHERE m.Outcome = 'Posted' AND m.EmployeeCodeId = l.Employee_Code_Id AND m.RegDate = l.EntryDate
                AND l.Reason = CONCAT('Regularization - Zoho ', m.RecordId)));
  SET approved = ROW_COUNT();
  CALL Proc_TA_ManualEntriesToRawData();
  SELECT approved AS Approved;
END$$

-- The work-mode rule: a Zoho punch on an office device (the In/Out/Web ids) does not count for an
-- employee whose work mode (TA_Employee.WorkMode, else the default) is WFO and is voided, unless a
-- user keeps it; it counts again (un-voided) when the mode says WFH. Home devices (regularized
-- punches) always count. Only punches this rule voided are un-voided.
CREATE OR REPLACE PROCEDURE Proc_TA_ApplyZohoWorkModeRule(IN inFromDate DATETIME, IN inToday DATETIME, IN inDefaultMode VARCHAR(10),
  IN inOfficeIds VARCHAR(1000), IN inHomeIds VARCHAR(1000), IN inReprocess TINYINT(1))
BEGIN
  DECLARE voided, unvoided, kept, checked INT DEFAULT 0;
  CREATE OR REPLACE TEMPORARY TABLE tmp_ZohoWorkMode AS
    SELECT r.Clk_Id, r.IsVoid, r.WorkModeVoid, r.WorkModeKept,
           FIND_IN_SET(r.Clk_DeviceId, inOfficeIds) > 0 AND FIND_IN_SET(r.Clk_DeviceId, inHomeIds) = 0
             AND UPPER(COALESCE(NULLIF(e.WorkMode, ''), inDefaultMode)) = 'WFO' AS NotCounted
      FROM TA_RawData r JOIN TA_Employee e ON r.Clk_CardId IN (e.Employee_Code_Id, e.SwipeCardNo)
     WHERE r.Clk_Date BETWEEN DATE(inFromDate) AND DATE(inToday)
       AND (FIND_IN_SET(r.Clk_DeviceId, inOfficeIds) > 0 OR FIND_IN_SET(r.Clk_DeviceId, inHomeIds) > 0);
  SELECT COUNT(*), COALESCE(SUM(NotCounted AND WorkModeKept), 0) INTO checked, kept FROM tmp_ZohoWorkMode;

  CREATE OR REPLACE TEMPORARY TABLE tmp_ZohoVoid AS
    SELECT Clk_Id FROM tmp_ZohoWorkMode WHERE NotCounted AND WorkModeKept = 0 AND IsVoid = 0;
  SELECT COUNT(*) INTO voided FROM tmp_ZohoVoid;
  CALL Proc_TA_ZohoVoidPunches(1, inReprocess);
  UPDATE TA_RawData r JOIN tmp_ZohoVoid v ON v.Clk_Id = r.Clk_Id SET r.WorkModeVoid = 1;

  CREATE OR REPLACE TEMPORARY TABLE tmp_ZohoVoid AS
    SELECT Clk_Id FROM tmp_ZohoWorkMode WHERE IsVoid = 1 AND WorkModeVoid = 1 AND NOT (NotCounted AND WorkModeKept = 0);
  SELECT COUNT(*) INTO unvoided FROM tmp_ZohoVoid;
  CALL Proc_TA_ZohoVoidPunches(0, inReprocess);
  UPDATE TA_RawData r JOIN tmp_ZohoVoid v ON v.Clk_Id = r.Clk_Id SET r.WorkModeVoid = 0;

  SELECT voided AS Voided, unvoided AS Unvoided, kept AS UserKept, checked AS PunchesChecked;
END$$
