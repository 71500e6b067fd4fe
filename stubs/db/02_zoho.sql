-- Stand-in procedures for the Zoho host (GalneVan.Zoho.cs): settings and the employee list.
DELIMITER $$
CREATE OR REPLACE PROCEDURE Proc_TA_GetZohoConfiguration()
  SELECT ConfigKey, ConfigValue FROM TA_Tbl_ZohoConfiguration$$

CREATE OR REPLACE PROCEDURE Proc_TA_SaveZohoConfiguration(IN ConfigKey VARCHAR(200), IN ConfigValue TEXT)
  INSERT INTO TA_Tbl_ZohoConfiguration VALUES (ConfigKey, ConfigValue)
  ON DUPLICATE KEY UPDATE ConfigValue = VALUES(ConfigValue)$$

-- Active employees: the Biostar import compares User_id (the Biostar user id is stored as the card no), the Zoho mapper reads the names and Zoho id.
CREATE OR REPLACE PROCEDURE Proc_TA_AllActiveEmployees()
  SELECT Employee_Code_Id, SwipeCardNo AS User_id, Emp_FirstName AS Employee_FirstName,
         Emp_MiddleName AS Employee_MiddleName, Emp_LastName AS Employee_LastName, ZohoEmployeeId
    FROM TA_Employee WHERE Employee_Status = 'A' AND IsDeleted = 0 ORDER BY Employee_Code_Id$$

-- The collector's handlers: each upserts by the Zoho id, so a record read again is stored once.
CREATE OR REPLACE PROCEDURE Proc_TA_SaveZohoPunchAudit(IN EntryId VARCHAR(100), IN PunchType VARCHAR(20),
  IN EmployeeId VARCHAR(50), IN EmployeeCodeId VARCHAR(50), IN PunchTime DATETIME, IN PunchLocation VARCHAR(500),
  IN PunchSource VARCHAR(50), IN AttendanceStatus VARCHAR(50))
  REPLACE INTO TA_Tbl_ZohoPunchAudit (EntryId, PunchType, EmployeeId, EmployeeCodeId, PunchTime, PunchLocation, PunchSource, AttendanceStatus)
  VALUES (EntryId, PunchType, EmployeeId, EmployeeCodeId, PunchTime, PunchLocation, PunchSource, AttendanceStatus)$$

CREATE OR REPLACE PROCEDURE Proc_TA_SaveZohoRegularization(IN DetailId VARCHAR(100), IN RecordId VARCHAR(100),
  IN ZohoEmployeeId VARCHAR(50), IN EmployeeCodeId VARCHAR(50), IN EmployeeName VARCHAR(200), IN RegDate DATE,
  IN CheckIn DATETIME, IN CheckOut DATETIME, IN Hours VARCHAR(20), IN Reason VARCHAR(500), IN DayStatus VARCHAR(50),
  IN RecordStatus VARCHAR(50), IN AppliedOn DATETIME, IN ApprovedBy VARCHAR(200), IN RawData TEXT)
  INSERT INTO TA_Tbl_ZohoRegularization (DetailId, RecordId, ZohoEmployeeId, EmployeeCodeId, EmployeeName, RegDate,
    CheckIn, CheckOut, Hours, Reason, DayStatus, RecordStatus, AppliedOn, ApprovedBy, RawData)
  VALUES (DetailId, RecordId, ZohoEmployeeId, EmployeeCodeId, EmployeeName, RegDate, CheckIn, CheckOut, Hours, Reason,
    DayStatus, RecordStatus, AppliedOn, ApprovedBy, RawData)
  ON DUPLICATE KEY UPDATE RecordId = VALUES(RecordId), ZohoEmployeeId = VALUES(ZohoEmployeeId),
    EmployeeCodeId = VALUES(EmployeeCodeId), EmployeeName = VALUES(EmployeeName), RegDate = VALUES(RegDate),
    CheckIn = VALUES(CheckIn), CheckOut = VALUES(CheckOut), Hours = VALUES(Hours), Reason = VALUES(Reason),
    DayStatus = VALUES(DayStatus), RecordStatus = VALUES(RecordStatus), AppliedOn = VALUES(AppliedOn),
    ApprovedBy = VALUES(ApprovedBy), RawData = VALUES(RawData)$$

CREATE OR REPLACE PROCEDURE Proc_TA_SaveZohoWfhRequest(IN ZohoRecordId VARCHAR(100), IN EmployeeId VARCHAR(50),
  IN FromDate DATE, IN ToDate DATE, IN Reason VARCHAR(500), IN ApprovalStatus VARCHAR(50))
  INSERT INTO TA_Tbl_ZohoWfhRequest VALUES (ZohoRecordId, EmployeeId, FromDate, ToDate, Reason, ApprovalStatus)
  ON DUPLICATE KEY UPDATE EmployeeId = VALUES(EmployeeId), FromDate = VALUES(FromDate), ToDate = VALUES(ToDate),
    Reason = VALUES(Reason), ApprovalStatus = VALUES(ApprovalStatus)$$
