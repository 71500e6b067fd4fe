-- Stand-in for the site's SQL Server database procedures of the device-database read (GalneVan.Devices.cs):
-- one row per device database, read by CollectDevicePunches and handed to InsertLogToRawDataTable*.
-- RDBMS_Provider is the provider's invariant name (MySql.Data.MySqlClient, Npgsql, System.Data.SqlClient,
-- System.Data.Odbc, System.Data.OleDb); Col_* name the columns of the punch table (Col_Type NULL: no type column).
CREATE TABLE IF NOT EXISTS TA_RDBMSDetails (
  RDBMS_Id INT AUTO_INCREMENT PRIMARY KEY,
  RDBMS_Provider VARCHAR(100), RDBMS_ConnectionString VARCHAR(1000), RDBMS_TableName VARCHAR(200),
  Col_ReaderNo VARCHAR(100), Col_CardNo VARCHAR(100), Col_DateTime VARCHAR(100), Col_Date VARCHAR(100),
  Col_Time VARCHAR(100), Col_Type VARCHAR(100), RDBMS_DateTimeBit TINYINT(1), IsEncrypted TINYINT(1));

DELIMITER $$
CREATE OR REPLACE PROCEDURE Proc_TA_GetRDBMSDetails()
  SELECT RDBMS_Id, RDBMS_Provider, RDBMS_ConnectionString, RDBMS_TableName, Col_ReaderNo, Col_CardNo, Col_DateTime,
         Col_Date, Col_Time, Col_Type, RDBMS_DateTimeBit, IsEncrypted
    FROM TA_RDBMSDetails ORDER BY RDBMS_Id$$
