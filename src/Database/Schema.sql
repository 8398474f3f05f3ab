-- The tables that the mobile account controller reads and writes (T-SQL; the SQL Server
-- stand-in runs it on SQLite, so sizes are given and case-insensitive columns name the collation)
CREATE TABLE [UserAccounts] (
	UserID nvarchar(100) COLLATE SQL_Latin1_General_CP1_CI_AS NOT NULL PRIMARY KEY,
	FirstName nvarchar(100),
	Surname nvarchar(100),
	MobileHomePage nvarchar(100),
	MobileMaxRecords int,
	YubiType nvarchar(10),
	YubiSecretKey varbinary(256),
	YubiTOTPTimeStep int,
	YubiTOTPClockDrift int,
	YubiHOTPUserCounter int,
	YubiHOTPOTPDigits int,
	RADIUSUserName nvarchar(100) COLLATE SQL_Latin1_General_CP1_CI_AS,
	CultureInfo nvarchar(20)
);

CREATE TABLE [UserAccountPolicies] (
	UserID nvarchar(100) COLLATE SQL_Latin1_General_CP1_CI_AS NOT NULL,
	MobileHomePage nvarchar(100),
	MobileMaxRecords int
);

CREATE TABLE [SystemSettings] (
	MaintenanceModeUserID nvarchar(100),
	MobileBrutForceAttempts int,
	MobileAuthenticationOption int,
	MobileSAMLLogoutURL nvarchar(255),
	YubicoClientID nvarchar(50),
	YubicoSecretKey nvarchar(100),
	YubicoAPIUrl nvarchar(255),
	TOTPMaxClockDrift int,
	HOTPLookAheadWindowSize int,
	RADIUSServerIP nvarchar(100),
	RADIUSServerPort int,
	RADIUSSecret varbinary(256),
	RADIUSRetries int,
	RADIUSSendTimeout int,
	RADIUSReceiveTimeout int,
	RADIUSTTL int,
	FailedLoginAlertEmail nvarchar(255)
);

CREATE TABLE [Auditing] (
	UserID nvarchar(100),
	FirstName nvarchar(100),
	Surname nvarchar(100),
	Activity nvarchar(100),
	Description nvarchar(4000),
	PasswordListID int,
	PasswordID int,
	MobileClient int,
	DateTime datetime
);
