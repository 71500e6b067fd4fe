-- Stand-in for the site's SQL Server database procedures of the Zoho clock push (ZohoClockPusher):
-- the push status of each employee and punch date, the days to push and the days to check against Zoho.
-- The punches pushed are the device punches the cycle stores in TA_RawData (not void, not from a Zoho
-- reader); the day of a punch is its Clk_Date.
CREATE TABLE IF NOT EXISTS TA_Tbl_ZohoClockPush (
  EmployeeCodeId VARCHAR(50), PunchDate DATE, ZohoEmployeeId VARCHAR(50),
  PushedIn DATETIME NULL, PushedOut DATETIME NULL, LastStatus VARCHAR(20), Attempts INT NOT NULL DEFAULT 0,
  LastMessage VARCHAR(1000), InSource VARCHAR(20), OutSource VARCHAR(20), SentIn DATETIME NULL, SentOut DATETIME NULL,
  LastRequest VARCHAR(1000), LastTriedOn DATETIME NULL, LastPushedOn DATETIME NULL,
  VerifiedOn DATETIME NULL, VerifyRead TINYINT(1) NULL, ZohoIn DATETIME NULL, ZohoOut DATETIME NULL,
  VerifyStatus VARCHAR(500), VerifyResends INT NOT NULL DEFAULT 0,
  PRIMARY KEY (EmployeeCodeId, PunchDate));

DELIMITER $$
-- First and last device punch of each employee and day with something left to send: an in not yet
-- pushed (or cleared by the check against Zoho), or a last punch not yet pushed as the out (in the
-- shift-end form only once OutDueAt, the shift end plus inOutAfterShiftMinutes, has passed). The shift
-- is found as Proc_TA_SelectShiftId does; a day without one is due that many minutes after its last
-- punch. Days that failed inMaxAttempts times are left out. Trailing parameters may be NULL (short
-- forms). Every day listed has device punches, so inOnlyDeviceDays always holds. Employees without a
-- Zoho id come last when the Zoho id is the identifier, so they do not hold up the batch.
CREATE OR REPLACE PROCEDURE Proc_TA_GetZohoClockPushCandidates(IN inFromDate DATETIME, IN inToDate DATETIME,
  IN inExcludedDevices TEXT, IN inMaxAttempts INT, IN inMaxPerRun INT, IN inEmployees TEXT, IN inUseZohoId TINYINT(1),
  IN inOnlyDeviceDays TINYINT(1), IN inShiftEnd TINYINT(1), IN inOutAfterShiftMinutes INT, IN inRunAt DATETIME)
BEGIN
  DECLARE maxPerRun INT DEFAULT COALESCE(inMaxPerRun, 200);
  WITH punchDay AS (
    SELECT e.Employee_Code_Id AS code, e.ZohoEmployeeId AS zoho, r.Clk_Date AS day,
           MIN(TIMESTAMP(r.Clk_Date, r.Clk_Time)) AS FirstPunch, MAX(TIMESTAMP(r.Clk_Date, r.Clk_Time)) AS LastPunch,
           COALESCE((SELECT s.Shift_Id FROM TA_EmployeeShift s WHERE s.Employee_Code_Id = e.Employee_Code_Id AND s.ShiftDate = r.Clk_Date),
                    IF(DAYNAME(r.Clk_Date) = e.WeeklyOff, 0, COALESCE(e.Shift_Id, 0))) AS shiftId
      FROM TA_RawData r JOIN TA_Employee e ON r.Clk_CardId IN (e.Employee_Code_Id, e.SwipeCardNo)
     WHERE r.Clk_Date BETWEEN DATE(inFromDate) AND DATE(inToDate) AND r.IsVoid = 0
       AND FIND_IN_SET(r.Clk_DeviceId, COALESCE(inExcludedDevices, '')) = 0
       AND (COALESCE(inEmployees, '') = '' OR FIND_IN_SET(e.Employee_Code_Id, inEmployees) > 0)
     GROUP BY e.Employee_Code_Id, e.ZohoEmployeeId, e.WeeklyOff, e.Shift_Id, r.Clk_Date),
  shiftTime AS (
    SELECT d.*, TIMESTAMP(d.day, COALESCE(STR_TO_DATE(sh.Shift_StartTime, '%h:%i:%s %p'), STR_TO_DATE(sh.Shift_StartTime, '%h:%i %p'),
             TIME(sh.Shift_StartTime))) AS shiftStart,
           TIMESTAMP(d.day, COALESCE(STR_TO_DATE(sh.Shift_EndTime, '%h:%i:%s %p'), STR_TO_DATE(sh.Shift_EndTime, '%h:%i %p'),
             TIME(sh.Shift_EndTime))) AS shiftEnd
      FROM punchDay d LEFT JOIN TA_Shift sh ON sh.Shift_Id = d.shiftId),
  candidate AS (
    SELECT t.*, CAST(COALESCE(IF(t.shiftEnd <= t.shiftStart, t.shiftEnd + INTERVAL 1 DAY, t.shiftEnd), t.LastPunch)
             + INTERVAL COALESCE(inOutAfterShiftMinutes, 60) MINUTE AS DATETIME) AS OutDueAt
      FROM shiftTime t)
  SELECT c.code AS EmployeeCodeId, c.zoho AS ZohoEmployeeId, c.day AS PunchDate, c.FirstPunch, c.LastPunch,
         p.PushedIn, p.PushedOut, c.OutDueAt
    FROM candidate c LEFT JOIN TA_Tbl_ZohoClockPush p ON p.EmployeeCodeId = c.code AND p.PunchDate = c.day
   WHERE (COALESCE(p.LastStatus, '') <> 'Failed' OR p.Attempts < COALESCE(inMaxAttempts, 5))
     AND (p.PushedIn IS NULL OR p.PushedIn <> c.FirstPunch
          OR c.LastPunch > c.FirstPunch AND (p.PushedOut IS NULL OR p.PushedOut <> c.LastPunch)
             AND (COALESCE(inShiftEnd, 0) = 0 OR c.OutDueAt <= COALESCE(inRunAt, NOW())))
   ORDER BY COALESCE(inUseZohoId, 1) AND COALESCE(c.zoho, '') = '', c.day, c.code
   LIMIT maxPerRun;
END$$

-- The push status of one day. A push Zoho took stores what it now holds (the in, and the out sent now or
-- before) and resets the attempts; a failure keeps the pushed values and counts one attempt. The
-- 7-argument form leaves the detail columns empty.
CREATE OR REPLACE PROCEDURE Proc_TA_MarkZohoClockPush(IN inEmployeeCode VARCHAR(50), IN inPunchDate DATE,
  IN inZohoId VARCHAR(50), IN inPushedIn DATETIME, IN inPushedOut DATETIME, IN inOk TINYINT(1), IN inMessage TEXT,
  IN inInSource VARCHAR(20), IN inOutSource VARCHAR(20), IN inSentIn DATETIME, IN inSentOut DATETIME, IN inRequest TEXT)
  INSERT INTO TA_Tbl_ZohoClockPush (EmployeeCodeId, PunchDate, ZohoEmployeeId, PushedIn, PushedOut, LastStatus, Attempts,
    LastMessage, InSource, OutSource, SentIn, SentOut, LastRequest, LastTriedOn, LastPushedOn)
  VALUES (inEmployeeCode, inPunchDate, inZohoId, IF(inOk, inPushedIn, NULL), IF(inOk, inPushedOut, NULL),
    IF(inOk, 'Pushed', 'Failed'), IF(inOk, 0, 1), LEFT(inMessage, 1000), inInSource, inOutSource, inSentIn, inSentOut,
    LEFT(inRequest, 1000), NOW(), IF(inOk, NOW(), NULL))
  ON DUPLICATE KEY UPDATE ZohoEmployeeId = inZohoId, PushedIn = IF(inOk, inPushedIn, PushedIn),
    PushedOut = IF(inOk, inPushedOut, PushedOut), LastStatus = IF(inOk, 'Pushed', 'Failed'),
    Attempts = IF(inOk, 0, Attempts + 1), LastMessage = LEFT(inMessage, 1000), InSource = inInSource,
    OutSource = inOutSource, SentIn = inSentIn, SentOut = inSentOut, LastRequest = LEFT(inRequest, 1000),
    LastTriedOn = NOW(), LastPushedOn = IF(inOk, NOW(), LastPushedOn)$$

-- Pushed days from inFirstDay to inLastDay not checked against Zoho since their last push (or whose
-- check could not read Zoho), with their re-send count and whether Zoho holds an approved
-- regularization for the day. inVerifyAt (the verify moment) is not needed to pick them.
CREATE OR REPLACE PROCEDURE Proc_TA_GetZohoClockPushVerifyList(IN inFirstDay DATE, IN inLastDay DATE, IN inMaxPerRun INT,
  IN inVerifyAt DATETIME)
BEGIN
  DECLARE maxPerRun INT DEFAULT COALESCE(inMaxPerRun, 200);
  SELECT p.EmployeeCodeId, p.ZohoEmployeeId, p.PunchDate, p.PushedIn, p.PushedOut, p.VerifyResends,
         EXISTS (SELECT 1 FROM TA_Tbl_ZohoRegularization g WHERE g.RegDate = p.PunchDate
                    AND (g.EmployeeCodeId = p.EmployeeCodeId OR g.ZohoEmployeeId = p.ZohoEmployeeId)
                    AND 'Approved' IN (g.DayStatus, g.RecordStatus)) AS HasRegularization
    FROM TA_Tbl_ZohoClockPush p
   WHERE p.PunchDate BETWEEN inFirstDay AND inLastDay AND p.LastStatus = 'Pushed' AND p.PushedIn IS NOT NULL
     AND COALESCE(p.ZohoEmployeeId, '') <> '' AND (p.VerifiedOn IS NULL OR p.VerifiedOn < p.LastPushedOn OR p.VerifyRead = 0)
   ORDER BY p.PunchDate, p.EmployeeCodeId
   LIMIT maxPerRun;
END$$

-- The result of one day's check. A side to send again is cleared from the pushed values, so the next
-- push lists the day and sends that side again; each such day counts one re-send.
CREATE OR REPLACE PROCEDURE Proc_TA_MarkZohoClockPushVerify(IN inEmployeeCode VARCHAR(50), IN inPunchDate DATE,
  IN inRead TINYINT(1), IN inZohoIn DATETIME, IN inZohoOut DATETIME, IN inStatus VARCHAR(500), IN inResendIn TINYINT(1),
  IN inResendOut TINYINT(1))
  UPDATE TA_Tbl_ZohoClockPush SET VerifiedOn = NOW(), VerifyRead = inRead, ZohoIn = inZohoIn, ZohoOut = inZohoOut,
    VerifyStatus = inStatus, VerifyResends = VerifyResends + (inResendIn OR inResendOut),
    PushedIn = IF(inResendIn, NULL, PushedIn), PushedOut = IF(inResendOut, NULL, PushedOut)
   WHERE EmployeeCodeId = inEmployeeCode AND PunchDate = inPunchDate$$
