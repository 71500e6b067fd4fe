-- Stand-in for the site's SQL Server database: the tables the service and the Zoho classes use.
-- Times of day that the code reads back as text are kept as the text the service writes.
CREATE TABLE IF NOT EXISTS TA_Employee (
  Employee_Code_Id VARCHAR(50) PRIMARY KEY,
  SwipeCardNo VARCHAR(50), CompanyId INT NOT NULL DEFAULT 1,
  Emp_FirstName VARCHAR(100), Emp_MiddleName VARCHAR(100), Emp_LastName VARCHAR(100),
  Email_Id VARCHAR(200), Phone_Number VARCHAR(50), Mobile_Number VARCHAR(50),
  DateOfJoining VARCHAR(40), Designation VARCHAR(100), Religion VARCHAR(50),
  Shift_Id INT NULL, WeeklyOff VARCHAR(20) NOT NULL DEFAULT 'Sunday',
  ZohoEmployeeId VARCHAR(50) NULL, WorkMode VARCHAR(20) NULL,
  Employee_Status VARCHAR(5) NOT NULL DEFAULT 'A', IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  Level1 VARCHAR(100), Level2 VARCHAR(100), Level3 VARCHAR(100), Level4 VARCHAR(100), Level5 VARCHAR(100),
  Level6 VARCHAR(100), Level7 VARCHAR(100), Level8 VARCHAR(100), Level9 VARCHAR(100), Level10 VARCHAR(100));

CREATE TABLE IF NOT EXISTS TA_Shift (
  Shift_Id INT PRIMARY KEY, Shift_Name VARCHAR(50),
  Shift_StartTime VARCHAR(20), Shift_EndTime VARCHAR(20),
  Shift_FirstHalf_EndTime VARCHAR(20), Shift_SecondHalf_StartTime VARCHAR(20),
  Shift_BreakStartTime2 VARCHAR(20), Shift_BreakEndTime2 VARCHAR(20),
  Shift_GraceInTime VARCHAR(5), Shift_GraceOutTime VARCHAR(5),
  `24HrsShift` TINYINT(1) NOT NULL DEFAULT 0, ShiftType TINYINT(1) NOT NULL DEFAULT 0);

-- Shift of one employee on one day; Shift_Id 0 marks a weekly off. Days with no row take the
-- employee's Shift_Id, or an off on the employee's WeeklyOff day.
CREATE TABLE IF NOT EXISTS TA_EmployeeShift (
  Employee_Code_Id VARCHAR(50), ShiftDate DATE, Shift_Id INT NOT NULL,
  PRIMARY KEY (Employee_Code_Id, ShiftDate));

CREATE TABLE IF NOT EXISTS TA_ShiftSettings (
  CompanyId INT PRIMARY KEY, IgnoreDuplicatePunch TINYINT(1) NOT NULL DEFAULT 0, PunchInterval VARCHAR(10));

CREATE TABLE IF NOT EXISTS TA_Holiday (HolidayDate DATE PRIMARY KEY, HolidayName VARCHAR(100));

-- Readers: direction I/O and the paired reader of the other direction.
CREATE TABLE IF NOT EXISTS TA_Device (
  DeviceId VARCHAR(50) PRIMARY KEY, Direction CHAR(1), EquivalentDeviceId VARCHAR(50));

CREATE TABLE IF NOT EXISTS TA_DevicePunchType (
  DeviceId VARCHAR(50), Clk_Type VARCHAR(20), PunchType VARCHAR(30), PunchType_Remarks VARCHAR(50),
  PRIMARY KEY (DeviceId, Clk_Type));

-- Raw punches. Clk_Flag: 0 new, 1 processed, 2 duplicate, 4 neither in nor out.
CREATE TABLE IF NOT EXISTS TA_RawData (
  Clk_Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Clk_CardId VARCHAR(50), Clk_DeviceId VARCHAR(50), Clk_Date DATE, Clk_Time TIME, Clk_Type VARCHAR(20),
  Clk_Flag INT NOT NULL DEFAULT 0, Clk_Remarks VARCHAR(200), Clk_User VARCHAR(100), Clk_Status VARCHAR(50),
  IsVoid TINYINT(1) NOT NULL DEFAULT 0, CreatedOn DATETIME DEFAULT CURRENT_TIMESTAMP,
  UNIQUE KEY UX_RawPunch (Clk_CardId, Clk_DeviceId, Clk_Date, Clk_Time));

CREATE TABLE IF NOT EXISTS TA_ClockDetails (
  Clk_Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  Clk_EmpId VARCHAR(50), CompanyId INT NULL, Clk_Date DATE NULL,
  Clk_InDeviceId VARCHAR(50), Clk_InDate DATE, Clk_InTime TIME, Clk_InPunchType VARCHAR(30),
  Clk_OutDeviceId VARCHAR(50), Clk_OutDate DATE, Clk_OutTime TIME, Clk_OutPunchType VARCHAR(30),
  Clk_Remarks VARCHAR(500), Clk_User VARCHAR(100), Clk_Status VARCHAR(50),
  PunchType_Remarks VARCHAR(50), Clk_EntryType VARCHAR(2));

CREATE TABLE IF NOT EXISTS TA_ProcessedData (
  Employee_Code_Id VARCHAR(50), Date DATE, Shift_Id INT,
  InTime VARCHAR(20), OutTime VARCHAR(20), Attendance VARCHAR(20),
  InNotation VARCHAR(50), OutNotation VARCHAR(50),
  LateIn VARCHAR(10), LateInMins DOUBLE, EarlyOut VARCHAR(10), EarlyOutMins DOUBLE,
  ClockAddress VARCHAR(500), ProcessFlag INT NOT NULL DEFAULT 0,
  PRIMARY KEY (Employee_Code_Id, Date));

CREATE TABLE IF NOT EXISTS TA_LeaveApplication (
  LeaveApplication_Id INT AUTO_INCREMENT PRIMARY KEY,
  Employee_Code_Id VARCHAR(50), Leave_FromDate DATE, Leave_ToDate DATE,
  Leave_SessionFrom VARCHAR(20), Leave_SessionTo VARCHAR(20), Status VARCHAR(20));

CREATE TABLE IF NOT EXISTS TA_Permission (
  Permission_Id INT AUTO_INCREMENT PRIMARY KEY,
  Employee_Code_Id VARCHAR(50), Permission_Date DATE,
  Permission_FromTime VARCHAR(20), Permission_ToTime VARCHAR(20), Status VARCHAR(20));

-- The screen "Organization Settings > API Configuration": Zoho settings (ZohoConfigStore) and
-- the service's own settings rows.
CREATE TABLE IF NOT EXISTS TA_Tbl_ZohoConfiguration (
  ConfigKey VARCHAR(200) PRIMARY KEY, ConfigValue TEXT);

-- Zoho staging, written by the collector's handlers (GalneVan.Zoho.cs).
CREATE TABLE IF NOT EXISTS TA_Tbl_ZohoPunchAudit (
  EntryId VARCHAR(100), PunchType VARCHAR(20), EmployeeId VARCHAR(50), EmployeeCodeId VARCHAR(50),
  PunchTime DATETIME, PunchLocation VARCHAR(500), PunchSource VARCHAR(50), AttendanceStatus VARCHAR(50),
  SavedOn DATETIME DEFAULT CURRENT_TIMESTAMP, PRIMARY KEY (EntryId, PunchType));

CREATE TABLE IF NOT EXISTS TA_Tbl_ZohoRegularization (
  DetailId VARCHAR(100) PRIMARY KEY, RecordId VARCHAR(100), ZohoEmployeeId VARCHAR(50), EmployeeCodeId VARCHAR(50),
  EmployeeName VARCHAR(200), RegDate DATE, CheckIn DATETIME, CheckOut DATETIME, Hours VARCHAR(20), Reason VARCHAR(500),
  DayStatus VARCHAR(50), RecordStatus VARCHAR(50), AppliedOn DATETIME, ApprovedBy VARCHAR(200), RawData TEXT);

CREATE TABLE IF NOT EXISTS TA_Tbl_ZohoWfhRequest (
  ZohoRecordId VARCHAR(100) PRIMARY KEY, EmployeeId VARCHAR(50), FromDate DATE, ToDate DATE,
  Reason VARCHAR(500), ApprovalStatus VARCHAR(50));
