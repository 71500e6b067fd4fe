-- Stand-in for the site's SQL Server database procedures of Zoho leave: the collector's
-- leave staging (saveLeaveRequest, SaveLeaveBalances) and every procedure ZohoLeavePoster calls,
-- working on leave types, the ZOHO leave policy, leave balances and TA_LeaveApplication.

-- Employees carry an auto id (the poster's EmployeeAutoId); leave applications the columns of a posted leave.
ALTER TABLE TA_Employee ADD COLUMN IF NOT EXISTS Employee_AutoId INT NOT NULL AUTO_INCREMENT UNIQUE;
ALTER TABLE TA_LeaveApplication ADD COLUMN IF NOT EXISTS LeaveType_Id INT NULL,
  ADD COLUMN IF NOT EXISTS NumberOfDays DECIMAL(9,2) NULL, ADD COLUMN IF NOT EXISTS Reason VARCHAR(250) NULL,
  ADD COLUMN IF NOT EXISTS AppliedOn DATETIME NULL, ADD COLUMN IF NOT EXISTS YearSettings_Id INT NULL,
  ADD COLUMN IF NOT EXISTS CreatedBy VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS SanctionedBy INT NULL,
  ADD COLUMN IF NOT EXISTS SanctionedOn DATETIME NULL, ADD COLUMN IF NOT EXISTS SanctionRemarks VARCHAR(250) NULL,
  ADD COLUMN IF NOT EXISTS IsDeleted TINYINT(1) NOT NULL DEFAULT 0;

-- Leave year settings; a leave application belongs to the one that covers its dates.
CREATE TABLE IF NOT EXISTS TA_YearSettings (
  YearSettings_Id INT AUTO_INCREMENT PRIMARY KEY, YearSettings_FromDate DATE, YearSettings_ToDate DATE);

-- Leave types. LeaveType_Type is the Renvelio type: 'Leave' draws from the leave balance.
CREATE TABLE IF NOT EXISTS TA_LeaveType (
  LeaveType_Id INT AUTO_INCREMENT PRIMARY KEY, LeaveType_Code VARCHAR(10) UNIQUE, LeaveType_Name VARCHAR(100),
  LeaveType_Type VARCHAR(20) NOT NULL DEFAULT 'Leave', LeaveType_Days DECIMAL(9,2) NOT NULL DEFAULT 0);

CREATE TABLE IF NOT EXISTS TA_LeavePolicy (
  LeavePolicy_Id INT AUTO_INCREMENT PRIMARY KEY, LeavePolicy_Name VARCHAR(50) UNIQUE, CreatedBy INT);
CREATE TABLE IF NOT EXISTS TA_LeavePolicyType (
  LeavePolicy_Id INT, LeaveType_Id INT, Days DECIMAL(9,2), PRIMARY KEY (LeavePolicy_Id, LeaveType_Id));
CREATE TABLE IF NOT EXISTS TA_EmployeeLeavePolicy (Employee_Code_Id VARCHAR(50) PRIMARY KEY, LeavePolicy_Id INT);
CREATE TABLE IF NOT EXISTS TA_EmployeeLeaveType (
  Employee_Code_Id VARCHAR(50), LeaveType_Id INT, Days DECIMAL(9,2), PRIMARY KEY (Employee_Code_Id, LeaveType_Id));
-- Balance per employee, leave type and leave year: allotted days less the days of approved leave.
CREATE TABLE IF NOT EXISTS TA_EmployeeLeaveBalance (
  Employee_Code_Id VARCHAR(50), LeaveType_Id INT, YearSettings_Id INT,
  Allotted DECIMAL(9,2) NOT NULL DEFAULT 0, Availed DECIMAL(9,2) NOT NULL DEFAULT 0,
  Balance DECIMAL(9,2) AS (Allotted - Availed) VIRTUAL, ZohoSyncedOn DATETIME NULL,
  PRIMARY KEY (Employee_Code_Id, LeaveType_Id, YearSettings_Id));

CREATE TABLE IF NOT EXISTS TA_Tbl_ZohoLeaveTypeMap (
  ZohoLeaveType VARCHAR(200) PRIMARY KEY, ZohoLeaveTypeId VARCHAR(100), ZohoType VARCHAR(50), LeaveType_Id INT);

-- Zoho leave staged by the collector. PostStatus: NULL new, Y posted or linked, X parked, R rejected or
-- cancelled, N post again. IsChanged: Zoho changed the leave after the poster saw it.
CREATE TABLE IF NOT EXISTS TA_Tbl_ZohoLeaveRequest (
  ZohoLeaveRequestId BIGINT AUTO_INCREMENT PRIMARY KEY, ZohoRecordId VARCHAR(100) NOT NULL UNIQUE,
  EmployeeId VARCHAR(50), EmployeeCodeId VARCHAR(50), LeaveType VARCHAR(200), FromDate DATE, ToDate DATE,
  DaysTaken DECIMAL(9,2), Reason VARCHAR(500), ZohoStatus VARCHAR(50), ZohoLeaveTypeId VARCHAR(100), ZohoType VARCHAR(50),
  LeaveUnit VARCHAR(20), EmployeeName VARCHAR(200), SessionFrom VARCHAR(20), SessionTo VARCHAR(20), DayDetails LONGTEXT,
  DateOfRequest DATE, PostStatus CHAR(1) NULL, PostNote VARCHAR(400) NULL, PostedLeaveApplicationId BIGINT NULL,
  IsChanged TINYINT(1) NOT NULL DEFAULT 0, SavedOn DATETIME DEFAULT CURRENT_TIMESTAMP, UpdatedOn DATETIME NULL);

-- Zoho's booked and balance days per employee and leave type, as the bookedAndBalance report gave them.
CREATE TABLE IF NOT EXISTS TA_Tbl_ZohoLeaveBalance (
  ZohoEmployeeId VARCHAR(50), EmployeeCodeId VARCHAR(50), ZohoLeaveTypeId VARCHAR(100), LeaveTypeName VARCHAR(200),
  Unit VARCHAR(20), Booked DECIMAL(9,2), Balance DECIMAL(9,2), YearFrom DATE, YearTo DATE, SavedOn DATETIME,
  PRIMARY KEY (ZohoEmployeeId, ZohoLeaveTypeId, YearFrom));

DELIMITER $$
-- saveLeaveRequest: upsert by ZohoRecordId. A change to leave the poster has already handled sets IsChanged.
-- The optional parameters come as NULL when the model leaves them out; NULL keeps the stored value.
CREATE OR REPLACE PROCEDURE Proc_TA_SaveZohoLeaveRequest(IN ZohoRecordId VARCHAR(100), IN EmployeeId VARCHAR(50),
  IN EmployeeCodeId VARCHAR(50), IN LeaveType VARCHAR(200), IN FromDate DATE, IN ToDate DATE, IN DaysTaken DECIMAL(9,2),
  IN Reason VARCHAR(500), IN ZohoStatus VARCHAR(50), IN ZohoLeaveTypeId VARCHAR(100), IN ZohoType VARCHAR(50),
  IN LeaveUnit VARCHAR(20), IN EmployeeName VARCHAR(200), IN SessionFrom VARCHAR(20), IN SessionTo VARCHAR(20),
  IN DayDetails LONGTEXT, IN DateOfRequest DATE)
BEGIN
  IF EXISTS (SELECT 1 FROM TA_Tbl_ZohoLeaveRequest z WHERE z.ZohoRecordId = ZohoRecordId) THEN
    UPDATE TA_Tbl_ZohoLeaveRequest z
       SET z.IsChanged = z.IsChanged OR (z.PostStatus IS NOT NULL AND NOT (z.ZohoStatus <=> ZohoStatus
             AND z.FromDate <=> FromDate AND z.ToDate <=> ToDate AND z.DaysTaken <=> DaysTaken AND z.LeaveType <=> LeaveType
             AND z.SessionFrom <=> COALESCE(SessionFrom, z.SessionFrom) AND z.SessionTo <=> COALESCE(SessionTo, z.SessionTo))),
           z.EmployeeId = EmployeeId, z.EmployeeCodeId = EmployeeCodeId, z.LeaveType = LeaveType, z.FromDate = FromDate,
           z.ToDate = ToDate, z.DaysTaken = DaysTaken, z.Reason = Reason, z.ZohoStatus = ZohoStatus,
           z.ZohoLeaveTypeId = COALESCE(ZohoLeaveTypeId, z.ZohoLeaveTypeId), z.ZohoType = COALESCE(ZohoType, z.ZohoType),
           z.LeaveUnit = COALESCE(LeaveUnit, z.LeaveUnit), z.EmployeeName = COALESCE(EmployeeName, z.EmployeeName),
           z.SessionFrom = COALESCE(SessionFrom, z.SessionFrom), z.SessionTo = COALESCE(SessionTo, z.SessionTo),
           z.DayDetails = COALESCE(DayDetails, z.DayDetails), z.DateOfRequest = COALESCE(DateOfRequest, z.DateOfRequest),
           z.UpdatedOn = NOW()
     WHERE z.ZohoRecordId = ZohoRecordId;
  ELSE
    INSERT INTO TA_Tbl_ZohoLeaveRequest (ZohoRecordId, EmployeeId, EmployeeCodeId, LeaveType, FromDate, ToDate, DaysTaken,
      Reason, ZohoStatus, ZohoLeaveTypeId, ZohoType, LeaveUnit, EmployeeName, SessionFrom, SessionTo, DayDetails, DateOfRequest)
    VALUES (ZohoRecordId, EmployeeId, EmployeeCodeId, LeaveType, FromDate, ToDate, DaysTaken, Reason, ZohoStatus,
      ZohoLeaveTypeId, ZohoType, LeaveUnit, EmployeeName, SessionFrom, SessionTo, DayDetails, DateOfRequest);
  END IF;
END$$

-- SaveLeaveBalances: one bookedAndBalance page as [{e,c,t,n,u,k,b}].
CREATE OR REPLACE PROCEDURE Proc_TA_SaveZohoLeaveBalances(IN Json LONGTEXT, IN YearFrom DATE, IN YearTo DATE)
  INSERT INTO TA_Tbl_ZohoLeaveBalance (ZohoEmployeeId, EmployeeCodeId, ZohoLeaveTypeId, LeaveTypeName, Unit, Booked,
    Balance, YearFrom, YearTo, SavedOn)
  SELECT j.e, j.c, j.t, j.n, j.u, j.k, j.b, YearFrom, YearTo, NOW()
    FROM JSON_TABLE(Json, '$[*]' COLUMNS (e VARCHAR(50) PATH '$.e', c VARCHAR(50) PATH '$.c', t VARCHAR(100) PATH '$.t',
      n VARCHAR(200) PATH '$.n', u VARCHAR(20) PATH '$.u', k DECIMAL(9,2) PATH '$.k', b DECIMAL(9,2) PATH '$.b')) j
  ON DUPLICATE KEY UPDATE EmployeeCodeId = VALUES(EmployeeCodeId), LeaveTypeName = VALUES(LeaveTypeName),
    Unit = VALUES(Unit), Booked = VALUES(Booked), Balance = VALUES(Balance), YearTo = VALUES(YearTo), SavedOn = NOW()$$

-- Zoho leave types (of staged leave and balances) that have no row in the type map yet.
CREATE OR REPLACE PROCEDURE Proc_TA_GetZohoUnmappedLeaveTypes()
  SELECT u.LeaveType, MAX(u.ZohoLeaveTypeId) AS ZohoLeaveTypeId, MAX(u.ZohoType) AS ZohoType
    FROM (SELECT LeaveType, NULLIF(ZohoLeaveTypeId, '') AS ZohoLeaveTypeId, NULLIF(ZohoType, '') AS ZohoType
            FROM TA_Tbl_ZohoLeaveRequest WHERE COALESCE(ZohoType, '') <> 'ABSENT'
          UNION ALL SELECT LeaveTypeName, ZohoLeaveTypeId, NULL FROM TA_Tbl_ZohoLeaveBalance) u
   WHERE COALESCE(u.LeaveType, '') <> '' AND NOT EXISTS (SELECT 1 FROM TA_Tbl_ZohoLeaveTypeMap m WHERE m.ZohoLeaveType = u.LeaveType)
   GROUP BY u.LeaveType$$

-- Maps a Zoho leave type to the Renvelio type of the same (or base) name, or creates it when auto-create is on.
CREATE OR REPLACE PROCEDURE Proc_TA_ZohoEnsureLeaveType(IN inZohoName VARCHAR(200), IN inZohoLeaveTypeId VARCHAR(100),
  IN inZohoType VARCHAR(50), IN inEditedName VARCHAR(200), IN inLeaveCode VARCHAR(10), IN inAutoCreate TINYINT(1),
  IN inTemplateType VARCHAR(100), IN inDefaultDays DECIMAL(9,2), IN inUserId INT)
BEGIN
  DECLARE vTypeId INT;
  DECLARE vAction VARCHAR(10) DEFAULT 'Mapped';
  DECLARE vCode VARCHAR(10) DEFAULT inLeaveCode;
  DECLARE n INT DEFAULT 1;
  SET vTypeId = (SELECT LeaveType_Id FROM TA_LeaveType WHERE LeaveType_Name IN (inZohoName, inEditedName) ORDER BY LeaveType_Id LIMIT 1);
  IF vTypeId IS NULL AND inAutoCreate THEN
    WHILE EXISTS (SELECT 1 FROM TA_LeaveType WHERE LeaveType_Code = vCode) DO
      SET n = n + 1, vCode = CONCAT(LEFT(inLeaveCode, 10 - LENGTH(n)), n);
    END WHILE;
    INSERT INTO TA_LeaveType (LeaveType_Code, LeaveType_Name, LeaveType_Type, LeaveType_Days)
    SELECT vCode, COALESCE(inEditedName, inZohoName), COALESCE(MAX(LeaveType_Type), 'Leave'), COALESCE(MAX(LeaveType_Days), inDefaultDays)
      FROM TA_LeaveType WHERE inTemplateType <> '' AND inTemplateType IN (LeaveType_Code, LeaveType_Name);
    SET vTypeId = LAST_INSERT_ID(), vAction = 'Created';
  END IF;
  IF vTypeId IS NULL THEN
    SELECT 'None' AS Action, NULL AS LeaveTypeCode, NULL AS LeaveTypeId, NULL AS RenvelioType;
  ELSE
    INSERT INTO TA_Tbl_ZohoLeaveTypeMap VALUES (inZohoName, inZohoLeaveTypeId, inZohoType, vTypeId)
      ON DUPLICATE KEY UPDATE ZohoLeaveTypeId = VALUES(ZohoLeaveTypeId), ZohoType = VALUES(ZohoType), LeaveType_Id = vTypeId;
    SELECT vAction AS Action, LeaveType_Code AS LeaveTypeCode, LeaveType_Id AS LeaveTypeId, LeaveType_Type AS RenvelioType
      FROM TA_LeaveType WHERE LeaveType_Id = vTypeId;
  END IF;
END$$

-- The leave policy: created once, holds every mapped leave type, is allocated to the active Zoho-mapped
-- employees without a policy; its employees get the policy's leave types and balances for the current leave year.
CREATE OR REPLACE PROCEDURE Proc_TA_ZohoEnsureLeavePolicy(IN inPolicyName VARCHAR(50), IN inAllocate TINYINT(1),
  IN inTemplateType VARCHAR(100), IN inDefaultDays DECIMAL(9,2), IN inUserId INT)
BEGIN
  DECLARE vPolicy, vYear INT;
  DECLARE vCreated, vTypes, vEmployees, vEmployeeTypes, vBalances INT DEFAULT 0;
  SET vPolicy = (SELECT LeavePolicy_Id FROM TA_LeavePolicy WHERE LeavePolicy_Name = inPolicyName);
  IF vPolicy IS NULL THEN
    INSERT INTO TA_LeavePolicy (LeavePolicy_Name, CreatedBy) VALUES (inPolicyName, inUserId);
    SET vPolicy = LAST_INSERT_ID(), vCreated = 1;
  END IF;
  INSERT IGNORE INTO TA_LeavePolicyType (LeavePolicy_Id, LeaveType_Id, Days)
  SELECT DISTINCT vPolicy, m.LeaveType_Id, COALESCE((SELECT LeaveType_Days FROM TA_LeaveType
           WHERE inTemplateType <> '' AND inTemplateType IN (LeaveType_Code, LeaveType_Name) LIMIT 1), inDefaultDays)
    FROM TA_Tbl_ZohoLeaveTypeMap m WHERE m.LeaveType_Id IS NOT NULL;
  SET vTypes = ROW_COUNT();
  IF inAllocate THEN
    INSERT IGNORE INTO TA_EmployeeLeavePolicy (Employee_Code_Id, LeavePolicy_Id)
    SELECT Employee_Code_Id, vPolicy FROM TA_Employee
     WHERE Employee_Status = 'A' AND IsDeleted = 0 AND COALESCE(ZohoEmployeeId, '') <> '';
    SET vEmployees = ROW_COUNT();
  END IF;
  INSERT IGNORE INTO TA_EmployeeLeaveType (Employee_Code_Id, LeaveType_Id, Days)
  SELECT p.Employee_Code_Id, t.LeaveType_Id, t.Days FROM TA_EmployeeLeavePolicy p
    JOIN TA_LeavePolicyType t ON t.LeavePolicy_Id = p.LeavePolicy_Id WHERE p.LeavePolicy_Id = vPolicy;
  SET vEmployeeTypes = ROW_COUNT();
  SET vYear = (SELECT YearSettings_Id FROM TA_YearSettings WHERE CURDATE() BETWEEN YearSettings_FromDate AND YearSettings_ToDate LIMIT 1);
  INSERT IGNORE INTO TA_EmployeeLeaveBalance (Employee_Code_Id, LeaveType_Id, YearSettings_Id, Allotted)
  SELECT et.Employee_Code_Id, et.LeaveType_Id, vYear, et.Days FROM TA_EmployeeLeaveType et
    JOIN TA_EmployeeLeavePolicy p ON p.Employee_Code_Id = et.Employee_Code_Id
   WHERE p.LeavePolicy_Id = vPolicy AND vYear IS NOT NULL;
  SET vBalances = ROW_COUNT();
  SELECT vTypes AS TypesAdded, vEmployees AS EmployeesAllocated, vEmployeeTypes AS EmployeeTypesAdded,
         vBalances AS BalancesAdded, vCreated AS PolicyCreated, inPolicyName AS PolicyName,
         IF(vYear IS NULL, 'No year setting covers today, so no leave balances were added.', NULL) AS Note,
         (SELECT COUNT(*) FROM TA_Employee e JOIN TA_EmployeeLeavePolicy p ON p.Employee_Code_Id = e.Employee_Code_Id
           WHERE p.LeavePolicy_Id = vPolicy AND e.Employee_Status = 'A' AND e.IsDeleted = 0
             AND COALESCE(e.Level1, '') = '') AS EmployeesWithoutLevel;
END$$

-- Balances of the policy's employees with 0 days, never set from Zoho, get the default days.
CREATE OR REPLACE PROCEDURE Proc_TA_ZohoApplyLeaveDefaultDays(IN inPolicyName VARCHAR(50), IN inDefaultDays DECIMAL(9,2), IN inUserId INT)
BEGIN
  UPDATE TA_EmployeeLeaveBalance b JOIN TA_EmployeeLeavePolicy p ON p.Employee_Code_Id = b.Employee_Code_Id
    JOIN TA_LeavePolicy l ON l.LeavePolicy_Id = p.LeavePolicy_Id
     SET b.Allotted = inDefaultDays
   WHERE l.LeavePolicy_Name = inPolicyName AND b.Allotted = 0 AND b.ZohoSyncedOn IS NULL AND inDefaultDays <> 0;
  SELECT ROW_COUNT() AS Balances;
END$$

-- Zoho balances staged within the last inMaxAgeHours set the allotted days (booked + balance) of the
-- employee's balance for the leave year that covers Zoho's year; approved leave then leaves Zoho's balance.
CREATE OR REPLACE PROCEDURE Proc_TA_ZohoApplyLeaveBalances(IN inUserId INT, IN inMaxAgeHours INT)
BEGIN
  UPDATE TA_EmployeeLeaveBalance b
    JOIN TA_YearSettings y ON y.YearSettings_Id = b.YearSettings_Id
    JOIN TA_Employee e ON e.Employee_Code_Id = b.Employee_Code_Id
    JOIN TA_Tbl_ZohoLeaveBalance z ON (z.EmployeeCodeId = e.Employee_Code_Id OR z.ZohoEmployeeId = e.ZohoEmployeeId)
     AND z.YearFrom BETWEEN y.YearSettings_FromDate AND y.YearSettings_ToDate
    JOIN TA_Tbl_ZohoLeaveTypeMap m ON m.LeaveType_Id = b.LeaveType_Id
     AND (m.ZohoLeaveTypeId = z.ZohoLeaveTypeId OR m.ZohoLeaveType = z.LeaveTypeName)
     SET b.Allotted = z.Booked + z.Balance, b.ZohoSyncedOn = NOW()
   WHERE z.SavedOn >= NOW() - INTERVAL inMaxAgeHours HOUR AND COALESCE(z.Unit, 'Day') LIKE 'Day%'
     AND z.Booked IS NOT NULL AND z.Balance IS NOT NULL
     AND (b.ZohoSyncedOn IS NULL OR b.Allotted <> z.Booked + z.Balance);
  SELECT ROW_COUNT() AS Updated;
END$$

-- Staged leave in the window that the Leave API no longer returned becomes 'Not in Zoho' (reconciled as a
-- cancellation); refused when more are missing than were returned.
CREATE OR REPLACE PROCEDURE Proc_TA_ZohoMarkLeaveNotReturned(IN inFromDate DATE, IN inToDate DATE, IN inReturnedIds LONGTEXT)
BEGIN
  DECLARE vReturned INT DEFAULT IF(COALESCE(inReturnedIds, '') = '', 0,
    LENGTH(inReturnedIds) - LENGTH(REPLACE(inReturnedIds, ',', '')) + 1);
  DECLARE vMissing INT;
  SELECT COUNT(*) INTO vMissing FROM TA_Tbl_ZohoLeaveRequest
   WHERE FromDate BETWEEN inFromDate AND inToDate AND ZohoStatus <> 'Not in Zoho' AND FIND_IN_SET(ZohoRecordId, inReturnedIds) = 0;
  IF vMissing > 2 AND vMissing > vReturned THEN
    SELECT 'Skipped' AS Action, vMissing AS Missing, vReturned AS Returned;
  ELSE
    UPDATE TA_Tbl_ZohoLeaveRequest SET IsChanged = IsChanged OR PostStatus IS NOT NULL, ZohoStatus = 'Not in Zoho', UpdatedOn = NOW()
     WHERE FromDate BETWEEN inFromDate AND inToDate AND ZohoStatus <> 'Not in Zoho' AND FIND_IN_SET(ZohoRecordId, inReturnedIds) = 0;
    SELECT 'Marked' AS Action, vMissing AS Missing, vReturned AS Returned;
  END IF;
END$$

-- The employee's own copy of the leave (the application posted for this Zoho record, or one with the same
-- days and sessions), else an active application overlapping it by half days. Always one row.
CREATE OR REPLACE PROCEDURE Proc_TA_ZohoLeaveFindExisting(IN inZohoRecordId VARCHAR(100), IN inEmployeeAutoId INT,
  IN inFromDate DATE, IN inToDate DATE, IN inSessionFrom VARCHAR(20), IN inSessionTo VARCHAR(20))
BEGIN
  DECLARE vCode VARCHAR(50);
  DECLARE vOwn, vConflict BIGINT;
  SET vCode = (SELECT Employee_Code_Id FROM TA_Employee WHERE Employee_AutoId = inEmployeeAutoId);
  SET vOwn = (SELECT a.LeaveApplication_Id FROM TA_LeaveApplication a
     WHERE a.Employee_Code_Id = vCode AND a.IsDeleted = 0 AND a.Status IN ('Approved', 'Pending', 'Forwarded')
       AND (a.LeaveApplication_Id = (SELECT PostedLeaveApplicationId FROM TA_Tbl_ZohoLeaveRequest WHERE ZohoRecordId = inZohoRecordId)
         OR (a.Leave_FromDate = inFromDate AND a.Leave_ToDate = inToDate
             AND a.Leave_SessionFrom = inSessionFrom AND a.Leave_SessionTo = inSessionTo))
     ORDER BY a.LeaveApplication_Id LIMIT 1);
  SET vConflict = (SELECT a.LeaveApplication_Id FROM TA_LeaveApplication a
     WHERE a.Employee_Code_Id = vCode AND a.IsDeleted = 0 AND a.Status IN ('Approved', 'Pending', 'Forwarded')
       AND NOT a.LeaveApplication_Id <=> vOwn
       AND TO_DAYS(a.Leave_FromDate) * 2 + (a.Leave_SessionFrom = 'Second half') <= TO_DAYS(inToDate) * 2 + (inSessionTo <> 'First half')
       AND TO_DAYS(inFromDate) * 2 + (inSessionFrom = 'Second half') <= TO_DAYS(a.Leave_ToDate) * 2 + (a.Leave_SessionTo <> 'First half')
     ORDER BY a.LeaveApplication_Id LIMIT 1);
  SELECT o.LeaveApplication_Id AS OwnApplicationId, o.Status AS OwnStatus, c.LeaveApplication_Id AS ConflictApplicationId,
         IF(vConflict IS NULL, NULL, CONCAT_WS(' ', t.LeaveType_Code, DATE_FORMAT(c.Leave_FromDate, '%d-%m-%Y'), c.Leave_SessionFrom,
           'to', DATE_FORMAT(c.Leave_ToDate, '%d-%m-%Y'), c.Leave_SessionTo, c.Status)) AS ConflictText
    FROM (SELECT 1) x LEFT JOIN TA_LeaveApplication o ON o.LeaveApplication_Id = vOwn
    LEFT JOIN TA_LeaveApplication c ON c.LeaveApplication_Id = vConflict LEFT JOIN TA_LeaveType t ON t.LeaveType_Id = c.LeaveType_Id;
END$$

-- Posted leave whose Zoho status and application status disagree.
CREATE OR REPLACE PROCEDURE Proc_TA_GetZohoLeaveStatusChanged(IN inMaxPerRun INT, IN inAsZoho TINYINT(1), IN inApprovedValues VARCHAR(500))
  SELECT z.ZohoLeaveRequestId, z.ZohoRecordId, z.ZohoStatus, a.Status AS ApplicationStatus, z.PostedLeaveApplicationId,
         IF(a.LeaveApplication_Id IS NULL OR a.IsDeleted <> 0, 1, 0) AS ApplicationDeleted, z.PostNote, z.EmployeeCodeId,
         e.Employee_AutoId AS EmployeeAutoId, t.LeaveType_Type AS RenvelioType, a.YearSettings_Id, a.NumberOfDays,
         a.LeaveType_Id AS LeaveTypeId, a.Leave_FromDate, a.Leave_ToDate
    FROM TA_Tbl_ZohoLeaveRequest z LEFT JOIN TA_LeaveApplication a ON a.LeaveApplication_Id = z.PostedLeaveApplicationId
    LEFT JOIN TA_Employee e ON e.Employee_Code_Id = a.Employee_Code_Id LEFT JOIN TA_LeaveType t ON t.LeaveType_Id = a.LeaveType_Id
   WHERE z.PostStatus = 'Y' AND z.PostedLeaveApplicationId IS NOT NULL
     AND IF(FIND_IN_SET(z.ZohoStatus, COALESCE(NULLIF(inApprovedValues, ''), 'Approved')) > 0,
            a.LeaveApplication_Id IS NULL OR a.IsDeleted <> 0 OR a.Status <> 'Approved',
            a.IsDeleted = 0 AND a.Status = 'Approved')
   ORDER BY z.ZohoLeaveRequestId LIMIT inMaxPerRun$$

CREATE OR REPLACE PROCEDURE Proc_TA_UpdateLeaveApplicationSanction(IN inLeaveApplicationId BIGINT, IN inStatus VARCHAR(20),
  IN inSanctionedBy INT, IN inRemarks VARCHAR(250), IN inModifiedBy INT)
  UPDATE TA_LeaveApplication SET Status = inStatus, SanctionedBy = inSanctionedBy, SanctionedOn = NOW(), SanctionRemarks = inRemarks
   WHERE LeaveApplication_Id = inLeaveApplicationId$$

-- Approved leave ('A') adds its days to the availed days of the balance; any other mode gives them back.
CREATE OR REPLACE PROCEDURE Proc_TA_UpdateYearClosureByLeaveSanction(IN inDays DOUBLE, IN inLeaveTypeId INT,
  IN inEmployeeAutoId INT, IN inMode VARCHAR(1), IN inUserId INT, IN inYearSettingsId INT)
  INSERT INTO TA_EmployeeLeaveBalance (Employee_Code_Id, LeaveType_Id, YearSettings_Id, Availed)
  SELECT Employee_Code_Id, inLeaveTypeId, inYearSettingsId, IF(inMode = 'A', inDays, -inDays)
    FROM TA_Employee WHERE Employee_AutoId = inEmployeeAutoId
  ON DUPLICATE KEY UPDATE Availed = Availed + VALUES(Availed)$$

CREATE OR REPLACE PROCEDURE Proc_TA_UpdateProcessedDataFlag(IN inEmployeeAutoId INT, IN inFromDate DATE, IN inToDate DATE, IN inFlag INT)
  UPDATE TA_ProcessedData p JOIN TA_Employee e ON e.Employee_Code_Id = p.Employee_Code_Id
     SET p.ProcessFlag = inFlag WHERE e.Employee_AutoId = inEmployeeAutoId AND p.Date BETWEEN inFromDate AND inToDate$$

CREATE OR REPLACE PROCEDURE Proc_TA_GetZohoLeaveChanged(IN inMaxPerRun INT)
  SELECT ZohoRecordId, ZohoLeaveRequestId, PostNote, EmployeeCodeId, LeaveType FROM TA_Tbl_ZohoLeaveRequest
   WHERE IsChanged = 1 ORDER BY ZohoLeaveRequestId LIMIT inMaxPerRun$$

-- Leave changed in Zoho: a cancelled, rejected or vanished leave cancels its active application ('Cancelled');
-- changed days release it to be posted again ('Released'; outside AsZoho only a 'Review' note); leave
-- never posted is looked at again by posting.
CREATE OR REPLACE PROCEDURE Proc_TA_ZohoReconcileChangedLeave(IN inRequestId BIGINT, IN inUserId INT, IN inAsZoho TINYINT(1))
BEGIN
  DECLARE vApp BIGINT;
  DECLARE vAppStatus, vZohoStatus, vRenvelioType VARCHAR(50);
  DECLARE vAutoId, vTypeId, vYear, vSame INT;
  DECLARE vDays DECIMAL(9,2);
  DECLARE vFrom, vTo DATE;
  DECLARE vNote VARCHAR(400);
  SELECT a.LeaveApplication_Id, a.Status, z.ZohoStatus, t.LeaveType_Type, e.Employee_AutoId, a.LeaveType_Id, a.YearSettings_Id,
         a.NumberOfDays, a.Leave_FromDate, a.Leave_ToDate,
         a.Leave_FromDate = z.FromDate AND a.Leave_ToDate = z.ToDate AND a.LeaveType_Id = COALESCE(m.LeaveType_Id, a.LeaveType_Id)
           AND (z.DaysTaken IS NULL OR z.DaysTaken <= 0 OR a.NumberOfDays = z.DaysTaken)
           AND a.Leave_SessionFrom = COALESCE(z.SessionFrom, a.Leave_SessionFrom) AND a.Leave_SessionTo = COALESCE(z.SessionTo, a.Leave_SessionTo)
    INTO vApp, vAppStatus, vZohoStatus, vRenvelioType, vAutoId, vTypeId, vYear, vDays, vFrom, vTo, vSame
    FROM TA_Tbl_ZohoLeaveRequest z
    LEFT JOIN TA_LeaveApplication a ON a.LeaveApplication_Id = z.PostedLeaveApplicationId AND a.IsDeleted = 0
     AND a.Status IN ('Approved', 'Pending', 'Forwarded')
    LEFT JOIN TA_Employee e ON e.Employee_Code_Id = a.Employee_Code_Id LEFT JOIN TA_LeaveType t ON t.LeaveType_Id = a.LeaveType_Id
    LEFT JOIN TA_Tbl_ZohoLeaveTypeMap m ON m.ZohoLeaveType = z.LeaveType
   WHERE z.ZohoLeaveRequestId = inRequestId;
  UPDATE TA_Tbl_ZohoLeaveRequest SET IsChanged = 0,
         PostStatus = IF(vApp IS NULL AND PostStatus IN ('X', 'R'), NULL, PostStatus) WHERE ZohoLeaveRequestId = inRequestId;
  IF vApp IS NOT NULL AND (vZohoStatus LIKE 'Cancel%' OR vZohoStatus IN ('Rejected', 'Not in Zoho') OR (NOT vSame AND inAsZoho)) THEN
    UPDATE TA_LeaveApplication SET Status = 'Cancelled', SanctionedBy = inUserId, SanctionedOn = NOW(),
           SanctionRemarks = CONCAT('Zoho: ', vZohoStatus) WHERE LeaveApplication_Id = vApp;
    IF vAppStatus = 'Approved' AND vRenvelioType = 'Leave' THEN
      CALL Proc_TA_UpdateYearClosureByLeaveSanction(vDays, vTypeId, vAutoId, 'C', inUserId, vYear);
    END IF;
    CALL Proc_TA_UpdateProcessedDataFlag(vAutoId, vFrom, vTo, 0);
    IF vZohoStatus LIKE 'Cancel%' OR vZohoStatus IN ('Rejected', 'Not in Zoho') THEN
      SET vNote = CONCAT('Zoho status ''', vZohoStatus, ''': leave application ', vApp, ' cancelled.');
      UPDATE TA_Tbl_ZohoLeaveRequest SET PostStatus = 'R', PostNote = vNote WHERE ZohoLeaveRequestId = inRequestId;
      SELECT 'Cancelled' AS Action, vNote AS Note;
    ELSE
      SET vNote = CONCAT('Changed in Zoho: leave application ', vApp, ' cancelled; the leave is posted again.');
      UPDATE TA_Tbl_ZohoLeaveRequest SET PostStatus = 'N', PostNote = vNote WHERE ZohoLeaveRequestId = inRequestId;
      SELECT 'Released' AS Action, vNote AS Note;
    END IF;
  ELSEIF vApp IS NOT NULL AND NOT vSame THEN
    SELECT 'Review' AS Action, CONCAT('Changed in Zoho; leave application ', vApp, ' (', vAppStatus, ') no longer matches it.') AS Note;
  ELSE
    SELECT 'None' AS Action, NULL AS Note;
  END IF;
END$$

-- Staged leave to post: new, to post again, or held back by a conflict; with the employee and mapped type.
CREATE OR REPLACE PROCEDURE Proc_TA_GetZohoLeavePending(IN inMaxPerRun INT, IN inSkipStatuses VARCHAR(500))
  SELECT z.ZohoLeaveRequestId, z.ZohoRecordId, z.ZohoStatus, z.ZohoType, e.Employee_AutoId AS EmployeeAutoId, z.EmployeeCodeId,
         z.LeaveUnit, m.LeaveType_Id AS LeaveTypeId, z.LeaveType, t.LeaveType_Type AS RenvelioType, z.FromDate, z.ToDate,
         z.DaysTaken, z.SessionFrom, z.SessionTo, z.Reason, z.PostStatus, z.PostNote
    FROM TA_Tbl_ZohoLeaveRequest z
    LEFT JOIN TA_Employee e ON e.Employee_Code_Id = z.EmployeeCodeId AND e.IsDeleted = 0
    LEFT JOIN TA_Tbl_ZohoLeaveTypeMap m ON m.ZohoLeaveType = z.LeaveType
    LEFT JOIN TA_LeaveType t ON t.LeaveType_Id = m.LeaveType_Id
   WHERE (z.PostStatus IS NULL OR z.PostStatus = 'N' OR (z.PostStatus = 'X' AND z.PostNote LIKE 'Conflict:%'))
     AND z.ZohoStatus <> 'Not in Zoho' AND FIND_IN_SET(z.ZohoStatus, COALESCE(inSkipStatuses, '')) = 0
   ORDER BY z.ZohoLeaveRequestId LIMIT inMaxPerRun$$

-- The id of the one leave year that covers both dates, else the text the poster looks for.
CREATE OR REPLACE PROCEDURE Proc_TA_GetYearSettingId(IN inFromDate DATE, IN inToDate DATE)
  SELECT COALESCE((SELECT CAST(YearSettings_Id AS CHAR) FROM TA_YearSettings
     WHERE inFromDate BETWEEN YearSettings_FromDate AND YearSettings_ToDate
       AND inToDate BETWEEN YearSettings_FromDate AND YearSettings_ToDate LIMIT 1), 'Apply Induvial records') AS YearSettings_Id$$

-- The leave application. The meaning of the 11th and the last three arguments is not known; they are not stored.
CREATE OR REPLACE PROCEDURE Proc_TA_InsertLeaveApplication(IN inEmployeeAutoId INT, IN inAppliedOn DATETIME,
  IN inLeaveTypeId INT, IN inTcType VARCHAR(20), IN inFromDate DATE, IN inToDate DATE, IN inSessionFrom VARCHAR(20),
  IN inSessionTo VARCHAR(20), IN inDays DECIMAL(9,2), IN inReason VARCHAR(250), IN inOption1 INT, IN inCreatedBy VARCHAR(20),
  IN inYearSettingsId VARCHAR(20), IN inStatus VARCHAR(20), IN inOption2 INT, IN inOption3 VARCHAR(250), IN inOption4 INT)
BEGIN
  INSERT INTO TA_LeaveApplication (Employee_Code_Id, Leave_FromDate, Leave_ToDate, Leave_SessionFrom, Leave_SessionTo, Status,
    LeaveType_Id, NumberOfDays, Reason, AppliedOn, YearSettings_Id, CreatedBy)
  SELECT Employee_Code_Id, inFromDate, inToDate, inSessionFrom, inSessionTo, inStatus, inLeaveTypeId, inDays, inReason,
         inAppliedOn, inYearSettingsId, inCreatedBy FROM TA_Employee WHERE Employee_AutoId = inEmployeeAutoId;
  SELECT IF(ROW_COUNT() > 0, LAST_INSERT_ID(), NULL) AS LeaveApplicationId;
END$$

-- Zoho's apply date becomes the application date of the applications posted from Zoho.
CREATE OR REPLACE PROCEDURE Proc_TA_ZohoSyncLeaveAppliedDate()
BEGIN
  UPDATE TA_LeaveApplication a JOIN TA_Tbl_ZohoLeaveRequest z ON z.PostedLeaveApplicationId = a.LeaveApplication_Id
     SET a.AppliedOn = z.DateOfRequest
   WHERE z.DateOfRequest IS NOT NULL AND a.Reason LIKE CONCAT('Zoho ', z.ZohoRecordId, '%')
     AND NOT DATE(a.AppliedOn) <=> z.DateOfRequest;
  SELECT ROW_COUNT() AS Updated;
END$$

CREATE OR REPLACE PROCEDURE Proc_TA_MarkZohoLeaveRequest(IN inRequestId BIGINT, IN inPostStatus VARCHAR(1),
  IN inLeaveApplicationId BIGINT, IN inNote VARCHAR(400))
  UPDATE TA_Tbl_ZohoLeaveRequest SET PostStatus = inPostStatus, PostNote = inNote,
         PostedLeaveApplicationId = COALESCE(inLeaveApplicationId, PostedLeaveApplicationId)
   WHERE ZohoLeaveRequestId = inRequestId$$
DELIMITER ;
