-- Raldator.LibUtils database for MariaDB: the tables and the stored procedures the library calls
-- (the SQL Server originals rewritten in their plainest working form).
--
-- The database user the library connects as (run once as root, e.g. `sudo mysql`):
--   CREATE USER IF NOT EXISTS 'raldator'@'localhost' IDENTIFIED BY 'raldator';
--   CREATE USER IF NOT EXISTS 'raldator'@'127.0.0.1' IDENTIFIED BY 'raldator';
--   GRANT ALL PRIVILEGES ON *.* TO 'raldator'@'localhost';
--   GRANT ALL PRIVILEGES ON *.* TO 'raldator'@'127.0.0.1';
-- Load into an empty (or earlier loaded) database:
--   mysql -e 'CREATE DATABASE IF NOT EXISTS raldator'; mysql raldator < db/raldator.sql
-- Connection string: Server=localhost;Port=3306;Database=raldator;User ID=raldator;Password=raldator;
--
-- Conventions (the SqlClient replacement in stubs/SqlClient relies on them):
--  * procedure parameters carry the callers' names without '@'; a parameter the caller leaves out
--    arrives as NULL and the procedure applies the default itself;
--  * a T-SQL RETURN value is the last parameter, OUT ReturnValue INT;
--  * inside procedures every column is qualified by its table alias, since a parameter of the same
--    name would otherwise win;
--  * booleans are TINYINT(1); UserStatus: 1 IDSAdmin, 2 SuperAdmin, 3 Administrator, 4 User,
--    6 PrintOperator, 7 Guest (a lower number is more privilege).

SET NAMES utf8mb4;
SET FOREIGN_KEY_CHECKS = 0;

-- ---------------------------------------------------------------- tables
DROP TABLE IF EXISTS SystemOptions, Organisations, Users, `Groups`, GroupMembership, ContactList,
	Letters, LetterInserts, TemplateInserts, Templates, TemplateCategories, TemplateGroupMembership,
	Mailsort, Outputs, OutputSelection, Envelopes, Backgrounds, LetterBatches, ReportProcedures, Reports,
	SSCPostcodes, SSCPostTowns, EmailType;

CREATE TABLE SystemOptions (
	RecordID INT AUTO_INCREMENT PRIMARY KEY,
	RecordName VARCHAR(32) NOT NULL DEFAULT '',
	PostingDeadline VARCHAR(19) NOT NULL DEFAULT '',
	BasePrice DECIMAL(14,4) NULL, FirstClassPremium DECIMAL(14,4) NULL, LargeLetterPremium DECIMAL(14,4) NULL,
	EnvelopePremium DECIMAL(14,4) NULL, SheetPrice DECIMAL(14,4) NULL, MonoPrice DECIMAL(14,4) NULL, ColourPrice DECIMAL(14,4) NULL,
	ClientOptions INT NOT NULL DEFAULT 0,
	Deleted TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE Organisations (
	OrganisationID INT AUTO_INCREMENT PRIMARY KEY,
	OrganisationName VARCHAR(100) NOT NULL DEFAULT '',
	Active TINYINT(1) NOT NULL DEFAULT 1,
	Address1 VARCHAR(100) NOT NULL DEFAULT '', Address2 VARCHAR(100) NOT NULL DEFAULT '',
	Address3 VARCHAR(100) NOT NULL DEFAULT '', TownCity VARCHAR(100) NOT NULL DEFAULT '',
	County INT NOT NULL DEFAULT 0,
	PostCode VARCHAR(16) NOT NULL DEFAULT '',
	Country INT NOT NULL DEFAULT 223,
	AddressFontName VARCHAR(64) NOT NULL DEFAULT 'Arial',
	AddressFontSize INT NOT NULL DEFAULT 10,
	ArchivePeriodDays INT NOT NULL DEFAULT 0,
	OrganisationFlags INT NOT NULL DEFAULT 0,
	LetterIndent INT NOT NULL DEFAULT 0,
	OptionsID INT NOT NULL DEFAULT 1,
	MaxUsers INT NOT NULL DEFAULT 5			-- licensed users; negative = unlimited
);

CREATE TABLE Users (
	UserID INT AUTO_INCREMENT PRIMARY KEY,
	UserName VARCHAR(255) NOT NULL,
	Password VARCHAR(255) NULL,
	FirstName VARCHAR(100) NOT NULL DEFAULT '', LastName VARCHAR(100) NOT NULL DEFAULT '',
	Active TINYINT(1) NOT NULL DEFAULT 1,
	UserStatusID INT NOT NULL DEFAULT 4,
	OrganisationID INT NOT NULL,
	JobTitle VARCHAR(100) NOT NULL DEFAULT '', Telephone VARCHAR(50) NOT NULL DEFAULT '',
	Mobile VARCHAR(50) NOT NULL DEFAULT '', Email VARCHAR(255) NOT NULL DEFAULT '',
	SignatureImage VARCHAR(255) NOT NULL DEFAULT '',
	StartDate DATETIME NULL,
	LastVisit DATETIME NULL,
	FailedLogonAttempts INT NOT NULL DEFAULT 0,
	LastFailedLogon DATETIME NULL,
	KEY (UserName), KEY (OrganisationID)
);

CREATE TABLE `Groups` (GroupID INT PRIMARY KEY, GroupName VARCHAR(50) NOT NULL);
CREATE TABLE GroupMembership (UserID INT NOT NULL, GroupID INT NOT NULL, PRIMARY KEY (UserID, GroupID));

CREATE TABLE ContactList (
	ContactID INT AUTO_INCREMENT PRIMARY KEY,
	UserID INT NOT NULL,
	NameAndAddress TEXT NOT NULL,
	PostCode VARCHAR(16) NOT NULL DEFAULT '',
	KEY (UserID)
);

CREATE TABLE Letters (
	UniqueID BIGINT AUTO_INCREMENT PRIMARY KEY,
	TypeID INT NOT NULL DEFAULT 0,
	StatusID INT NOT NULL DEFAULT 2,
	LetterName VARCHAR(255) NOT NULL DEFAULT '',
	SendingUserID INT NOT NULL DEFAULT 0,
	OrganisationID INT NOT NULL DEFAULT 0,
	Body LONGBLOB NOT NULL,
	RecipientName VARCHAR(255) NOT NULL DEFAULT '',
	RecipientAddress TEXT NOT NULL,
	PostCode VARCHAR(16) NOT NULL DEFAULT '',
	SSC VARCHAR(16) NOT NULL DEFAULT '',
	Zone CHAR(1) NOT NULL DEFAULT '',
	DPS VARCHAR(16) NOT NULL DEFAULT '',
	TemplateID INT NOT NULL DEFAULT 0,
	OutputID INT NOT NULL DEFAULT 0,
	Colour TINYINT(1) NOT NULL DEFAULT 0,
	FirstClass TINYINT(1) NOT NULL DEFAULT 0,
	LetterFlags INT NOT NULL DEFAULT 0,
	RecipientEmail TEXT NULL,
	SideCount INT NOT NULL DEFAULT 0,
	RequiredSheets INT NOT NULL DEFAULT 0,
	Supplements INT NOT NULL DEFAULT 0,
	CombineHash BIGINT NOT NULL DEFAULT 0,
	SubmitCode VARCHAR(100) NULL,
	ReturnCode INT NOT NULL DEFAULT 0,
	ReturnedDate DATETIME NULL,
	BatchID INT NOT NULL DEFAULT 0,
	CreatedDate DATETIME NOT NULL,
	PrintedDate DATETIME NULL,
	CustomDataField1 VARCHAR(255) NULL, CustomDataField2 VARCHAR(255) NULL, CustomDataField3 VARCHAR(255) NULL,
	CustomDataField4 VARCHAR(255) NULL, CustomDataField5 VARCHAR(255) NULL, CustomDataField6 VARCHAR(255) NULL,
	CustomDataField7 VARCHAR(255) NULL, CustomDataField8 VARCHAR(255) NULL, CustomDataField9 VARCHAR(255) NULL,
	CustomDataField10 VARCHAR(255) NULL,
	KEY (SendingUserID), KEY (OrganisationID), KEY (SubmitCode), KEY (BatchID), KEY (StatusID)
);

CREATE TABLE LetterInserts (
	InsertID INT AUTO_INCREMENT PRIMARY KEY,
	LetterID BIGINT NOT NULL,
	TypeID INT NOT NULL DEFAULT 3,
	AttachmentFlags INT NOT NULL DEFAULT 0,
	IncludeOrder INT NOT NULL DEFAULT 0,
	Filename VARCHAR(1024) NOT NULL DEFAULT '',
	InsertRef VARCHAR(255) NULL,
	DeletePending TINYINT(1) NOT NULL DEFAULT 0,
	KEY (LetterID)
);

CREATE TABLE TemplateInserts (
	InsertID INT AUTO_INCREMENT PRIMARY KEY,
	TemplateID INT NOT NULL,
	TypeID INT NOT NULL DEFAULT 3,
	AttachmentFlags INT NOT NULL DEFAULT 0,
	IncludeOrder INT NOT NULL DEFAULT 0,
	Filename VARCHAR(1024) NOT NULL DEFAULT '',
	InsertRef VARCHAR(255) NULL,
	DeletePending TINYINT(1) NOT NULL DEFAULT 0,
	KEY (TemplateID)
);

CREATE TABLE Templates (
	TemplateID INT AUTO_INCREMENT PRIMARY KEY,
	Title VARCHAR(255) NOT NULL DEFAULT '',
	Body LONGTEXT NOT NULL,
	OrganisationID INT NOT NULL DEFAULT 0,
	Active TINYINT(1) NOT NULL DEFAULT 1,
	ReadOnly TINYINT(1) NOT NULL DEFAULT 0,
	SelectedOutputID INT NOT NULL DEFAULT 0,
	BackgroundID INT NOT NULL DEFAULT 0,
	EnvelopeID INT NOT NULL DEFAULT 1,
	TemplateFlags INT NOT NULL DEFAULT 0,
	TemplateCategoryID INT NOT NULL DEFAULT 1,
	BuiltIn TINYINT(1) NOT NULL DEFAULT 0,
	KEY (OrganisationID)
);

CREATE TABLE TemplateCategories (
	TemplateCategoryID INT AUTO_INCREMENT PRIMARY KEY,
	CategoryName VARCHAR(100) NOT NULL DEFAULT 'Default',
	OrganisationID INT NOT NULL DEFAULT 1,
	Active TINYINT(1) NOT NULL DEFAULT 1
);

CREATE TABLE TemplateGroupMembership (TemplateID INT NOT NULL, GroupID INT NOT NULL, PRIMARY KEY (TemplateID, GroupID));

CREATE TABLE Mailsort (
	MailsortID INT AUTO_INCREMENT PRIMARY KEY,
	MailsortName VARCHAR(100) NOT NULL DEFAULT '',
	MailsortFlags INT NOT NULL DEFAULT 0,
	MinimumItems INT NOT NULL DEFAULT 0,
	MaxItemsPerFile INT NOT NULL DEFAULT 0,
	MaxSheetsPerFile INT NOT NULL DEFAULT 0,
	BarcodeType INT NOT NULL DEFAULT 0,
	LabelType INT NOT NULL DEFAULT 0,
	Product VARCHAR(50) NOT NULL DEFAULT '',
	Class CHAR(1) NOT NULL DEFAULT '',
	Format CHAR(1) NOT NULL DEFAULT '',
	Description VARCHAR(255) NOT NULL DEFAULT ''
);

CREATE TABLE Outputs (
	OutputID INT AUTO_INCREMENT PRIMARY KEY,
	Name VARCHAR(100) NOT NULL DEFAULT '',
	Path VARCHAR(1024) NOT NULL DEFAULT '',
	PrinterName VARCHAR(255) NOT NULL DEFAULT '',
	Active TINYINT(1) NOT NULL DEFAULT 1,
	PrintToFile TINYINT(1) NOT NULL DEFAULT 0, PrintDirect TINYINT(1) NOT NULL DEFAULT 0,
	PrintOther TINYINT(1) NOT NULL DEFAULT 0, LPRProtocol TINYINT(1) NOT NULL DEFAULT 0,
	OutputFlags INT NOT NULL DEFAULT 0,
	ReleaseType INT NOT NULL DEFAULT 0,
	AutoReleaseCount INT NOT NULL DEFAULT 0,
	AutoReleaseTimes VARCHAR(255) NOT NULL DEFAULT '',
	OMRset INT NOT NULL DEFAULT 0,
	MailsortID INT NOT NULL DEFAULT 1,
	EnvelopeID INT NOT NULL DEFAULT 1,
	Media1 VARCHAR(100) NOT NULL DEFAULT '', Media2 VARCHAR(100) NOT NULL DEFAULT '',
	SummaryEmail VARCHAR(255) NOT NULL DEFAULT '',
	SecondaryOutputID INT NOT NULL DEFAULT 0,
	FinalFilenameFirstField VARCHAR(100) NOT NULL DEFAULT '', FinalFilenameSecondField VARCHAR(100) NOT NULL DEFAULT '',
	FinalFilenameThirdField VARCHAR(100) NOT NULL DEFAULT '', FinalFilenameFourthField VARCHAR(100) NOT NULL DEFAULT ''
);

CREATE TABLE OutputSelection (
	SelectionID INT AUTO_INCREMENT PRIMARY KEY,
	OrganisationID INT NOT NULL,
	PaperSize INT NULL,				-- NULL = any
	FirstClass TINYINT(1) NULL,
	Colour TINYINT(1) NULL,
	OutputID INT NOT NULL DEFAULT 10,
	SelectionOrder INT NOT NULL DEFAULT 0,
	KEY (OrganisationID)
);

CREATE TABLE Envelopes (
	EnvelopeID INT AUTO_INCREMENT PRIMARY KEY,
	OrganisationID INT NOT NULL DEFAULT 1,
	EnvelopeName VARCHAR(100) NOT NULL DEFAULT '',
	MaxSheets INT NOT NULL DEFAULT 8,
	Active TINYINT(1) NOT NULL DEFAULT 1,
	EnvelopeFlags INT NOT NULL DEFAULT 0,
	Box_X INT NOT NULL DEFAULT 0, Box_Y INT NOT NULL DEFAULT 0, Box_W INT NOT NULL DEFAULT 0, Box_H INT NOT NULL DEFAULT 0,
	Addr_X INT NOT NULL DEFAULT 0, Addr_Y INT NOT NULL DEFAULT 0,
	UID_X INT NOT NULL DEFAULT 0, UID_Y INT NOT NULL DEFAULT 0,
	SSC_X INT NOT NULL DEFAULT 0, SSC_Y INT NOT NULL DEFAULT 0,
	CBC_X INT NOT NULL DEFAULT 0, CBC_Y INT NOT NULL DEFAULT 0,
	MM_X INT NOT NULL DEFAULT 0, MM_Y INT NOT NULL DEFAULT 0
);

CREATE TABLE Backgrounds (
	BackgroundID INT AUTO_INCREMENT PRIMARY KEY,
	Name VARCHAR(255) NOT NULL DEFAULT '',
	Active TINYINT(1) NOT NULL DEFAULT 1,
	OrganisationID INT NOT NULL DEFAULT 1,
	FrontIsContinuation TINYINT(1) NOT NULL DEFAULT 0,
	BackgroundFlags INT NOT NULL DEFAULT 0		-- Public 0x10: usable by every organisation
);

CREATE TABLE LetterBatches (
	BatchID INT AUTO_INCREMENT PRIMARY KEY,
	BatchNumber VARCHAR(100) NOT NULL DEFAULT '',
	PrintedDate DATETIME NOT NULL,
	CollectionDate DATETIME NULL,
	FileName VARCHAR(1024) NOT NULL DEFAULT '',
	SSC VARCHAR(16) NOT NULL DEFAULT '',
	ItemCount INT NOT NULL DEFAULT 0,
	OutputID INT NOT NULL DEFAULT 0,
	MailpieceCount INT NOT NULL DEFAULT 0,
	MailmarkManifest VARCHAR(255) NOT NULL DEFAULT '',
	MailmarkBatch VARCHAR(255) NOT NULL DEFAULT '',
	Consignment VARCHAR(1024) NOT NULL DEFAULT '',
	BatchFlags INT NOT NULL DEFAULT 0,
	ScanCode INT NOT NULL DEFAULT 0
);

CREATE TABLE ReportProcedures (
	SqlProcID INT AUTO_INCREMENT PRIMARY KEY,
	SqlStoredProcedure VARCHAR(128) NOT NULL
);

CREATE TABLE Reports (
	ReportID INT AUTO_INCREMENT PRIMARY KEY,
	Name VARCHAR(255) NOT NULL DEFAULT '',
	ReportDescription VARCHAR(1024) NOT NULL DEFAULT '',
	Active TINYINT(1) NOT NULL DEFAULT 1,
	OrganisationID INT NOT NULL DEFAULT 1,
	UserID INT NOT NULL DEFAULT 0,
	EmailRecipient VARCHAR(1024) NOT NULL DEFAULT '',
	Frequency INT NOT NULL DEFAULT 4,
	ReportFlags INT NOT NULL DEFAULT 0,
	SqlProcID INT NOT NULL DEFAULT 0,
	LastRunOK TINYINT(1) NOT NULL DEFAULT 0,
	LastRunDate DATETIME NULL,
	RunNow TINYINT(1) NOT NULL DEFAULT 0,
	RunStartDate DATETIME NULL,
	RunEndDate DATETIME NULL
);

-- Royal Mail Sortation Scheme Codes: shipped empty, loaded from Royal Mail's data.
CREATE TABLE SSCPostcodes (
	out_code VARCHAR(8) NOT NULL,
	sector CHAR(1) NOT NULL DEFAULT '',
	SSC VARCHAR(16) NOT NULL,
	Zone CHAR(1) NOT NULL DEFAULT '',
	PRIMARY KEY (out_code, sector)
);
CREATE TABLE SSCPostTowns (
	town VARCHAR(100) NOT NULL PRIMARY KEY,
	SSC VARCHAR(16) NOT NULL
);

-- Read with SELECT * FROM [EmailType] ORDER BY TypeID; rows 0 standard, 1 SMS, 2 NHS secure.
CREATE TABLE EmailType (
	TypeID INT PRIMARY KEY,
	Server VARCHAR(255) NOT NULL DEFAULT '',
	EmailFlags INT NOT NULL DEFAULT 0,
	`From` VARCHAR(255) NOT NULL DEFAULT '',
	SMSFields VARCHAR(1024) NOT NULL DEFAULT '',
	`User` VARCHAR(255) NOT NULL DEFAULT '',
	Password VARCHAR(255) NOT NULL DEFAULT '',
	Port INT NOT NULL DEFAULT 25
);

-- ---------------------------------------------------------------- seed data
INSERT INTO SystemOptions (RecordID, RecordName, PostingDeadline, BasePrice, FirstClassPremium, LargeLetterPremium, EnvelopePremium, SheetPrice, MonoPrice, ColourPrice)
	VALUES (1, 'Standard', '17:00:00', 50, 20, 40, 0, 5, 3, 10);
INSERT INTO Organisations (OrganisationID, OrganisationName, Active, OptionsID, MaxUsers) VALUES (1, 'System', 1, 1, -1);
INSERT INTO `Groups` VALUES (1, 'Default'), (2, 'Guests');
INSERT INTO TemplateCategories (TemplateCategoryID, CategoryName, OrganisationID, Active) VALUES (1, 'None', 1, 1);
INSERT INTO Envelopes (EnvelopeID, OrganisationID, EnvelopeName, MaxSheets, Active, EnvelopeFlags, Box_X, Box_Y, Box_W, Box_H, Addr_X, Addr_Y, UID_X, UID_Y, SSC_X, SSC_Y, CBC_X, CBC_Y, MM_X, MM_Y)
	VALUES (1, 1, 'DL', 8, 1, 8, 20, 45, 90, 40, 6, 6, 60, 20, 60, 6, 20, 30, 0, 0);
INSERT INTO Mailsort (MailsortID, MailsortName, Description) VALUES (1, 'None', 'No mailsort');
INSERT INTO Outputs (OutputID, Name, Active, PrintToFile, MailsortID, EnvelopeID) VALUES (10, 'Default', 1, 1, 1, 1);
INSERT INTO EmailType (TypeID, Server, EmailFlags, `From`, SMSFields, `User`, Password, Port) VALUES
	(0, 'localhost', 0, 'raldator@localhost', '', '', '', 25),
	(1, 'localhost', 0, 'raldator@localhost', '[[sender[=]Raldator]][[domain[=]sms.localhost]]', '', '', 25),
	(2, 'localhost', 0, 'raldator@localhost', '', '', '', 25);

SET FOREIGN_KEY_CHECKS = 1;

-- ---------------------------------------------------------------- views shared by several readers
CREATE OR REPLACE VIEW LetterDetails AS
	SELECT l.UniqueID, l.TypeID, l.StatusID, l.RecipientName, l.RecipientAddress, l.PostCode AS Postcode, l.SSC, l.DPS, l.Zone,
		l.LetterFlags, l.Colour, l.FirstClass, l.SideCount, l.Supplements, l.TemplateID, l.OutputID, l.OrganisationID,
		l.Body, l.CombineHash, l.RequiredSheets, l.RecipientEmail, l.SubmitCode, l.BatchID, l.LetterName,
		IFNULL(t.Title, '') AS TemplateName, l.SendingUserID, IFNULL(u.UserName, '') AS SendingUsername,
		TRIM(CONCAT(IFNULL(u.FirstName, ''), ' ', IFNULL(u.LastName, ''))) AS SendingUser,
		l.CreatedDate, l.PrintedDate, l.ReturnCode, l.ReturnedDate
	FROM Letters l LEFT JOIN Templates t ON t.TemplateID = l.TemplateID LEFT JOIN Users u ON u.UserID = l.SendingUserID;

CREATE OR REPLACE VIEW UserDetails AS
	SELECT u.UserID, u.UserName, u.FirstName, u.LastName, u.Active, u.UserStatusID, u.Email, IFNULL(o.OrganisationName, '') AS OrganisationName,
		u.OrganisationID, u.JobTitle, u.Telephone, u.Mobile, u.SignatureImage, u.StartDate, u.LastVisit, u.FailedLogonAttempts
	FROM Users u LEFT JOIN Organisations o ON o.OrganisationID = u.OrganisationID;

CREATE OR REPLACE VIEW OutputDetails AS
	SELECT o.*, IFNULL(e.MaxSheets, 0) AS MaxSheets, m.MailsortName, m.MailsortFlags, m.MinimumItems, m.MaxItemsPerFile, m.MaxSheetsPerFile,
		m.BarcodeType, m.LabelType, m.Product, m.Class, m.Format, m.Description
	FROM Outputs o LEFT JOIN Envelopes e ON e.EnvelopeID = o.EnvelopeID LEFT JOIN Mailsort m ON m.MailsortID = o.MailsortID;

DELIMITER //

-- ---------------------------------------------------------------- letters
DROP PROCEDURE IF EXISTS GetLetterDetails //
CREATE PROCEDURE GetLetterDetails(IN LetterID BIGINT)
BEGIN
	SELECT d.* FROM LetterDetails d WHERE d.UniqueID = LetterID;
END //

DROP PROCEDURE IF EXISTS GetLetterBySubmitCode //
CREATE PROCEDURE GetLetterBySubmitCode(IN SubmitCode VARCHAR(100), IN PostCode VARCHAR(16))
BEGIN
	SELECT d.* FROM LetterDetails d
	WHERE d.SubmitCode = SubmitCode AND (PostCode IS NULL OR d.Postcode = PostCode)
	ORDER BY d.UniqueID LIMIT 1;
END //

DROP PROCEDURE IF EXISTS AddOrUpdateLetter //
CREATE PROCEDURE AddOrUpdateLetter(IN AdminLevel INT, IN LetterID BIGINT, IN Name VARCHAR(255), IN TypeID INT, IN StatusID INT,
	IN UserID BIGINT, IN OrganisationID BIGINT, IN Body LONGBLOB, IN RecipientName VARCHAR(255), IN RecipientAddress TEXT,
	IN PostCode VARCHAR(16), IN SSC VARCHAR(16), IN Zone VARCHAR(1), IN DPS VARCHAR(16), IN TemplateID INT, IN OutputID INT,
	IN Colour TINYINT(1), IN FirstClass TINYINT(1), IN LetterFlags INT, IN RecipientEmail TEXT, IN Pages INT, IN RequiredSheets INT,
	IN Supplements INT, IN CombineHash BIGINT, IN SubmitCode VARCHAR(100), IN ReturnCode INT, OUT ReturnValue INT)
BEGIN
	-- LetterID 0 inserts; StatusID 0 (Unchanged) keeps the status; parameters left out keep their values.
	IF IFNULL(LetterID, 0) = 0 THEN
		INSERT INTO Letters (TypeID, StatusID, LetterName, SendingUserID, OrganisationID, Body, RecipientName, RecipientAddress, PostCode,
			SSC, Zone, DPS, TemplateID, OutputID, Colour, FirstClass, LetterFlags, RecipientEmail, SideCount, RequiredSheets, Supplements,
			CombineHash, SubmitCode, ReturnCode, CreatedDate)
		VALUES (IFNULL(TypeID, 0), IF(IFNULL(StatusID, 0) = 0, 2, StatusID), IFNULL(Name, ''), IFNULL(UserID, 0), IFNULL(OrganisationID, 0),
			IFNULL(Body, ''), IFNULL(RecipientName, ''), IFNULL(RecipientAddress, ''), IFNULL(PostCode, ''), IFNULL(SSC, ''), IFNULL(Zone, ''),
			IFNULL(DPS, ''), IFNULL(TemplateID, 0), IFNULL(OutputID, 0), IFNULL(Colour, 0), IFNULL(FirstClass, 0), IFNULL(LetterFlags, 0),
			RecipientEmail, IFNULL(Pages, 0), IFNULL(RequiredSheets, 0), IFNULL(Supplements, 0), IFNULL(CombineHash, 0), SubmitCode,
			IFNULL(ReturnCode, 0), NOW());
		SET ReturnValue = LAST_INSERT_ID();
	ELSE
		UPDATE Letters l SET l.TypeID = IFNULL(TypeID, l.TypeID), l.StatusID = IF(IFNULL(StatusID, 0) = 0, l.StatusID, StatusID),
			l.LetterName = IFNULL(Name, l.LetterName), l.SendingUserID = IFNULL(UserID, l.SendingUserID),
			l.OrganisationID = IFNULL(OrganisationID, l.OrganisationID), l.Body = IFNULL(Body, l.Body),
			l.RecipientName = IFNULL(RecipientName, l.RecipientName), l.RecipientAddress = IFNULL(RecipientAddress, l.RecipientAddress),
			l.PostCode = IFNULL(PostCode, l.PostCode), l.SSC = IFNULL(SSC, l.SSC), l.Zone = IFNULL(Zone, l.Zone), l.DPS = IFNULL(DPS, l.DPS),
			l.TemplateID = IFNULL(TemplateID, l.TemplateID), l.OutputID = IFNULL(OutputID, l.OutputID), l.Colour = IFNULL(Colour, l.Colour),
			l.FirstClass = IFNULL(FirstClass, l.FirstClass), l.LetterFlags = IFNULL(LetterFlags, l.LetterFlags),
			l.RecipientEmail = IFNULL(RecipientEmail, l.RecipientEmail), l.SideCount = IFNULL(Pages, l.SideCount),
			l.RequiredSheets = IFNULL(RequiredSheets, l.RequiredSheets), l.Supplements = IFNULL(Supplements, l.Supplements),
			l.CombineHash = IFNULL(CombineHash, l.CombineHash), l.SubmitCode = IFNULL(SubmitCode, l.SubmitCode),
			l.ReturnCode = IFNULL(ReturnCode, l.ReturnCode)
		WHERE l.UniqueID = LetterID;
		SET ReturnValue = LetterID;
	END IF;
END //

DROP PROCEDURE IF EXISTS GetLetterInserts //
CREATE PROCEDURE GetLetterInserts(IN LetterID BIGINT)
BEGIN
	SELECT i.Filename, i.TypeID, i.IncludeOrder, i.AttachmentFlags, i.InsertRef FROM LetterInserts i
	WHERE i.LetterID = LetterID ORDER BY i.IncludeOrder, i.InsertID;
END //

DROP PROCEDURE IF EXISTS FlagLetterInsertsForDeletion //
CREATE PROCEDURE FlagLetterInsertsForDeletion(IN LetterID BIGINT)
BEGIN
	UPDATE LetterInserts i SET i.DeletePending = 1 WHERE i.LetterID = LetterID;
END //

DROP PROCEDURE IF EXISTS AddOrUpdateLetterInsert //
CREATE PROCEDURE AddOrUpdateLetterInsert(IN LetterID BIGINT, IN TypeID INT, IN AttachmentFlags INT, IN IncludeOrder INT,
	IN Filename VARCHAR(1024), IN InsertRef VARCHAR(255))
BEGIN
	DECLARE v_id INT DEFAULT NULL;
	SELECT MIN(i.InsertID) INTO v_id FROM LetterInserts i
	WHERE i.LetterID = LetterID AND i.IncludeOrder = IFNULL(IncludeOrder, 0) AND i.Filename = IFNULL(Filename, '');
	IF v_id IS NULL THEN
		INSERT INTO LetterInserts (LetterID, TypeID, AttachmentFlags, IncludeOrder, Filename, InsertRef, DeletePending)
		VALUES (LetterID, IFNULL(TypeID, 3), IFNULL(AttachmentFlags, 0), IFNULL(IncludeOrder, 0), IFNULL(Filename, ''), InsertRef, 0);
	ELSE
		UPDATE LetterInserts i SET i.TypeID = IFNULL(TypeID, 3), i.AttachmentFlags = IFNULL(AttachmentFlags, 0), i.InsertRef = InsertRef,
			i.DeletePending = 0 WHERE i.InsertID = v_id;
	END IF;
END //

DROP PROCEDURE IF EXISTS DeleteLetterInsertsMarkedAsDeletePending //
CREATE PROCEDURE DeleteLetterInsertsMarkedAsDeletePending(IN LetterID BIGINT)
BEGIN
	DELETE i FROM LetterInserts i WHERE i.LetterID = LetterID AND i.DeletePending = 1;
END //

DROP PROCEDURE IF EXISTS DeleteLetter //
CREATE PROCEDURE DeleteLetter(IN LetterID BIGINT, IN UserID INT)
BEGIN
	-- the sender may delete a letter; so may an administrator of its organisation, or a (super) admin
	IF EXISTS (SELECT 1 FROM Letters l JOIN Users u ON u.UserID = UserID
		WHERE l.UniqueID = LetterID AND (l.SendingUserID = u.UserID OR u.UserStatusID <= 2
			OR (u.UserStatusID = 3 AND u.OrganisationID = l.OrganisationID))) THEN
		DELETE i FROM LetterInserts i WHERE i.LetterID = LetterID;
		DELETE l FROM Letters l WHERE l.UniqueID = LetterID;
	ELSE
		SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'This user may not delete the letter';
	END IF;
END //

-- XML id lists: <?xml version="1.0"?><uids><uid hash="...">ID</uid>...</uids>
DROP PROCEDURE IF EXISTS DeleteLettersXml //
CREATE PROCEDURE DeleteLettersXml(IN AllIdXml LONGTEXT)
BEGIN
	UPDATE Letters l JOIN JSON_TABLE(CONCAT('[', REPLACE(TRIM(ExtractValue(AllIdXml, '/uids/uid')), ' ', ','), ']'),
		'$[*]' COLUMNS (id BIGINT PATH '$')) x ON x.id = l.UniqueID
	SET l.StatusID = 10;
END //

DROP PROCEDURE IF EXISTS UpdateLettersXml //
CREATE PROCEDURE UpdateLettersXml(IN AllIdXml LONGTEXT, IN FileIsDeleted INT, IN ArchiveAndUpdateHash INT)
BEGIN
	-- archive the letters (ArchivedFileDeleted 0x28 and flag FileIsDeleted 0x2000 when the file is gone) and optionally store each hash
	UPDATE Letters l
		JOIN JSON_TABLE(CONCAT('[', REPLACE(TRIM(ExtractValue(AllIdXml, '/uids/uid')), ' ', ','), ']'),
			'$[*]' COLUMNS (n FOR ORDINALITY, id BIGINT PATH '$')) x ON x.id = l.UniqueID
		LEFT JOIN JSON_TABLE(CONCAT('[', REPLACE(TRIM(ExtractValue(AllIdXml, '/uids/uid/@hash')), ' ', ','), ']'),
			'$[*]' COLUMNS (n FOR ORDINALITY, hash BIGINT PATH '$')) h ON h.n = x.n AND IFNULL(ArchiveAndUpdateHash, 0) = 1
	SET l.StatusID = IF(IFNULL(FileIsDeleted, 0) = 1, 40, 4),
		l.LetterFlags = IF(IFNULL(FileIsDeleted, 0) = 1, l.LetterFlags | 0x2000, l.LetterFlags),
		l.CombineHash = IFNULL(h.hash, l.CombineHash);
END //

DROP PROCEDURE IF EXISTS UpdateLettersStatusIDXml //
CREATE PROCEDURE UpdateLettersStatusIDXml(IN AllIdXml LONGTEXT, IN NewStatus INT)
BEGIN
	UPDATE Letters l JOIN JSON_TABLE(CONCAT('[', REPLACE(TRIM(ExtractValue(AllIdXml, '/uids/uid')), ' ', ','), ']'),
		'$[*]' COLUMNS (id BIGINT PATH '$')) x ON x.id = l.UniqueID
	SET l.StatusID = NewStatus;
END //

DROP PROCEDURE IF EXISTS UpdateLettersStatusAndOutputXml //
CREATE PROCEDURE UpdateLettersStatusAndOutputXml(IN AllIdXml LONGTEXT, IN NewStatusID INT, IN NewOutputID INT)
BEGIN
	-- letters already downstream (Archived, OutputAssigned, Returned, Deleted, PrintingInProgress, ArchivedFileDeleted) are left alone
	UPDATE Letters l JOIN JSON_TABLE(CONCAT('[', REPLACE(TRIM(ExtractValue(AllIdXml, '/uids/uid')), ' ', ','), ']'),
		'$[*]' COLUMNS (id BIGINT PATH '$')) x ON x.id = l.UniqueID
	SET l.StatusID = NewStatusID, l.OutputID = NewOutputID
	WHERE l.StatusID NOT IN (4, 5, 6, 10, 33, 40);
END //

DROP PROCEDURE IF EXISTS UpdateLettersBatchIDXml //
CREATE PROCEDURE UpdateLettersBatchIDXml(IN AllIdXml LONGTEXT, IN BatchID BIGINT)
BEGIN
	UPDATE Letters l JOIN JSON_TABLE(CONCAT('[', REPLACE(TRIM(ExtractValue(AllIdXml, '/uids/uid')), ' ', ','), ']'),
		'$[*]' COLUMNS (id BIGINT PATH '$')) x ON x.id = l.UniqueID
	SET l.BatchID = BatchID;
END //

DROP PROCEDURE IF EXISTS UpdateAllLettersStatusAsUser //
CREATE PROCEDURE UpdateAllLettersStatusAsUser(IN UserID INT, IN StatusID INT, IN NewStatusID INT, IN FilterReference VARCHAR(255),
	IN FilterPerson VARCHAR(255), IN FilterPostcode VARCHAR(16), IN FilterDate VARCHAR(32), OUT ReturnValue INT)
BEGIN
	-- filters: empty or left out = no filter; text filters match anywhere; FilterDate is a day (yyyy-mm-dd or dd/mm/yyyy)
	DECLARE v_day DATE DEFAULT IF(IFNULL(FilterDate, '') = '', NULL, IF(FilterDate LIKE '%/%', STR_TO_DATE(FilterDate, '%d/%m/%Y'), DATE(FilterDate)));
	UPDATE Letters l SET l.StatusID = NewStatusID
	WHERE l.SendingUserID = UserID AND l.StatusID = StatusID
		AND (IFNULL(FilterReference, '') = '' OR l.LetterName LIKE CONCAT('%', FilterReference, '%'))
		AND (IFNULL(FilterPerson, '') = '' OR l.RecipientName LIKE CONCAT('%', FilterPerson, '%'))
		AND (IFNULL(FilterPostcode, '') = '' OR l.PostCode LIKE CONCAT('%', FilterPostcode, '%'))
		AND (v_day IS NULL OR DATE(l.CreatedDate) = v_day);
	SET ReturnValue = ROW_COUNT();
END //

DROP PROCEDURE IF EXISTS UpdateAllLettersStatusAsAdmin //
CREATE PROCEDURE UpdateAllLettersStatusAsAdmin(IN Type CHAR(1), IN TemplateID INT, IN OutputID INT, IN StatusID INT, IN NewStatusID INT,
	IN FilterReference VARCHAR(255), IN FilterPerson VARCHAR(255), IN FilterPostcode VARCHAR(16), IN FilterDate VARCHAR(32), OUT ReturnValue INT)
BEGIN
	-- Type 'T': the letters of TemplateID; 'O': the letters of OutputID; anything else: every letter in StatusID
	DECLARE v_day DATE DEFAULT IF(IFNULL(FilterDate, '') = '', NULL, IF(FilterDate LIKE '%/%', STR_TO_DATE(FilterDate, '%d/%m/%Y'), DATE(FilterDate)));
	UPDATE Letters l SET l.StatusID = NewStatusID
	WHERE l.StatusID = StatusID
		AND (IFNULL(Type, '') <> 'T' OR l.TemplateID = TemplateID)
		AND (IFNULL(Type, '') <> 'O' OR l.OutputID = OutputID)
		AND (IFNULL(FilterReference, '') = '' OR l.LetterName LIKE CONCAT('%', FilterReference, '%'))
		AND (IFNULL(FilterPerson, '') = '' OR l.RecipientName LIKE CONCAT('%', FilterPerson, '%'))
		AND (IFNULL(FilterPostcode, '') = '' OR l.PostCode LIKE CONCAT('%', FilterPostcode, '%'))
		AND (v_day IS NULL OR DATE(l.CreatedDate) = v_day);
	SET ReturnValue = ROW_COUNT();
END //

DROP PROCEDURE IF EXISTS SetStatusAndOutputQueue //
CREATE PROCEDURE SetStatusAndOutputQueue(IN LetterID BIGINT, IN NewOutputID INT, IN NewStatusID INT, OUT ReturnValue INT)
BEGIN
	UPDATE Letters l SET l.OutputID = NewOutputID, l.StatusID = NewStatusID WHERE l.UniqueID = LetterID;
	SET ReturnValue = ROW_COUNT();
END //

DROP PROCEDURE IF EXISTS FlagLetterAsReturned //
CREATE PROCEDURE FlagLetterAsReturned(IN AdminLevel INT, IN LetterID BIGINT, IN ReturnCode INT)
BEGIN
	UPDATE Letters l SET l.StatusID = 6, l.ReturnCode = IFNULL(ReturnCode, 0), l.ReturnedDate = NOW() WHERE l.UniqueID = LetterID;
END //

DROP PROCEDURE IF EXISTS IsViewingUserValidForLetter //
CREATE PROCEDURE IsViewingUserValidForLetter(IN ViewingUserID INT, IN ViewingUserStatusID INT, IN LetterID BIGINT)
BEGIN
	-- the sender, an administrator of the letter's organisation, or a (super) admin
	SELECT l.UniqueID FROM Letters l LEFT JOIN Users u ON u.UserID = ViewingUserID
	WHERE l.UniqueID = LetterID AND (l.SendingUserID = ViewingUserID OR ViewingUserStatusID <= 2
		OR (ViewingUserStatusID = 3 AND u.OrganisationID = l.OrganisationID));
END //

DROP PROCEDURE IF EXISTS GetLetterCustomData //
CREATE PROCEDURE GetLetterCustomData(IN LetterID BIGINT)
BEGIN
	SELECT l.CustomDataField1, l.CustomDataField2, l.CustomDataField3, l.CustomDataField4, l.CustomDataField5,
		l.CustomDataField6, l.CustomDataField7, l.CustomDataField8, l.CustomDataField9, l.CustomDataField10
	FROM Letters l WHERE l.UniqueID = LetterID;
END //

DROP PROCEDURE IF EXISTS AddOrUpdateLetterCustomData //
CREATE PROCEDURE AddOrUpdateLetterCustomData(IN LetterID BIGINT, IN CustomDataField1 VARCHAR(255), IN CustomDataField2 VARCHAR(255),
	IN CustomDataField3 VARCHAR(255), IN CustomDataField4 VARCHAR(255), IN CustomDataField5 VARCHAR(255), IN CustomDataField6 VARCHAR(255),
	IN CustomDataField7 VARCHAR(255), IN CustomDataField8 VARCHAR(255), IN CustomDataField9 VARCHAR(255), IN CustomDataField10 VARCHAR(255))
BEGIN
	-- fields left out keep their values
	UPDATE Letters l SET l.CustomDataField1 = IFNULL(CustomDataField1, l.CustomDataField1), l.CustomDataField2 = IFNULL(CustomDataField2, l.CustomDataField2),
		l.CustomDataField3 = IFNULL(CustomDataField3, l.CustomDataField3), l.CustomDataField4 = IFNULL(CustomDataField4, l.CustomDataField4),
		l.CustomDataField5 = IFNULL(CustomDataField5, l.CustomDataField5), l.CustomDataField6 = IFNULL(CustomDataField6, l.CustomDataField6),
		l.CustomDataField7 = IFNULL(CustomDataField7, l.CustomDataField7), l.CustomDataField8 = IFNULL(CustomDataField8, l.CustomDataField8),
		l.CustomDataField9 = IFNULL(CustomDataField9, l.CustomDataField9), l.CustomDataField10 = IFNULL(CustomDataField10, l.CustomDataField10)
	WHERE l.UniqueID = LetterID;
END //

DROP PROCEDURE IF EXISTS AddToContactList //
CREATE PROCEDURE AddToContactList(IN NameAndAddress TEXT, IN PostCode VARCHAR(16), IN UserID INT)
BEGIN
	IF NOT EXISTS (SELECT 1 FROM ContactList c WHERE c.UserID = UserID AND c.NameAndAddress = IFNULL(NameAndAddress, '')
		AND c.PostCode = IFNULL(PostCode, '')) THEN
		INSERT INTO ContactList (UserID, NameAndAddress, PostCode) VALUES (UserID, IFNULL(NameAndAddress, ''), IFNULL(PostCode, ''));
	END IF;
END //

-- ---------------------------------------------------------------- batches and mailsort
DROP PROCEDURE IF EXISTS GetLetterBatch //
CREATE PROCEDURE GetLetterBatch(IN BatchID INT)
BEGIN
	SELECT b.BatchID, b.BatchNumber, b.PrintedDate, b.CollectionDate, b.SSC, b.ItemCount, b.OutputID AS PrintedOnOutputID,
		IFNULL(o.Name, '') AS OutputName, b.FileName AS PrintedFileName, b.MailmarkManifest, b.MailmarkBatch, b.Consignment,
		IFNULL(e.EnvelopeFlags, 0) AS EnvelopeFlags, b.MailpieceCount, b.BatchFlags, b.ScanCode
	FROM LetterBatches b LEFT JOIN Outputs o ON o.OutputID = b.OutputID LEFT JOIN Envelopes e ON e.EnvelopeID = o.EnvelopeID
	WHERE b.BatchID = BatchID;
END //

DROP PROCEDURE IF EXISTS AddLetterBatch //
CREATE PROCEDURE AddLetterBatch(IN BatchNumber VARCHAR(100), IN SSC VARCHAR(16), IN Filename VARCHAR(1024), IN ItemCount INT,
	IN OutputID INT, IN MailpieceCount INT, IN BatchFlags INT, OUT ReturnValue INT)
BEGIN
	INSERT INTO LetterBatches (BatchNumber, PrintedDate, FileName, SSC, ItemCount, OutputID, MailpieceCount, BatchFlags)
	VALUES (IFNULL(BatchNumber, ''), NOW(), IFNULL(Filename, ''), IFNULL(SSC, ''), IFNULL(ItemCount, 0), IFNULL(OutputID, 0),
		IFNULL(MailpieceCount, 0), IFNULL(BatchFlags, 0));
	SET ReturnValue = LAST_INSERT_ID();
END //

DROP PROCEDURE IF EXISTS FlagBatchAsCollected //
CREATE PROCEDURE FlagBatchAsCollected(IN AdminLevel INT, IN BatchID INT, IN ScanCode INT, IN MailmarkManifest VARCHAR(255), IN MailmarkBatch VARCHAR(255))
BEGIN
	UPDATE LetterBatches b SET b.CollectionDate = NOW(), b.ScanCode = IFNULL(ScanCode, 1),
		b.MailmarkManifest = IFNULL(MailmarkManifest, b.MailmarkManifest), b.MailmarkBatch = IFNULL(MailmarkBatch, b.MailmarkBatch)
	WHERE b.BatchID = BatchID;
END //

DROP PROCEDURE IF EXISTS UpdateBatchConsignment //
CREATE PROCEDURE UpdateBatchConsignment(IN BatchID INT, IN Details VARCHAR(1024))
BEGIN
	UPDATE LetterBatches b SET b.Consignment = IFNULL(Details, '') WHERE b.BatchID = BatchID;
END //

DROP PROCEDURE IF EXISTS GetLetterBatchZonalSplit //
CREATE PROCEDURE GetLetterBatchZonalSplit(IN BatchID INT)
BEGIN
	SELECT l.Zone, COUNT(*) AS `no` FROM Letters l WHERE l.BatchID = BatchID GROUP BY l.Zone ORDER BY l.Zone;
END //

DROP PROCEDURE IF EXISTS GetSSCfromPostCode //
CREATE PROCEDURE GetSSCfromPostCode(IN out_code VARCHAR(8), IN sector CHAR(1))
BEGIN
	-- the sector's own row first, else the row for the whole outward code (sector '')
	SELECT s.SSC, s.Zone FROM SSCPostcodes s
	WHERE s.out_code = out_code AND (s.sector = IFNULL(sector, '') OR s.sector = '')
	ORDER BY s.sector = IFNULL(sector, '') DESC LIMIT 1;
END //

DROP PROCEDURE IF EXISTS GetSSCfromPostTown //
CREATE PROCEDURE GetSSCfromPostTown(IN town VARCHAR(100))
BEGIN
	SELECT s.SSC FROM SSCPostTowns s WHERE s.town = town;
END //

-- ---------------------------------------------------------------- outputs
DROP PROCEDURE IF EXISTS GetActiveOutputs //
CREATE PROCEDURE GetActiveOutputs()
BEGIN
	SELECT d.* FROM OutputDetails d WHERE d.Active = 1 AND (d.OutputFlags & 0x8000) = 0 ORDER BY d.Name;
END //

DROP PROCEDURE IF EXISTS GetOutputDetails //
CREATE PROCEDURE GetOutputDetails(IN OutputID INT)
BEGIN
	SELECT d.* FROM OutputDetails d WHERE d.OutputID = OutputID;
END //

DROP PROCEDURE IF EXISTS GetOutputID //
CREATE PROCEDURE GetOutputID(IN Name VARCHAR(100))
BEGIN
	SELECT o.OutputID FROM Outputs o WHERE o.Name = Name AND (o.OutputFlags & 0x8000) = 0 ORDER BY o.Active DESC, o.OutputID LIMIT 1;
END //

DROP PROCEDURE IF EXISTS AddOrUpdateOutputDetails //
CREATE PROCEDURE AddOrUpdateOutputDetails(IN OutputID INT, IN Name VARCHAR(100), IN Path VARCHAR(1024), IN PrinterName VARCHAR(255),
	IN Active TINYINT(1), IN PrintToFile TINYINT(1), IN PrintDirect TINYINT(1), IN PrintOther TINYINT(1), IN LPRProtocol TINYINT(1),
	IN OutputFlags INT, IN ReleaseType INT, IN AutoReleaseCount INT, IN AutoReleaseTimes VARCHAR(255), IN OMRset INT, IN MailsortID INT,
	IN EnvelopeID INT, IN MediaName1 VARCHAR(100), IN MediaName2 VARCHAR(100), IN SummaryEmail VARCHAR(255), IN SecondaryOutputID INT,
	IN FinalFilenameFirstField VARCHAR(100), IN FinalFilenameSecondField VARCHAR(100), IN FinalFilenameThirdField VARCHAR(100),
	IN FinalFilenameFourthField VARCHAR(100), OUT ReturnValue INT)
BEGIN
	IF IFNULL(OutputID, 0) = 0 THEN
		INSERT INTO Outputs (Name) VALUES ('');
		SET OutputID = LAST_INSERT_ID();
	END IF;
	UPDATE Outputs o SET o.Name = IFNULL(Name, ''), o.Path = IFNULL(Path, ''), o.PrinterName = IFNULL(PrinterName, ''),
		o.Active = IFNULL(Active, 1), o.PrintToFile = IFNULL(PrintToFile, 0), o.PrintDirect = IFNULL(PrintDirect, 0),
		o.PrintOther = IFNULL(PrintOther, 0), o.LPRProtocol = IFNULL(LPRProtocol, 0), o.OutputFlags = IFNULL(OutputFlags, 0),
		o.ReleaseType = IFNULL(ReleaseType, 0), o.AutoReleaseCount = IFNULL(AutoReleaseCount, 0),
		o.AutoReleaseTimes = IFNULL(AutoReleaseTimes, ''), o.OMRset = IFNULL(OMRset, 0), o.MailsortID = IFNULL(MailsortID, 1),
		o.EnvelopeID = IFNULL(EnvelopeID, 1), o.Media1 = IFNULL(MediaName1, ''), o.Media2 = IFNULL(MediaName2, ''),
		o.SummaryEmail = IFNULL(SummaryEmail, ''), o.SecondaryOutputID = IFNULL(SecondaryOutputID, 0),
		o.FinalFilenameFirstField = IFNULL(FinalFilenameFirstField, ''), o.FinalFilenameSecondField = IFNULL(FinalFilenameSecondField, ''),
		o.FinalFilenameThirdField = IFNULL(FinalFilenameThirdField, ''), o.FinalFilenameFourthField = IFNULL(FinalFilenameFourthField, '')
	WHERE o.OutputID = OutputID;
	SET ReturnValue = OutputID;
END //

DROP PROCEDURE IF EXISTS AutoSelectOutput //
CREATE PROCEDURE AutoSelectOutput(IN OrgID INT, IN Paper INT, IN SheetCount INT, IN FirstSecond TINYINT(1), IN ColourMono TINYINT(1), OUT ReturnValue INT)
BEGIN
	-- the organisation's selections first, then the system organisation's; NULL criteria match anything;
	-- the output must be active and its envelope must hold the sheets
	SELECT s.OutputID INTO ReturnValue FROM OutputSelection s JOIN Outputs o ON o.OutputID = s.OutputID
		LEFT JOIN Envelopes e ON e.EnvelopeID = o.EnvelopeID
	WHERE s.OrganisationID IN (OrgID, 1) AND (s.PaperSize IS NULL OR s.PaperSize = Paper)
		AND (s.FirstClass IS NULL OR s.FirstClass = FirstSecond) AND (s.Colour IS NULL OR s.Colour = ColourMono)
		AND o.Active = 1 AND (o.OutputFlags & 0x8000) = 0
		AND (IFNULL(e.MaxSheets, 0) = 0 OR e.MaxSheets >= IFNULL(SheetCount, 0))
	ORDER BY s.OrganisationID = OrgID DESC, s.SelectionOrder, s.SelectionID LIMIT 1;
	SET ReturnValue = IFNULL(ReturnValue, 0);
END //

DROP PROCEDURE IF EXISTS AddOrUpdateOutputSelectionDetails //
CREATE PROCEDURE AddOrUpdateOutputSelectionDetails(IN SelectionID INT, IN OrganisationID INT, IN PaperSize INT, IN FirstClass TINYINT(1),
	IN Colour TINYINT(1), IN OutputID INT, IN SelectionOrder INT, OUT ReturnValue INT)
BEGIN
	IF IFNULL(SelectionID, 0) = 0 THEN
		INSERT INTO OutputSelection (OrganisationID, PaperSize, FirstClass, Colour, OutputID, SelectionOrder)
		VALUES (OrganisationID, PaperSize, FirstClass, Colour, IFNULL(OutputID, 10), IFNULL(SelectionOrder, 0));
		SET ReturnValue = LAST_INSERT_ID();
	ELSE
		UPDATE OutputSelection s SET s.OrganisationID = OrganisationID, s.PaperSize = PaperSize, s.FirstClass = FirstClass,
			s.Colour = Colour, s.OutputID = IFNULL(OutputID, 10), s.SelectionOrder = IFNULL(SelectionOrder, 0)
		WHERE s.SelectionID = SelectionID;
		SET ReturnValue = SelectionID;
	END IF;
END //

DROP PROCEDURE IF EXISTS DeleteOutputSelectionDetails //
CREATE PROCEDURE DeleteOutputSelectionDetails(IN OrganisationID INT)
BEGIN
	DELETE s FROM OutputSelection s WHERE s.OrganisationID = OrganisationID;
END //

-- ---------------------------------------------------------------- organisations and system options
DROP PROCEDURE IF EXISTS GetOrganisationsList //
CREATE PROCEDURE GetOrganisationsList(IN AdminLevel INT)
BEGIN
	-- (super) admins see every organisation, everyone else only the active ones
	SELECT o.OrganisationID, o.OrganisationName, o.Active, o.ArchivePeriodDays AS ArchivePeriod FROM Organisations o
	WHERE IFNULL(AdminLevel, 99) <= 2 OR o.Active = 1 ORDER BY o.OrganisationName, o.OrganisationID;
END //

DROP PROCEDURE IF EXISTS GetOrganisationDetails //
CREATE PROCEDURE GetOrganisationDetails(IN OrganisationID INT)
BEGIN
	SELECT o.OrganisationID, o.OrganisationName, o.Active, o.Address1, o.Address2, o.Address3, o.TownCity, o.County, o.PostCode, o.Country,
		o.AddressFontName, o.AddressFontSize, o.ArchivePeriodDays, o.OrganisationFlags, o.LetterIndent, o.OptionsID, o.MaxUsers,
		IFNULL(so.PostingDeadline, '') AS PostingDeadline, IFNULL(so.ClientOptions, 0) AS ClientOptions,
		so.BasePrice, so.FirstClassPremium, so.LargeLetterPremium, so.EnvelopePremium, so.SheetPrice, so.MonoPrice, so.ColourPrice,
		IFNULL(u.UserName, '') AS UserName, IFNULL(u.Email, '') AS Email
	FROM Organisations o LEFT JOIN SystemOptions so ON so.RecordID = o.OptionsID
		LEFT JOIN Users u ON u.UserID = (SELECT a.UserID FROM Users a WHERE a.OrganisationID = o.OrganisationID AND a.UserStatusID <= 3
			ORDER BY a.UserStatusID DESC, a.UserID LIMIT 1)
	WHERE o.OrganisationID = OrganisationID;
END //

DROP PROCEDURE IF EXISTS AddOrUpdateOrganisationDetails //
CREATE PROCEDURE AddOrUpdateOrganisationDetails(IN OrganisationID INT, IN Active TINYINT(1), IN OrganisationName VARCHAR(100),
	IN Address1 VARCHAR(100), IN Address2 VARCHAR(100), IN Address3 VARCHAR(100), IN TownCity VARCHAR(100), IN County INT,
	IN PostCode VARCHAR(16), IN Country INT, IN AddressFontName VARCHAR(64), IN AddressFontSize INT, IN ArchivePeriodDays INT,
	IN OrganisationFlags INT, IN LetterIndent INT, IN OptionsID INT, IN MaxUsers INT, OUT ReturnValue INT)
BEGIN
	-- MaxUsers is the organisation's licensed-user limit (negative = unlimited), enforced by AddOrUpdateUserDetails
	IF IFNULL(OrganisationID, 0) = 0 THEN
		INSERT INTO Organisations (OrganisationName) VALUES ('');
		SET OrganisationID = LAST_INSERT_ID();
	END IF;
	UPDATE Organisations o SET o.Active = IFNULL(Active, 1), o.OrganisationName = IFNULL(OrganisationName, ''),
		o.Address1 = IFNULL(Address1, ''), o.Address2 = IFNULL(Address2, ''), o.Address3 = IFNULL(Address3, ''),
		o.TownCity = IFNULL(TownCity, ''), o.County = IFNULL(County, 0), o.PostCode = IFNULL(PostCode, ''), o.Country = IFNULL(Country, 223),
		o.AddressFontName = IFNULL(AddressFontName, o.AddressFontName), o.AddressFontSize = IFNULL(AddressFontSize, 10),
		o.ArchivePeriodDays = IFNULL(ArchivePeriodDays, 0), o.OrganisationFlags = IFNULL(OrganisationFlags, 0),
		o.LetterIndent = IFNULL(LetterIndent, 0), o.OptionsID = IF(IFNULL(OptionsID, 0) = 0, 1, OptionsID),
		o.MaxUsers = IFNULL(MaxUsers, o.MaxUsers)
	WHERE o.OrganisationID = OrganisationID;
	SET ReturnValue = OrganisationID;
END //

DROP PROCEDURE IF EXISTS GetSystemOptions //
CREATE PROCEDURE GetSystemOptions()
BEGIN
	SELECT so.RecordID, so.RecordName, so.PostingDeadline, so.BasePrice, so.FirstClassPremium, so.LargeLetterPremium,
		so.SheetPrice, so.MonoPrice, so.ColourPrice, so.EnvelopePremium, so.ClientOptions
	FROM SystemOptions so WHERE so.Deleted = 0 ORDER BY so.RecordID;
END //

DROP PROCEDURE IF EXISTS UpdateSystemOptions //
CREATE PROCEDURE UpdateSystemOptions(IN Operation INT, IN RecordId INT, IN RecordName VARCHAR(32), IN PostingDeadline VARCHAR(19),
	IN BasePrice DECIMAL(14,4), IN FirstClassPremium DECIMAL(14,4), IN LargeLetterPremium DECIMAL(14,4), IN SheetPrice DECIMAL(14,4),
	IN MonoPrice DECIMAL(14,4), IN ColourPrice DECIMAL(14,4), OUT ReturnValue INT)
BEGIN
	-- Operation 0 updates the record (RecordId 0 or unknown adds it), 1 marks it deleted; returns the records affected
	IF IFNULL(Operation, 0) = 1 THEN
		SELECT COUNT(*) INTO ReturnValue FROM SystemOptions so WHERE so.RecordID = RecordId AND so.Deleted = 0;
		UPDATE SystemOptions so SET so.Deleted = 1 WHERE so.RecordID = RecordId;
	ELSEIF EXISTS (SELECT 1 FROM SystemOptions so WHERE so.RecordID = RecordId) THEN
		UPDATE SystemOptions so SET so.RecordName = IFNULL(RecordName, so.RecordName), so.PostingDeadline = IFNULL(PostingDeadline, ''),
			so.BasePrice = BasePrice, so.FirstClassPremium = FirstClassPremium, so.LargeLetterPremium = LargeLetterPremium,
			so.SheetPrice = SheetPrice, so.MonoPrice = MonoPrice, so.ColourPrice = ColourPrice, so.Deleted = 0
		WHERE so.RecordID = RecordId;
		SET ReturnValue = 1;
	ELSE
		INSERT INTO SystemOptions (RecordID, RecordName, PostingDeadline, BasePrice, FirstClassPremium, LargeLetterPremium, SheetPrice, MonoPrice, ColourPrice)
		VALUES (IF(IFNULL(RecordId, 0) = 0, NULL, RecordId), IFNULL(RecordName, ''), IFNULL(PostingDeadline, ''), BasePrice, FirstClassPremium,
			LargeLetterPremium, SheetPrice, MonoPrice, ColourPrice);
		SET ReturnValue = 1;
	END IF;
END //

-- ---------------------------------------------------------------- users, groups, log-on
DROP PROCEDURE IF EXISTS GetUserIDbyUserName //
CREATE PROCEDURE GetUserIDbyUserName(IN UserName VARCHAR(255), IN OrganisationID INT)
BEGIN
	-- OrganisationID 0 = any organisation
	SELECT u.UserID, u.Active FROM Users u
	WHERE u.UserName = UserName AND (IFNULL(OrganisationID, 0) = 0 OR u.OrganisationID = OrganisationID)
	ORDER BY u.Active DESC, u.UserID LIMIT 1;
END //

DROP PROCEDURE IF EXISTS GetUserDetails //
CREATE PROCEDURE GetUserDetails(IN UserID INT, IN AdminLevel INT, IN ViewingUserID INT)
BEGIN
	-- a user is shown to itself, to (super) admins, and to administrators of its organisation (or to any caller naming no viewer);
	-- the password only to (super) admins
	DECLARE v_ok INT DEFAULT 0;
	SELECT COUNT(*) INTO v_ok FROM Users u LEFT JOIN Users v ON v.UserID = ViewingUserID
	WHERE u.UserID = UserID AND (IFNULL(ViewingUserID, 0) = 0 OR ViewingUserID = UserID OR IFNULL(AdminLevel, 99) <= 2
		OR (IFNULL(AdminLevel, 99) = 3 AND v.OrganisationID = u.OrganisationID));
	IF IFNULL(AdminLevel, 99) <= 2 THEN
		SELECT d.*, u.Password FROM UserDetails d JOIN Users u ON u.UserID = d.UserID WHERE d.UserID = UserID AND v_ok > 0;
	ELSE
		SELECT d.* FROM UserDetails d WHERE d.UserID = UserID AND v_ok > 0;
	END IF;
END //

DROP PROCEDURE IF EXISTS GetAdminUserDetailsFromOrganisation //
CREATE PROCEDURE GetAdminUserDetailsFromOrganisation(IN OrganisationID INT)
BEGIN
	SELECT d.* FROM UserDetails d WHERE d.OrganisationID = OrganisationID AND d.UserStatusID <= 3
	ORDER BY d.Active DESC, d.UserStatusID DESC, d.UserID LIMIT 1;
END //

DROP PROCEDURE IF EXISTS GetTotalLettersByUser //
CREATE PROCEDURE GetTotalLettersByUser(IN UserID INT, IN AdminLevel INT, IN OrganisationID INT)
BEGIN
	-- administrators count their whole organisation, everyone else their own letters
	SELECT IFNULL(SUM(l.StatusID = 1), 0) AS Pending, IFNULL(SUM(l.StatusID = 2), 0) AS Draft, IFNULL(SUM(l.StatusID = 3), 0) AS Queued,
		IFNULL(SUM(l.StatusID = 5), 0) AS OutputAssigned, IFNULL(SUM(l.StatusID = 4), 0) AS Archived, IFNULL(SUM(l.StatusID = 6), 0) AS Returned
	FROM Letters l
	WHERE IF(IFNULL(AdminLevel, 99) <= 3, l.OrganisationID = OrganisationID, l.SendingUserID = UserID);
END //

DROP PROCEDURE IF EXISTS AddOrUpdateUserDetails //
CREATE PROCEDURE AddOrUpdateUserDetails(IN UserID INT, IN Active TINYINT(1), IN UserName VARCHAR(255), IN Password VARCHAR(255),
	IN FirstName VARCHAR(100), IN LastName VARCHAR(100), IN UserStatusID INT, IN OrganisationID INT, IN JobTitle VARCHAR(100),
	IN Telephone VARCHAR(50), IN Mobile VARCHAR(50), IN Email VARCHAR(255), IN StartDate DATETIME, IN MaxUsers INT, OUT ReturnValue INT)
BEGIN
	-- Licence check: an active user may not take the organisation past MaxUsers active users (guests not counted;
	-- MaxUsers negative = unlimited; left out = the organisation's own limit). Refused: returns -1 and changes nothing.
	-- An empty password keeps the stored one: GetUserDetails hides it below SuperAdmin, and callers save back what they loaded.
	DECLARE v_max INT;
	DECLARE v_count INT;
	SELECT COALESCE(MaxUsers, (SELECT o.MaxUsers FROM Organisations o WHERE o.OrganisationID = OrganisationID), 5) INTO v_max;
	SELECT COUNT(*) INTO v_count FROM Users u
	WHERE u.OrganisationID = OrganisationID AND u.Active = 1 AND u.UserStatusID <> 7 AND u.UserID <> IFNULL(UserID, 0);
	IF IFNULL(Active, 1) = 1 AND IFNULL(UserStatusID, 4) <> 7 AND v_max >= 0 AND v_count >= v_max THEN
		SET ReturnValue = -1;
	ELSE
		IF IFNULL(UserID, 0) = 0 THEN
			INSERT INTO Users (UserName, OrganisationID, StartDate) VALUES (IFNULL(UserName, ''), IFNULL(OrganisationID, 0), NOW());
			SET UserID = LAST_INSERT_ID();
		END IF;
		UPDATE Users u SET u.Active = IFNULL(Active, 1), u.UserName = IFNULL(UserName, u.UserName), u.Password = IF(IFNULL(Password, '') = '', u.Password, Password),
			u.FirstName = IFNULL(FirstName, ''), u.LastName = IFNULL(LastName, ''), u.UserStatusID = IFNULL(UserStatusID, 4),
			u.OrganisationID = IFNULL(OrganisationID, u.OrganisationID), u.JobTitle = IFNULL(JobTitle, ''), u.Telephone = IFNULL(Telephone, ''),
			u.Mobile = IFNULL(Mobile, ''), u.Email = IFNULL(Email, ''), u.StartDate = IFNULL(StartDate, u.StartDate)
		WHERE u.UserID = UserID;
		SET ReturnValue = UserID;
	END IF;
END //

DROP PROCEDURE IF EXISTS AddAdminAndGuestAccount //
CREATE PROCEDURE AddAdminAndGuestAccount(IN AdminLevel INT, IN UserName VARCHAR(255), IN Password VARCHAR(255), IN Email VARCHAR(255),
	IN OrganisationID INT, OUT ReturnValue INT)
BEGIN
	-- only a (super) admin may: adds the organisation's Administrator and a Guest account '<UserName>_guest' (no password, so no log-on);
	-- returns the administrator's UserID, 0 when refused
	SET ReturnValue = 0;
	IF IFNULL(AdminLevel, 99) <= 2 THEN
		INSERT INTO Users (UserName, Password, Email, OrganisationID, UserStatusID, Active, StartDate)
		VALUES (IFNULL(UserName, ''), Password, IFNULL(Email, ''), OrganisationID, 3, 1, NOW());
		SET ReturnValue = LAST_INSERT_ID();
		INSERT INTO Users (UserName, Password, Email, OrganisationID, UserStatusID, Active, StartDate)
		VALUES (CONCAT(IFNULL(UserName, ''), '_guest'), NULL, '', OrganisationID, 7, 1, NOW());
		INSERT IGNORE INTO GroupMembership (UserID, GroupID) VALUES (ReturnValue, 1), (LAST_INSERT_ID(), 2);
	END IF;
END //

DROP PROCEDURE IF EXISTS AddOrUpdateGroupMembership //
CREATE PROCEDURE AddOrUpdateGroupMembership(IN UserID INT, IN GroupID INT, IN AddToGuests TINYINT(1))
BEGIN
	INSERT IGNORE INTO GroupMembership (UserID, GroupID) VALUES (UserID, IFNULL(GroupID, 1));
	IF IFNULL(AddToGuests, 0) = 1 THEN
		INSERT IGNORE INTO GroupMembership (UserID, GroupID) VALUES (UserID, 2);
	END IF;
END //

DROP PROCEDURE IF EXISTS AddOrUpdateTemplateGroupMembership //
CREATE PROCEDURE AddOrUpdateTemplateGroupMembership(IN TemplateID INT, IN GroupID INT)
BEGIN
	INSERT IGNORE INTO TemplateGroupMembership (TemplateID, GroupID) VALUES (TemplateID, IFNULL(GroupID, 1));
END //

DROP PROCEDURE IF EXISTS AuthenticateUser //
CREATE PROCEDURE AuthenticateUser(IN username VARCHAR(255), IN password VARCHAR(255), IN MaxLogonAttempts INT, IN LockoutPeriod INT)
BEGIN
	-- Returns the user's row (the GetUserDetails columns) with FailedLogonAttempts: 0 = logged on (LastVisit is the previous visit),
	-- 1..MaxLogonAttempts = wrong password, above it = locked out for LockoutPeriod minutes after the last failure.
	-- No row: unknown or inactive user, or inactive organisation.
	DECLARE v_id INT DEFAULT NULL;
	DECLARE v_ok INT;
	DECLARE v_fails INT;
	DECLARE v_last DATETIME;
	DECLARE v_visit DATETIME;
	SET MaxLogonAttempts = IFNULL(MaxLogonAttempts, 5), LockoutPeriod = IFNULL(LockoutPeriod, 30);
	SELECT u.UserID, IFNULL(BINARY u.Password = BINARY password, 0), u.FailedLogonAttempts, u.LastFailedLogon, u.LastVisit
		INTO v_id, v_ok, v_fails, v_last, v_visit
	FROM Users u JOIN Organisations o ON o.OrganisationID = u.OrganisationID
	WHERE u.UserName = username AND u.Active = 1 AND o.Active = 1 ORDER BY u.UserID LIMIT 1;
	IF v_id IS NOT NULL THEN
		IF v_fails > 0 AND (v_last IS NULL OR v_last < NOW() - INTERVAL LockoutPeriod MINUTE) THEN
			SET v_fails = 0;		-- the lock-out period has passed
		END IF;
		IF v_fails >= MaxLogonAttempts THEN
			UPDATE Users u SET u.FailedLogonAttempts = v_fails + 1 WHERE u.UserID = v_id;
		ELSEIF v_ok = 1 THEN
			UPDATE Users u SET u.FailedLogonAttempts = 0, u.LastFailedLogon = NULL, u.LastVisit = NOW() WHERE u.UserID = v_id;
		ELSE
			UPDATE Users u SET u.FailedLogonAttempts = v_fails + 1, u.LastFailedLogon = NOW() WHERE u.UserID = v_id;
		END IF;
		SELECT d.UserID, d.UserName, d.FirstName, d.LastName, d.Active, d.UserStatusID, d.Email, d.OrganisationName, d.OrganisationID,
			d.JobTitle, d.Telephone, d.Mobile, d.SignatureImage, d.StartDate, v_visit AS LastVisit, d.FailedLogonAttempts
		FROM UserDetails d WHERE d.UserID = v_id;
	END IF;
END //

-- ---------------------------------------------------------------- templates
DROP PROCEDURE IF EXISTS GetTemplateByTitle //
CREATE PROCEDURE GetTemplateByTitle(IN Title VARCHAR(255), IN OrganisationID INT)
BEGIN
	SELECT t.TemplateID FROM Templates t WHERE t.Title = Title AND t.OrganisationID = OrganisationID
	ORDER BY t.Active DESC, t.TemplateID LIMIT 1;
END //

DROP PROCEDURE IF EXISTS GetTemplateDetails //
CREATE PROCEDURE GetTemplateDetails(IN TemplateID BIGINT)
BEGIN
	SELECT t.TemplateID, t.Title, t.Active, t.Body, t.ReadOnly, t.SelectedOutputID, t.OrganisationID, t.BackgroundID,
		IFNULL(b.Name, '') AS BackgroundName, t.TemplateCategoryID, t.TemplateFlags, t.EnvelopeID, t.BuiltIn,
		IFNULL(e.EnvelopeName, '') AS EnvelopeName, IFNULL(e.EnvelopeFlags, 0) AS EnvelopeFlags, IFNULL(e.MaxSheets, 0) AS MaxSheets
	FROM Templates t LEFT JOIN Backgrounds b ON b.BackgroundID = t.BackgroundID LEFT JOIN Envelopes e ON e.EnvelopeID = t.EnvelopeID
	WHERE t.TemplateID = TemplateID;
END //

DROP PROCEDURE IF EXISTS GetTemplateInserts //
CREATE PROCEDURE GetTemplateInserts(IN TemplateID BIGINT)
BEGIN
	SELECT i.Filename, i.TypeID, i.IncludeOrder, i.AttachmentFlags, i.InsertRef FROM TemplateInserts i
	WHERE i.TemplateID = TemplateID ORDER BY i.IncludeOrder, i.InsertID;
END //

DROP PROCEDURE IF EXISTS AddOrUpdateTemplateInsert //
CREATE PROCEDURE AddOrUpdateTemplateInsert(IN TemplateID BIGINT, IN TypeID INT, IN AttachmentFlags INT, IN IncludeOrder INT,
	IN Filename VARCHAR(1024), IN InsertRef VARCHAR(255))
BEGIN
	DECLARE v_id INT DEFAULT NULL;
	SELECT MIN(i.InsertID) INTO v_id FROM TemplateInserts i
	WHERE i.TemplateID = TemplateID AND i.IncludeOrder = IFNULL(IncludeOrder, 0) AND i.Filename = IFNULL(Filename, '');
	IF v_id IS NULL THEN
		INSERT INTO TemplateInserts (TemplateID, TypeID, AttachmentFlags, IncludeOrder, Filename, InsertRef, DeletePending)
		VALUES (TemplateID, IFNULL(TypeID, 3), IFNULL(AttachmentFlags, 0), IFNULL(IncludeOrder, 0), IFNULL(Filename, ''), InsertRef, 0);
	ELSE
		UPDATE TemplateInserts i SET i.TypeID = IFNULL(TypeID, 3), i.AttachmentFlags = IFNULL(AttachmentFlags, 0), i.InsertRef = InsertRef,
			i.DeletePending = 0 WHERE i.InsertID = v_id;
	END IF;
END //

DROP PROCEDURE IF EXISTS AddOrUpdateTemplateDetails //
CREATE PROCEDURE AddOrUpdateTemplateDetails(IN TemplateID INT, IN Title VARCHAR(255), IN Body LONGTEXT, IN OrganisationID BIGINT,
	IN Active TINYINT(1), IN ReadOnly TINYINT(1), IN SelectedOutputID INT, IN BackgroundID INT, IN EnvelopeID INT, IN TemplateFlags INT,
	IN TemplateCategoryID INT, IN BuiltIn TINYINT(1), OUT ReturnValue INT)
BEGIN
	IF IFNULL(TemplateID, 0) = 0 THEN
		INSERT INTO Templates (Body) VALUES ('');
		SET TemplateID = LAST_INSERT_ID();
	END IF;
	UPDATE Templates t SET t.Title = IFNULL(Title, ''), t.Body = IFNULL(Body, ''), t.OrganisationID = IFNULL(OrganisationID, t.OrganisationID),
		t.Active = IFNULL(Active, 1), t.ReadOnly = IFNULL(ReadOnly, 0), t.SelectedOutputID = IFNULL(SelectedOutputID, 0),
		t.BackgroundID = IFNULL(BackgroundID, 0), t.EnvelopeID = IF(IFNULL(EnvelopeID, 0) = 0, 1, EnvelopeID),
		t.TemplateFlags = IFNULL(TemplateFlags, 0), t.TemplateCategoryID = IF(IFNULL(TemplateCategoryID, 0) = 0, 1, TemplateCategoryID),
		t.BuiltIn = IFNULL(BuiltIn, t.BuiltIn)
	WHERE t.TemplateID = TemplateID;
	SET ReturnValue = TemplateID;
END //

DROP PROCEDURE IF EXISTS AddOrUpdateTemplateCategory //
CREATE PROCEDURE AddOrUpdateTemplateCategory(IN OrganisationID INT, IN Active TINYINT(1), OUT ReturnValue INT)
BEGIN
	-- the organisation's category named 'Default', added when it has none
	SELECT MIN(c.TemplateCategoryID) INTO ReturnValue FROM TemplateCategories c
	WHERE c.OrganisationID = OrganisationID AND c.CategoryName = 'Default';
	IF ReturnValue IS NULL THEN
		INSERT INTO TemplateCategories (CategoryName, OrganisationID, Active) VALUES ('Default', OrganisationID, IFNULL(Active, 1));
		SET ReturnValue = LAST_INSERT_ID();
	ELSE
		UPDATE TemplateCategories c SET c.Active = IFNULL(Active, 1) WHERE c.TemplateCategoryID = ReturnValue;
	END IF;
END //

-- ---------------------------------------------------------------- envelopes and backgrounds
DROP PROCEDURE IF EXISTS GetEnvelopesAll //
CREATE PROCEDURE GetEnvelopesAll(IN OrganisationID INT, IN AdminLevel INT)
BEGIN
	-- the organisation's envelopes and the system's (organisation 1); administrators also see inactive ones
	SELECT e.EnvelopeID, e.OrganisationID, e.EnvelopeName, e.MaxSheets, e.Active, e.EnvelopeFlags FROM Envelopes e
	WHERE e.OrganisationID IN (OrganisationID, 1) AND (IFNULL(AdminLevel, 99) <= 3 OR e.Active = 1)
	ORDER BY e.EnvelopeID;
END //

DROP PROCEDURE IF EXISTS GetAddressBox //
CREATE PROCEDURE GetAddressBox(IN OrgID INT, IN EnvName VARCHAR(100))
BEGIN
	SELECT e.Box_X, e.Box_Y, e.Box_W, e.Box_H FROM Envelopes e
	WHERE e.EnvelopeName = EnvName AND e.OrganisationID IN (OrgID, 1)
	ORDER BY e.OrganisationID = OrgID DESC, e.Active DESC, e.EnvelopeID LIMIT 1;
END //

DROP PROCEDURE IF EXISTS GetEnvelopeDetails //
CREATE PROCEDURE GetEnvelopeDetails(IN EnvID INT)
BEGIN
	SELECT e.*, IFNULL(o.AddressFontName, '') AS AddressFontName, IFNULL(o.AddressFontSize, 0) AS AddressFontSize
	FROM Envelopes e LEFT JOIN Organisations o ON o.OrganisationID = e.OrganisationID
	WHERE e.EnvelopeID = EnvID;
END //

DROP PROCEDURE IF EXISTS AddOrUpdateEnvelope //
CREATE PROCEDURE AddOrUpdateEnvelope(IN OrganisationID INT, IN EnvID INT, IN Name VARCHAR(100), IN MaxSheets INT, IN Active TINYINT(1),
	IN Flags INT, IN BoxX INT, IN BoxY INT, IN BoxW INT, IN BoxH INT, IN AddrX INT, IN AddrY INT, IN UidX INT, IN UidY INT,
	IN SscX INT, IN SscY INT, IN CbcX INT, IN CbcY INT, IN MmX INT, IN MmY INT, OUT ReturnValue INT)
BEGIN
	IF IFNULL(EnvID, 0) = 0 THEN
		INSERT INTO Envelopes (EnvelopeName) VALUES ('');
		SET EnvID = LAST_INSERT_ID();
	END IF;
	UPDATE Envelopes e SET e.OrganisationID = IFNULL(OrganisationID, 1), e.EnvelopeName = IFNULL(Name, ''), e.MaxSheets = IFNULL(MaxSheets, 8),
		e.Active = IFNULL(Active, 1), e.EnvelopeFlags = IFNULL(Flags, 0), e.Box_X = IFNULL(BoxX, 0), e.Box_Y = IFNULL(BoxY, 0),
		e.Box_W = IFNULL(BoxW, 0), e.Box_H = IFNULL(BoxH, 0), e.Addr_X = IFNULL(AddrX, 0), e.Addr_Y = IFNULL(AddrY, 0),
		e.UID_X = IFNULL(UidX, 0), e.UID_Y = IFNULL(UidY, 0), e.SSC_X = IFNULL(SscX, 0), e.SSC_Y = IFNULL(SscY, 0),
		e.CBC_X = IFNULL(CbcX, 0), e.CBC_Y = IFNULL(CbcY, 0), e.MM_X = IFNULL(MmX, 0), e.MM_Y = IFNULL(MmY, 0)
	WHERE e.EnvelopeID = EnvID;
	SET ReturnValue = EnvID;
END //

DROP PROCEDURE IF EXISTS GetBackgroundByName //
CREATE PROCEDURE GetBackgroundByName(IN Name VARCHAR(255), IN OrganisationID INT)
BEGIN
	-- the BackgroundID; -1 when the named background exists but is neither the organisation's nor Public (0x10); no row when none
	SELECT IF(b.OrganisationID = OrganisationID OR (b.BackgroundFlags & 0x10) <> 0, b.BackgroundID, -1) AS BackgroundID
	FROM Backgrounds b WHERE b.Name = Name
	ORDER BY (b.OrganisationID = OrganisationID OR (b.BackgroundFlags & 0x10) <> 0) DESC, b.OrganisationID = OrganisationID DESC, b.Active DESC, b.BackgroundID
	LIMIT 1;
END //

DROP PROCEDURE IF EXISTS GetBackgroundDetails //
CREATE PROCEDURE GetBackgroundDetails(IN BackgroundID BIGINT)
BEGIN
	SELECT b.BackgroundID, b.Name, b.Active, b.OrganisationID, b.FrontIsContinuation, b.BackgroundFlags FROM Backgrounds b
	WHERE b.BackgroundID = BackgroundID;
END //

DROP PROCEDURE IF EXISTS AddOrUpdateBackgroundDetails //
CREATE PROCEDURE AddOrUpdateBackgroundDetails(IN BackgroundID INT, IN Name VARCHAR(255), IN Active TINYINT(1), IN OrganisationID INT,
	IN FrontIsContinuation TINYINT(1), IN Flags INT, OUT ReturnValue INT)
BEGIN
	IF IFNULL(BackgroundID, 0) = 0 THEN
		INSERT INTO Backgrounds (Name) VALUES ('');
		SET BackgroundID = LAST_INSERT_ID();
	END IF;
	UPDATE Backgrounds b SET b.Name = IFNULL(Name, ''), b.Active = IFNULL(Active, 1), b.OrganisationID = IFNULL(OrganisationID, 1),
		b.FrontIsContinuation = IFNULL(FrontIsContinuation, 0), b.BackgroundFlags = IFNULL(Flags, 0)
	WHERE b.BackgroundID = BackgroundID;
	SET ReturnValue = BackgroundID;
END //

-- ---------------------------------------------------------------- reports
DROP PROCEDURE IF EXISTS GetReportByName2 //
CREATE PROCEDURE GetReportByName2(IN Name VARCHAR(255), IN OrganisationID INT)
BEGIN
	SELECT r.ReportID FROM Reports r WHERE r.Name = Name AND r.OrganisationID = OrganisationID ORDER BY r.Active DESC, r.ReportID LIMIT 1;
END //

DROP PROCEDURE IF EXISTS GetReportDetails2 //
CREATE PROCEDURE GetReportDetails2(IN ReportID INT)
BEGIN
	SELECT r.ReportID, r.Name, r.Active, r.OrganisationID, r.UserID, IFNULL(o.OrganisationName, '') AS OrganisationName,
		IFNULL(p.SqlStoredProcedure, '') AS SqlStoredProcedure, r.SqlProcID, r.ReportDescription, r.Frequency, r.EmailRecipient,
		r.LastRunOK, r.LastRunDate, r.RunNow, r.ReportFlags, IFNULL(o.OrganisationFlags, 0) AS OrganisationFlags, r.RunStartDate, r.RunEndDate
	FROM Reports r LEFT JOIN Organisations o ON o.OrganisationID = r.OrganisationID LEFT JOIN ReportProcedures p ON p.SqlProcID = r.SqlProcID
	WHERE r.ReportID = ReportID;
END //

DROP PROCEDURE IF EXISTS AddOrUpdateReport2 //
CREATE PROCEDURE AddOrUpdateReport2(IN ReportID INT, IN Name VARCHAR(255), IN Description VARCHAR(1024), IN OrganisationID INT,
	IN Active TINYINT(1), IN EmailRecipient VARCHAR(1024), IN Frequency INT, IN Flags INT, IN SqlProcID INT,
	IN RunStartDate DATETIME, IN RunEndDate DATETIME, OUT ReturnValue INT)
BEGIN
	IF IFNULL(ReportID, 0) = 0 THEN
		INSERT INTO Reports (Name) VALUES ('');
		SET ReportID = LAST_INSERT_ID();
	END IF;
	UPDATE Reports r SET r.Name = IFNULL(Name, ''), r.ReportDescription = IFNULL(Description, ''), r.OrganisationID = IFNULL(OrganisationID, 1),
		r.Active = IFNULL(Active, 1), r.EmailRecipient = IFNULL(EmailRecipient, ''), r.Frequency = IFNULL(Frequency, 4),
		r.ReportFlags = IFNULL(Flags, 0), r.SqlProcID = IFNULL(SqlProcID, 0),
		r.RunStartDate = IFNULL(RunStartDate, r.RunStartDate), r.RunEndDate = IFNULL(RunEndDate, r.RunEndDate)
	WHERE r.ReportID = ReportID;
	SET ReturnValue = ReportID;
END //

DELIMITER ;
