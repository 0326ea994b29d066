-- The alarm server's database of the example plant (cluster Cluster1, server AlarmServer1), as the
-- stand-in ODBC driver (stubs/AlarmOdbc) loads it: plain SQL, built into the SQLite file beside it
-- (alarms.db) that the node's processes share. Timestamps are text 'yyyy-mm-dd hh:mm:ss[.fraction]' (UTC, no trailing zeros
-- in a fraction); an ARRAY column holds a JSON list of strings.

-- Who may connect with UID/PWD (no UID: a guest).
CREATE TABLE USERS (NAME VARCHAR PRIMARY KEY, PASSWORD VARCHAR);
INSERT INTO USERS VALUES ('Operator', 'secret'), ('Engineer', 'design');

-- The server's own settings (ServerName is <cluster>.<server>).
CREATE TABLE DTConfiguration (Label VARCHAR PRIMARY KEY, Value VARCHAR);
INSERT INTO DTConfiguration VALUES
  ('ServerName', 'Cluster1.AlarmServer1'),
  ('QueryRowLimit', '1000'),
  ('MaxClientLease', '10');

-- The connection check's table, and the clients' leases.
CREATE TABLE CROOTGROUP (ID INTEGER PRIMARY KEY);
INSERT INTO CROOTGROUP VALUES (1);
CREATE TABLE DTCLIENTLEASE (ID INTEGER PRIMARY KEY, LEASETIME TIMESTAMP);

-- The alarms. StateNumeric: low nibble the state (1 on, 2-7 multi-state, 8-14 analog limits),
-- 0x00f0 the log state, 0x100 unacknowledged, 0x200 disabled, 0x800 on.
CREATE TABLE CIAlarmObject (
  Id INTEGER PRIMARY KEY, Name VARCHAR, AlarmSource VARCHAR, DisplayName VARCHAR, Description VARCHAR,
  Equipment VARCHAR, Comment VARCHAR, AlarmType VARCHAR, TypeNum SMALLINT,
  AlarmArea INTEGER, AlarmCategory INTEGER, Priority INTEGER, AlarmPrivilege INTEGER,
  HelpPage VARCHAR, PagingEnabled BIT, PagingGroup VARCHAR, CustomFilters VARCHAR ARRAY,
  Delay BIGINT, DeltaTime INTEGER, Historian SMALLINT, AcqError SMALLINT,
  StateNumeric SMALLINT, Quality INTEGER UNSIGNED, AlarmDisabled BIT,
  ConfigTime TIMESTAMP, AlarmLastUpdateTime TIMESTAMP, DisplayTime TIMESTAMP,
  OnTime TIMESTAMP, OffTime TIMESTAMP, AckTime TIMESTAMP);
INSERT INTO CIAlarmObject VALUES
  (1, 'PT101', 'Pump1', 'Pump 1 pressure', 'Pump 1 discharge pressure high high',
   'Plant.Pumps.Pump1', 'Check the discharge valve', 'Analog', 1,
   1, 1, 1, 0, 'pumps.html', 1, 'Mechanical', '["North","Pumps","","","","","",""]',
   0, 0, 1, 0, 286, 192, 0,
   '2026-11-30 12:00:00', '2026-12-02 08:15:00', '2026-12-02 08:15:00',
   '2026-12-02 08:15:00', NULL, NULL),
  (2, 'PS102', 'Pump2', 'Pump 2 running', 'Pump 2 running',
   'Plant.Pumps.Pump2', '', 'Digital', 0,
   1, 2, 2, 0, 'pumps.html', 0, '', '["North","Pumps","","","","","",""]',
   2000, 0, 1, 0, 177, 192, 0,
   '2026-11-30 12:00:00', '2026-12-02 07:45:00', '2026-12-02 07:40:00',
   '2026-12-02 07:40:00', NULL, '2026-12-02 07:45:00'),
  (3, 'FN201', 'Fan1', 'Fan 1 state', 'Fan 1 state',
   'Plant.Area2.Fan1', '', 'Multi-state digital', 3,
   2, 1, 3, 0, '', 0, '', '["South","Fans","","","","","",""]',
   0, 1200, 1, 0, 0, 192, 0,
   '2026-11-30 12:00:00', '2026-12-01 14:20:00', '2026-12-01 14:20:00',
   '2026-12-01 14:00:00', '2026-12-01 14:20:00', '2026-12-01 14:05:00'),
  (4, 'XV301', 'Valve1', 'Valve 1 position', 'Valve 1 not closed',
   'Plant.Area2.Valve1', 'Out of service for maintenance', 'Digital', 0,
   2, 2, 3, 0, '', 0, '', '["South","Valves","","","","","",""]',
   0, 0, 0, 0, 736, 192, 1,
   '2026-11-30 12:00:00', '2026-12-02 08:00:00', '2026-12-02 08:00:00',
   NULL, NULL, NULL);

CREATE TABLE CIAnalogAlarm (
  Id INTEGER PRIMARY KEY, Value REAL, SetPoint REAL, High REAL, HighHigh REAL, Low REAL, Lowlow REAL,
  Deviation REAL, Rate REAL, DeadBand REAL, HighDelay BIGINT, HighHighDelay BIGINT, LowDelay BIGINT,
  LowLowDelay BIGINT, DeviationDelay BIGINT, Format INTEGER);
INSERT INTO CIAnalogAlarm VALUES (1, 9.5, 6.0, 8.0, 9.0, 2.0, 1.0, 1.5, 0.5, 0.1, 5000, 2000, 5000, 2000, 0, 2);

CREATE TABLE CIMultiStateDigAlarm (
  Id INTEGER PRIMARY KEY, CurrentStateDesc VARCHAR, OldStateDesc VARCHAR, StateDescriptions VARCHAR ARRAY,
  SuppressionLevel INTEGER, SuppressionGroup INTEGER);
INSERT INTO CIMultiStateDigAlarm VALUES
  (3, 'Stopped', 'Overload', '["Stopped","Running","Overload","Tripped","","","",""]', 0, 0);

CREATE TABLE CAlarm (Id INTEGER PRIMARY KEY, Cookie INTEGER, Message VARCHAR, ReceiptTime TIMESTAMP);
INSERT INTO CAlarm VALUES
  (1, 101, 'Pump1 pressure high high', '2026-12-02 08:15:00.25'),
  (2, 102, 'Pump2 running', '2026-12-02 07:40:00.1'),
  (3, 103, 'Fan1 cleared', '2026-12-01 14:20:00.5'),
  (4, 104, 'Alarm disabled', '2026-12-02 08:00:00');

-- The alarm summary: one row per alarm episode (Id: the alarm's Id).
CREATE TABLE DTAlarmSummary (
  SummaryId INTEGER PRIMARY KEY, Id INTEGER, InvariantRecordId VARCHAR,
  OnTime TIMESTAMP, OffTime TIMESTAMP, AckTime TIMESTAMP, Duration INTEGER,
  UserName VARCHAR, UserFullName VARCHAR, UserDesc VARCHAR, UserLocation VARCHAR,
  NativeSumDesc VARCHAR, NativeComment VARCHAR, Value REAL, SetPoint REAL,
  SumState SMALLINT, StateNumeric SMALLINT);
INSERT INTO DTAlarmSummary VALUES
  (1, 1, 'S-0001', '2026-12-01 09:00:00', '2026-12-01 09:30:00', '2026-12-01 09:05:00', 1800,
   'Operator', 'Plant Operator', 'Shift A', 'Control room', 'Pump 1 discharge pressure high high', 'Valve was throttled', 9.2, 6.0, 0, 176),
  (2, 3, 'S-0002', '2026-12-01 14:00:00', '2026-12-01 14:20:00', '2026-12-01 14:05:00', 1200,
   'Operator', 'Plant Operator', 'Shift A', 'Control room', 'Fan 1 state', '', NULL, NULL, 0, 176),
  (3, 2, 'S-0003', '2026-12-02 07:40:00', NULL, '2026-12-02 07:45:00', 0,
   'Engineer', 'Plant Engineer', 'Day shift', 'Workshop', 'Pump 2 running', '', NULL, NULL, 1, 177),
  (4, 1, 'S-0004', '2026-12-02 08:15:00', NULL, NULL, 0,
   '', '', '', '', 'Pump 1 discharge pressure high high', '', 9.5, 6.0, 14, 286);

-- The event journal: one row per event (Id: the alarm's Id; CustomNumericField2 the state number,
-- CustomNumericField3 the quality, its high byte the time quality).
CREATE TABLE CDBEventJournal (
  RecordId VARCHAR PRIMARY KEY, Id INTEGER, InvariantRecordId VARCHAR, SeqNo INTEGER, CommentNo INTEGER,
  RecordTime TIMESTAMP, ReceiptTime TIMESTAMP, Source VARCHAR, Message VARCHAR, CustomStringField VARCHAR,
  User VARCHAR, ClientAddressDesc VARCHAR, Category VARCHAR,
  CustomNumericField2 SMALLINT, CustomNumericField3 INTEGER UNSIGNED);
INSERT INTO CDBEventJournal VALUES
  ('J-0001', 1, 'S-0001', 1, 0, '2026-12-01 09:00:00', '2026-12-01 09:00:00.2', 'Pump1', 'Pump1 pressure high high', 'Pump 1 discharge pressure high high', '', '', 'Alarm', 286, 192),
  ('J-0002', 1, 'S-0001', 2, 0, '2026-12-01 09:05:00', '2026-12-01 09:05:00.1', 'Pump1', 'Alarm acknowledged', 'Pump 1 discharge pressure high high', 'Operator', 'Control room', 'Alarm', 190, 192),
  ('J-0003', 1, 'S-0001', 3, 1, '2026-12-01 09:30:00', '2026-12-01 09:30:00.3', 'Pump1', 'Pump1 pressure normal', 'Pump 1 discharge pressure high high', '', '', 'Alarm', 176, 192),
  ('J-0004', 3, 'S-0002', 4, 0, '2026-12-01 14:00:00', '2026-12-01 14:00:00.4', 'Fan1', 'Fan1 overload', 'Fan 1 state', '', '', 'Alarm', 274, 192),
  ('J-0005', 3, 'S-0002', 5, 0, '2026-12-01 14:05:00', '2026-12-01 14:05:00.2', 'Fan1', 'Alarm acknowledged', 'Fan 1 state', 'Operator', 'Control room', 'Alarm', 178, 192),
  ('J-0006', 3, 'S-0002', 6, 0, '2026-12-01 14:20:00', '2026-12-01 14:20:00.5', 'Fan1', 'Fan1 stopped', 'Fan 1 state', '', '', 'Alarm', 32, 448),
  ('J-0007', 2, 'S-0003', 7, 0, '2026-12-02 07:40:00', '2026-12-02 07:40:00.1', 'Pump2', 'Pump2 running', 'Pump 2 running', '', '', 'Alarm', 273, 192),
  ('J-0008', 2, 'S-0003', 8, 0, '2026-12-02 07:45:00', '2026-12-02 07:45:00.2', 'Pump2', 'Alarm acknowledged', 'Pump 2 running', 'Engineer', 'Workshop', 'Alarm', 177, 192),
  ('J-0009', 4, NULL, 9, 0, '2026-12-02 08:00:00', '2026-12-02 08:00:00', 'Valve1', 'Alarm disabled', 'Valve 1 not closed', 'Engineer', 'Workshop', 'Event', 736, 192),
  ('J-0010', 1, 'S-0004', 10, 0, '2026-12-02 08:15:00', '2026-12-02 08:15:00.25', 'Pump1', 'Pump1 pressure high high', 'Pump 1 discharge pressure high high', '', '', 'Alarm', 286, 192);

-- The texts of the state numbers' parts.
CREATE TABLE DTAlarmState (StateBits TINYINT PRIMARY KEY, StateDesc VARCHAR);
INSERT INTO DTAlarmState VALUES
  (0, 'Off'), (1, 'On'), (2, 'State 2'), (3, 'State 3'), (4, 'State 4'), (5, 'State 5'), (6, 'State 6'), (7, 'State 7'),
  (8, 'Deviation high'), (9, 'Deviation low'), (10, 'Rate of change'), (11, 'Low'), (12, 'High'), (13, 'Low low'), (14, 'High high');
CREATE TABLE DTAlarmLogState (StateBits TINYINT PRIMARY KEY, StateDesc VARCHAR);
INSERT INTO DTAlarmLogState VALUES
  (0, 'None'), (16, 'Raised'), (32, 'Cleared unacknowledged'), (176, 'Acknowledged'), (192, 'Unacknowledged'),
  (208, 'Enabled'), (224, 'Disabled');
CREATE TABLE DTAlarmSumState (StateBits TINYINT PRIMARY KEY, StateDesc VARCHAR);
INSERT INTO DTAlarmSumState VALUES (0, 'Cleared'), (1, 'Active'), (14, 'High high');
CREATE TABLE DTTimeQuality (TimeQuality TINYINT PRIMARY KEY, TimeQualityDesc VARCHAR);
INSERT INTO DTTimeQuality VALUES (0, 'Good'), (1, 'Clock not synchronised');
CREATE TABLE DTAlarmType (TypeBits SMALLINT PRIMARY KEY, TypeDesc VARCHAR);
INSERT INTO DTAlarmType VALUES (0, 'Acknowledged'), (256, 'Unacknowledged'), (512, 'Disabled'), (768, 'Disabled unacknowledged');

-- The messages of the tracking events and their kinds (2 disabled, 3 enabled, 4 added, 5 deleted,
-- 6 modified).
CREATE TABLE DTTranslation (Description VARCHAR PRIMARY KEY, Type TINYINT);
INSERT INTO DTTranslation VALUES
  ('Alarm disabled', 2), ('Alarm enabled', 3), ('Alarm added', 4), ('Alarm deleted', 5), ('Alarm modified', 6);
