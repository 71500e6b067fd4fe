-- Stand-in for the site's SQL Server database procedures of the Biostar employee import
-- (GalneVan.Imports.cs; GalneVan.Service.cs's import steps): the API configuration, the import staging,
-- its move into TA_Employee, the organisation levels and the import error log.

-- The API configuration screen's one row; syncEmp 0 turns the employee import off.
CREATE TABLE IF NOT EXISTS TA_APIConfiguration (
  Config_Id INT PRIMARY KEY, APIURL VARCHAR(300), BiostarUsername VARCHAR(100), BiostarPassword VARCHAR(100),
  syncEmp INT NOT NULL DEFAULT 0, UpdatedBy VARCHAR(50));

-- Employees read from Biostar wait here for UpdateMasterDataImport. Status: 0 waiting, 1 in TA_Employee,
-- 2 levels done. Level_Id: the deepest organisation level of the employee placed so far.
CREATE TABLE IF NOT EXISTS TA_ImportMasterData (
  Import_Id INT AUTO_INCREMENT PRIMARY KEY, Employee_Code VARCHAR(50), SwipeCardNo VARCHAR(50),
  Emp_FirstName VARCHAR(100), Emp_MiddleName VARCHAR(100), Emp_LastName VARCHAR(100),
  Email_Id VARCHAR(200), Phone_Number VARCHAR(50), Mobile_Number VARCHAR(50), DateOfJoining VARCHAR(40),
  Designation VARCHAR(100), Religion VARCHAR(50), Employee_Status VARCHAR(5), IsDeleted VARCHAR(5),
  Level1 VARCHAR(100), Level2 VARCHAR(100), Level3 VARCHAR(100), Level4 VARCHAR(100), Level5 VARCHAR(100),
  Level6 VARCHAR(100), Level7 VARCHAR(100), Level8 VARCHAR(100), Level9 VARCHAR(100), Level10 VARCHAR(100),
  Level_Id INT, Status TINYINT NOT NULL DEFAULT 0);

-- Organisation levels: the parents are level 1 (Parent_Id 0); a level n hangs under the employee's
-- nearest non-empty level above it.
CREATE TABLE IF NOT EXISTS TA_OrgLevel (
  Level_Id INT AUTO_INCREMENT PRIMARY KEY, LevelNo INT, LevelName VARCHAR(100), Parent_Id INT NOT NULL DEFAULT 0,
  UNIQUE KEY UX_OrgLevel (LevelNo, LevelName, Parent_Id));

CREATE TABLE IF NOT EXISTS TA_EmployeeErrorLog (
  Log_Id BIGINT AUTO_INCREMENT PRIMARY KEY, EmployeeCode VARCHAR(100), Error LONGTEXT,
  CreatedOn DATETIME DEFAULT CURRENT_TIMESTAMP, IsUpdated TINYINT(1) NOT NULL DEFAULT 0, UpdatedOn DATETIME);

DELIMITER $$
-- Tag 'S' reads the configuration; any other tag saves it, keeping the values passed as NULL.
CREATE OR REPLACE PROCEDURE Proc_TA_InsertUpdateAPIConfiguration(IN tag VARCHAR(1), IN Apiurl VARCHAR(300),
  IN userName VARCHAR(100), IN Password VARCHAR(100), IN syncFlag INT, IN EmpId VARCHAR(50))
BEGIN
  IF tag = 'S' THEN
    SELECT c.APIURL, c.BiostarUsername, c.BiostarPassword, c.syncEmp FROM TA_APIConfiguration c;
  ELSE
    INSERT INTO TA_APIConfiguration VALUES (1, Apiurl, userName, Password, COALESCE(syncFlag, 0), EmpId)
    ON DUPLICATE KEY UPDATE TA_APIConfiguration.APIURL = COALESCE(Apiurl, TA_APIConfiguration.APIURL),
      BiostarUsername = COALESCE(userName, BiostarUsername), BiostarPassword = COALESCE(Password, BiostarPassword),
      syncEmp = COALESCE(syncFlag, syncEmp), UpdatedBy = EmpId;
  END IF;
END$$

-- Stages one employee read from Biostar; a code already in TA_Employee or waiting is refused.
CREATE OR REPLACE PROCEDURE Proc_TA_InsertImportMasterData(
  IN Emp_FirstName VARCHAR(200), IN Emp_MiddleName VARCHAR(200), IN Emp_LastName VARCHAR(200),
  IN Father_Name VARCHAR(200), IN Mother_Name VARCHAR(200), IN DateOfBirth VARCHAR(200),
  IN DateOfBirth_Record VARCHAR(200), IN Blood_Group VARCHAR(200), IN Email_Id VARCHAR(200),
  IN Contact_Address VARCHAR(200), IN Permanent_Address VARCHAR(200), IN Phone_Number VARCHAR(200),
  IN Mobile_Number VARCHAR(200), IN Gender VARCHAR(200), IN Marital_Status VARCHAR(200), IN Nationality VARCHAR(200),
  IN Religion VARCHAR(200), IN Personal_EmailID VARCHAR(200), IN Passport_No VARCHAR(200),
  IN Passport_ExpiryDate VARCHAR(200), IN Visa_No VARCHAR(200), IN Visa_ExpiryDate VARCHAR(200),
  IN Employee_Code VARCHAR(200), IN DateOfJoining VARCHAR(200), IN Qualification_joiningtime VARCHAR(200),
  IN Qualification_Employement VARCHAR(200), IN OutDoorJob VARCHAR(200), IN CompOff_Eligible VARCHAR(200),
  IN OT_Eligible VARCHAR(200), IN ESI_Eligible VARCHAR(200), IN PF_Eligible VARCHAR(200),
  IN Report_Exclude VARCHAR(200), IN Employee_Status VARCHAR(200), IN SwipeCardNo VARCHAR(200),
  IN IsDeleted VARCHAR(200), IN Hostel VARCHAR(200), IN Designation VARCHAR(200), IN Grade VARCHAR(200),
  IN GradeNo VARCHAR(200), IN EmployeeType VARCHAR(200), IN EmployeeCategory VARCHAR(200),
  IN BasicSalary VARCHAR(200), IN Level1 VARCHAR(200), IN Level2 VARCHAR(200), IN Level3 VARCHAR(200),
  IN Level4 VARCHAR(200), IN Level5 VARCHAR(200), IN Level6 VARCHAR(200), IN Level7 VARCHAR(200),
  IN Level8 VARCHAR(200), IN Level9 VARCHAR(200), IN Level10 VARCHAR(200))
BEGIN
  DECLARE msg VARCHAR(300) DEFAULT CONCAT('Employee Code ', Employee_Code, ' already exists.');
  IF EXISTS (SELECT 1 FROM TA_Employee e WHERE e.Employee_Code_Id = Employee_Code)
     OR EXISTS (SELECT 1 FROM TA_ImportMasterData s WHERE s.Employee_Code = Employee_Code AND s.Status = 0) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = msg;
  END IF;
  INSERT INTO TA_ImportMasterData (Employee_Code, SwipeCardNo, Emp_FirstName, Emp_MiddleName, Emp_LastName, Email_Id,
    Phone_Number, Mobile_Number, DateOfJoining, Designation, Religion, Employee_Status, IsDeleted,
    Level1, Level2, Level3, Level4, Level5, Level6, Level7, Level8, Level9, Level10)
  VALUES (Employee_Code, SwipeCardNo, Emp_FirstName, Emp_MiddleName, Emp_LastName, Email_Id,
    Phone_Number, Mobile_Number, DateOfJoining, Designation, Religion, Employee_Status, IsDeleted,
    Level1, Level2, Level3, Level4, Level5, Level6, Level7, Level8, Level9, Level10);
END$$

-- Adds the first level of each waiting employee as a parent level when it is missing.
CREATE OR REPLACE PROCEDURE Proc_TA_InsertMasterDataLevelsParent()
  INSERT IGNORE INTO TA_OrgLevel (LevelNo, LevelName)
  SELECT DISTINCT 1, Level1 FROM TA_ImportMasterData WHERE Status = 0 AND Level1 <> ''$$

-- Places each waiting employee at its parent level.
CREATE OR REPLACE PROCEDURE Proc_TA_UpdateMasterDataLevelsParent()
  UPDATE TA_ImportMasterData s JOIN TA_OrgLevel o ON o.LevelNo = 1 AND o.LevelName = s.Level1 AND o.Parent_Id = 0
     SET s.Level_Id = o.Level_Id WHERE s.Status = 0$$

-- Moves the waiting employees into TA_Employee (Employee_Status "1" is active). FromApi is 1 for the
-- Biostar import, the only caller here.
CREATE OR REPLACE PROCEDURE Proc_TA_UpdateMasterDataImport(IN FromApi TINYINT(1))
BEGIN
  INSERT INTO TA_Employee (Employee_Code_Id, SwipeCardNo, Emp_FirstName, Emp_MiddleName, Emp_LastName, Email_Id,
    Phone_Number, Mobile_Number, DateOfJoining, Designation, Religion, Employee_Status, IsDeleted,
    Level1, Level2, Level3, Level4, Level5, Level6, Level7, Level8, Level9, Level10)
  SELECT Employee_Code, SwipeCardNo, Emp_FirstName, Emp_MiddleName, Emp_LastName, Email_Id,
    Phone_Number, Mobile_Number, DateOfJoining, Designation, Religion, IF(Employee_Status = '1', 'A', 'I'), IsDeleted = 'TRUE',
    Level1, Level2, Level3, Level4, Level5, Level6, Level7, Level8, Level9, Level10
    FROM TA_ImportMasterData WHERE Status = 0;
  UPDATE TA_ImportMasterData SET Status = 1 WHERE Status = 0;
END$$

-- Adds levels 2 to 10 of the employees just moved in, each under the level placed before it.
CREATE OR REPLACE PROCEDURE Proc_TA_CreateUpdateMasterDataLevelsChild(IN FromApi TINYINT(1))
BEGIN
  DECLARE n INT DEFAULT 2;
  WHILE n <= 10 DO
    INSERT IGNORE INTO TA_OrgLevel (LevelNo, LevelName, Parent_Id)
    SELECT DISTINCT n, ELT(n, Level1, Level2, Level3, Level4, Level5, Level6, Level7, Level8, Level9, Level10), COALESCE(Level_Id, 0)
      FROM TA_ImportMasterData WHERE Status = 1
       AND ELT(n, Level1, Level2, Level3, Level4, Level5, Level6, Level7, Level8, Level9, Level10) <> '';
    UPDATE TA_ImportMasterData s JOIN TA_OrgLevel o ON o.LevelNo = n AND o.Parent_Id = COALESCE(s.Level_Id, 0)
       AND o.LevelName = ELT(n, s.Level1, s.Level2, s.Level3, s.Level4, s.Level5, s.Level6, s.Level7, s.Level8, s.Level9, s.Level10)
       SET s.Level_Id = o.Level_Id WHERE s.Status = 1;
    SET n = n + 1;
  END WHILE;
  UPDATE TA_ImportMasterData SET Status = 2 WHERE Status = 1;
END$$

-- Organisation levels by name and by the name of the level above; a blank filter takes all.
CREATE OR REPLACE PROCEDURE Proc_TA_ImportDataLevel(IN levelName VARCHAR(100), IN department VARCHAR(100))
  SELECT o.Level_Id, o.LevelNo, o.LevelName, o.Parent_Id, p.LevelName AS ParentName
    FROM TA_OrgLevel o LEFT JOIN TA_OrgLevel p ON p.Level_Id = o.Parent_Id
   WHERE (TRIM(levelName) = '' OR o.LevelName = TRIM(levelName)) AND (TRIM(department) = '' OR p.LevelName = TRIM(department))$$

CREATE OR REPLACE PROCEDURE Proc_Ta_EmployeeErrorLog(IN EmployeeCode VARCHAR(100), IN Error LONGTEXT)
  INSERT INTO TA_EmployeeErrorLog (EmployeeCode, Error) VALUES (EmployeeCode, Error)$$

-- Marks an import log row as seen.
CREATE OR REPLACE PROCEDURE Proc_TA_UpdateAPIEmployeeLogs(IN LogID VARCHAR(50))
  UPDATE TA_EmployeeErrorLog SET IsUpdated = 1, UpdatedOn = NOW() WHERE Log_Id = LogID$$
