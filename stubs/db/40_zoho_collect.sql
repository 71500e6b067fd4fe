-- Stand-in for the site's SQL Server database procedures of the Zoho collection: the Zoho API call
-- log the Zoho classes write and count (ZohoApiCallLog, ZohoApiLimit.UsedToday), and the link of a
-- Zoho employee record to the employee master (GalneVan.Zoho.cs SyncZohoEmployee).
CREATE TABLE IF NOT EXISTS TA_Tbl_ZohoApiCallLog (
  CallId BIGINT AUTO_INCREMENT PRIMARY KEY, CalledOn DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  Source VARCHAR(50), ApiKey VARCHAR(200), Method VARCHAR(10), HttpStatus INT NULL, Result VARCHAR(20),
  Records INT NULL, DurationMs INT, Url VARCHAR(1000), Message VARCHAR(400), Employees TEXT NULL,
  KEY IX_CalledOn (CalledOn));

DELIMITER $$
-- One row per Zoho API call; the 9-argument form leaves Employees NULL.
CREATE OR REPLACE PROCEDURE Proc_TA_ZohoApiCallLogInsert(IN Source VARCHAR(50), IN ApiKey VARCHAR(200),
  IN Method VARCHAR(10), IN HttpStatus INT, IN Result VARCHAR(20), IN Records INT, IN DurationMs INT,
  IN Url VARCHAR(1000), IN Message VARCHAR(400), IN Employees TEXT)
  INSERT INTO TA_Tbl_ZohoApiCallLog (Source, ApiKey, Method, HttpStatus, Result, Records, DurationMs, Url, Message, Employees)
  VALUES (Source, ApiKey, Method, HttpStatus, Result, Records, DurationMs, Url, Message, Employees)$$

-- The Zoho calls logged today, by every process.
CREATE OR REPLACE PROCEDURE Proc_TA_ZohoApiCallsToday()
  SELECT COUNT(*) AS CallsToday FROM TA_Tbl_ZohoApiCallLog WHERE CalledOn >= CURDATE()$$

-- Stores the Zoho id on the employee: the one with this code, else the only one with this e-mail,
-- else the only one with this first and last name. Returns the linked employee code (no row when
-- none matched).
CREATE OR REPLACE PROCEDURE Proc_TA_LinkZohoEmployee(IN inEmployeeCode VARCHAR(50), IN inZohoEmployeeId VARCHAR(50),
  IN inEmail VARCHAR(200), IN inFirstName VARCHAR(100), IN inLastName VARCHAR(100))
BEGIN
  DECLARE code VARCHAR(50);
  SELECT Employee_Code_Id INTO code FROM TA_Employee WHERE Employee_Code_Id = inEmployeeCode;
  IF code IS NULL AND COALESCE(inEmail, '') <> '' THEN
    SELECT MIN(Employee_Code_Id) INTO code FROM TA_Employee WHERE Email_Id = inEmail HAVING COUNT(*) = 1;
  END IF;
  IF code IS NULL AND COALESCE(inFirstName, '') <> '' THEN
    SELECT MIN(Employee_Code_Id) INTO code FROM TA_Employee
     WHERE Emp_FirstName = inFirstName AND COALESCE(Emp_LastName, '') = COALESCE(inLastName, '') HAVING COUNT(*) = 1;
  END IF;
  UPDATE TA_Employee SET ZohoEmployeeId = inZohoEmployeeId WHERE Employee_Code_Id = code;
  SELECT Employee_Code_Id FROM TA_Employee WHERE Employee_Code_Id = code;
END$$
