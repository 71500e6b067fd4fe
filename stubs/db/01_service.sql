-- Stand-in procedures for the service's own members (GalneVan.Service.cs).
DELIMITER $$
CREATE OR REPLACE PROCEDURE Proc_TA_GetShiftMasterForService()
  SELECT * FROM TA_Shift ORDER BY Shift_Id$$

CREATE OR REPLACE PROCEDURE Proc_TA_GetShiftSettingsForService()
  SELECT CompanyId, IgnoreDuplicatePunch, PunchInterval FROM TA_ShiftSettings$$

-- The employee's shift on a day: the roster row, else the employee's shift; 0 = no shift (off).
CREATE OR REPLACE PROCEDURE Proc_TA_SelectShiftId(IN EmployeeCode VARCHAR(50), IN inYear VARCHAR(4),
  IN inMonth VARCHAR(2), IN inDay VARCHAR(2))
BEGIN
  DECLARE d DATE DEFAULT MAKEDATE(inYear, 1) + INTERVAL (inMonth - 1) MONTH + INTERVAL (inDay - 1) DAY;
  SELECT COALESCE((SELECT s.Shift_Id FROM TA_EmployeeShift s WHERE s.Employee_Code_Id = EmployeeCode AND s.ShiftDate = d),
                  (SELECT IF(DAYNAME(d) = e.WeeklyOff, 0, COALESCE(e.Shift_Id, 0)) FROM TA_Employee e
                    WHERE e.Employee_Code_Id = EmployeeCode OR e.SwipeCardNo = EmployeeCode LIMIT 1), 0) AS Shift_Id;
END$$

-- The reader paired with this one for the other direction (a reader that serves both is paired with itself).
CREATE OR REPLACE PROCEDURE Proc_TA_GetEquivalentDeviceId(IN inClk_DeviceId VARCHAR(50), IN inType VARCHAR(1))
  SELECT EquivalentDeviceId AS DeviceId FROM TA_Device WHERE DeviceId = inClk_DeviceId AND EquivalentDeviceId <> ''$$

CREATE OR REPLACE PROCEDURE Proc_TA_CheckForHoliday(IN inDate DATETIME)
  SELECT COUNT(*) > 0 AS IsHoliday FROM TA_Holiday WHERE HolidayDate = DATE(inDate)$$

CREATE OR REPLACE PROCEDURE Proc_TA_GetCompanyId(IN inClk_CardId VARCHAR(50), IN inDate VARCHAR(40))
  SELECT COALESCE((SELECT CompanyId FROM TA_Employee WHERE Employee_Code_Id = inClk_CardId OR SwipeCardNo = inClk_CardId LIMIT 1), -1)$$

CREATE OR REPLACE PROCEDURE Proc_TA_UpdateRawDataFlag(IN inClk_Id BIGINT, IN inFlag INT, IN inIsProcessed INT,
  IN inIsVoid INT, IN inUpdatedBy VARCHAR(20))
  UPDATE TA_RawData SET Clk_Flag = inFlag, IsVoid = inIsVoid, Clk_User = COALESCE(Clk_User, inUpdatedBy)
   WHERE Clk_Id = inClk_Id$$

-- One raw punch; a punch already stored (same card, reader, date and time) is skipped.
CREATE OR REPLACE PROCEDURE Proc_TA_InsertRawDataDetails(IN inClk_CardId VARCHAR(50), IN inClk_DeviceId VARCHAR(50),
  IN inClk_Date VARCHAR(40), IN inClk_Time VARCHAR(20), IN inClk_Type VARCHAR(20))
  INSERT IGNORE INTO TA_RawData (Clk_CardId, Clk_DeviceId, Clk_Date, Clk_Time, Clk_Type)
  VALUES (inClk_CardId, inClk_DeviceId, DATE(STR_TO_DATE(inClk_Date, '%m/%d/%Y')),
          COALESCE(STR_TO_DATE(inClk_Time, '%h:%i:%s %p'), STR_TO_DATE(inClk_Time, '%h:%i %p'), TIME(inClk_Time)), inClk_Type)$$

-- Marks the employee's processed days from the day before to the day after for processing again.
CREATE OR REPLACE PROCEDURE Proc_TA_UpdateProcessFlagFromPrevToNextDay(IN inClk_EmpId VARCHAR(50), IN inDate VARCHAR(40))
BEGIN
  DECLARE d DATE DEFAULT STR_TO_DATE(inDate, '%m/%d/%Y');
  UPDATE TA_ProcessedData SET ProcessFlag = 0
   WHERE Employee_Code_Id = inClk_EmpId AND Date BETWEEN d - INTERVAL 1 DAY AND d + INTERVAL 1 DAY;
END$$
