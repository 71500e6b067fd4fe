-- Stand-in procedures for the Zoho host (GalneVan.Zoho.cs): settings and the employee list.
DELIMITER $$
CREATE OR REPLACE PROCEDURE Proc_TA_GetZohoConfiguration()
  SELECT ConfigKey, ConfigValue FROM TA_Tbl_ZohoConfiguration$$

CREATE OR REPLACE PROCEDURE Proc_TA_SaveZohoConfiguration(IN ConfigKey VARCHAR(200), IN ConfigValue TEXT)
  INSERT INTO TA_Tbl_ZohoConfiguration VALUES (ConfigKey, ConfigValue)
  ON DUPLICATE KEY UPDATE ConfigValue = VALUES(ConfigValue)$$

-- Active employees: the Biostar import compares User_id, the Zoho mapper reads the names and Zoho id.
CREATE OR REPLACE PROCEDURE Proc_TA_AllActiveEmployees()
  SELECT Employee_Code_Id, Employee_Code_Id AS User_id, Emp_FirstName AS Employee_FirstName,
         Emp_MiddleName AS Employee_MiddleName, Emp_LastName AS Employee_LastName, ZohoEmployeeId
    FROM TA_Employee WHERE Employee_Status = 'A' AND IsDeleted = 0 ORDER BY Employee_Code_Id$$
