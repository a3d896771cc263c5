-- Schema of the system tables of a Census installation, on the MariaDB that stands in for SQL
-- Server (sql_mode MSSQL). Applied by scripts/db.sh setup, which drops and recreates each
-- database; db/project.sql then makes the tables of each project's database.

-- Licences database: the installation's users, settings, projects and their data stores.
CREATE DATABASE CensusLic;
USE CensusLic;
CREATE TABLE tblUsers (
    nID INT NOT NULL PRIMARY KEY,
    tName VARCHAR(64) NOT NULL,
    tPassword VARCHAR(64) NOT NULL, -- SHA-256 (hex) of "lower-case name:password"
    tFullName VARCHAR(128) NULL,
    tEmail VARCHAR(128) NULL,
    fAdmin BOOLEAN NOT NULL DEFAULT 0,
    fEnabled BOOLEAN NOT NULL DEFAULT 1
);
CREATE TABLE tblProjects (
    nID INT NOT NULL PRIMARY KEY,
    tName VARCHAR(128) NOT NULL,
    nTemplate INT NOT NULL,
    tDataFilesLocation VARCHAR(255) NULL
);
CREATE TABLE tblSettings (
    nID INT NOT NULL PRIMARY KEY,
    tName VARCHAR(128) NULL,
    tValue VARCHAR(1024) NULL
);
CREATE TABLE tblUserOptions (
    nSettingID INT NOT NULL,
    nUserID INT NOT NULL,
    tValue LONGTEXT NULL,
    PRIMARY KEY (nSettingID, nUserID)
);
CREATE TABLE tblWebViews (
    nID INT NOT NULL PRIMARY KEY,
    tName VARCHAR(128) NOT NULL,
    nProjectID INT NOT NULL,
    tURL VARCHAR(512) NOT NULL,
    fAdminOnly BOOLEAN NOT NULL DEFAULT 0,
    tIcon VARCHAR(255) NULL,
    fPending BOOLEAN NOT NULL DEFAULT 0 -- asked for: the service generates it
);
-- The settings of a web view (1: the XML a record is given as).
CREATE TABLE tblWebViewAttributes (
    nViewID INT NOT NULL,
    nAttribute INT NOT NULL,
    tValue LONGTEXT NULL,
    PRIMARY KEY (nViewID, nAttribute)
);
-- The saved queries (of the view's project) that a web view offers.
CREATE TABLE tblWebViewQueries (
    nViewID INT NOT NULL,
    nQueryID INT NOT NULL,
    PRIMARY KEY (nViewID, nQueryID)
);
-- The web views' logons and view sessions (a logon has no view), and the virtual directories
-- that serve the views.
CREATE TABLE tblViewSessions (
    nID INT NOT NULL PRIMARY KEY,
    tLogonName VARCHAR(64) NOT NULL,
    tToken VARCHAR(128) NOT NULL,
    dTimestamp DATETIME NOT NULL,
    tProjectName VARCHAR(128) NULL,
    nViewID INT NULL,
    tVDName VARCHAR(64) NULL,
    dExpiration DATETIME NULL -- when the logon's token expires (none: never)
);
CREATE TABLE tblVirtualDirs (
    tName VARCHAR(64) NOT NULL,
    nOrder INT NOT NULL
);
-- User groups and the features they are given.
CREATE TABLE tblUserGroups (
    nID INT NOT NULL PRIMARY KEY,
    tName VARCHAR(128) NOT NULL
);
CREATE TABLE tblUserGroupMembers (
    nGroupID INT NOT NULL,
    nUserID INT NOT NULL
);
CREATE TABLE tblFeatures (
    nID INT NOT NULL PRIMARY KEY,
    tName VARCHAR(128) NOT NULL
);
CREATE TABLE tblGroupFeatures (
    nGroupID INT NOT NULL,
    nFeatureID INT NOT NULL
);
CREATE TABLE tblProjectDS (
    nProjectId INT NOT NULL,
    tName VARCHAR(128) NOT NULL,
    tLocation VARCHAR(255) NULL,
    tAltLocation VARCHAR(255) NULL,
    nDSType INT NOT NULL,
    nProviderType INT NOT NULL,
    nSecurityDB INT NULL,
    tSecurityAccess VARCHAR(255) NULL,
    tAltConnString VARCHAR(255) NULL,
    nAltConnStringOperation INT NULL,
    nOrder INT NULL
);

-- Definitions database of the installation: choice lists and ID counters.
CREATE DATABASE CensusDef;
USE CensusDef;
CREATE TABLE tblDtsFieldValueTables (
    nID INT NOT NULL,
    tSourceTableName VARCHAR(128) NOT NULL,
    nDSType INT NOT NULL,
    tName VARCHAR(128) NULL,
    tCaption VARCHAR(255) NULL,
    fChoiceOrder BOOLEAN NOT NULL DEFAULT 0,
    fEditable BOOLEAN NOT NULL DEFAULT 0,
    fFilterContext BOOLEAN NOT NULL DEFAULT 0,
    nFilterProject INT NULL,
    nType INT NULL,
    nLayout INT NULL,
    tDependentTable VARCHAR(128) NULL
);
CREATE TABLE tblNextID (
    tName VARCHAR(128) NULL,
    nID INT NOT NULL
);
CREATE TABLE tblNextObjectID (
    nNewQueryID INT NOT NULL
);
-- Import rules: how source columns map to fields (nID = the rule), and the values every record
-- a rule imports gets.
CREATE TABLE tblFieldMap_ImpRule (
    nID INT NOT NULL,
    nFieldID INT NULL,
    tExternalFieldName VARCHAR(255) NOT NULL,
    tInternalFieldName VARCHAR(128) NULL,
    tInternalTableName VARCHAR(128) NULL,
    nInternalDSID INT NULL,
    fDisabled BOOLEAN NOT NULL DEFAULT 0,
    fCreateChoiceValIfMissing BOOLEAN NOT NULL DEFAULT 0
);
-- Import definitions the service's connectors run: the files (mask) of a folder under the data
-- export folder go into a project; tblFieldMap_ImpRule maps their columns (by nID), the key
-- column finds the record a row updates.
CREATE TABLE tblImportDefinitions (
    nID INT NOT NULL PRIMARY KEY,
    tName VARCHAR(128) NOT NULL,
    tSourceFolder VARCHAR(255) NOT NULL,
    tFileMask VARCHAR(64) NOT NULL,
    nProjectID INT NOT NULL,
    tKeyColumn VARCHAR(128) NULL
);
CREATE TABLE tblImpRuleDefaults (
    nID INT NOT NULL,
    nFieldID INT NOT NULL,
    tValue VARCHAR(1024) NULL
);
-- The source's groups, or OUs (a path starting with '/'), whose members join a group (by name).
CREATE TABLE tblGroupMap_ImpRule (
    nID INT NOT NULL,
    tExternalName VARCHAR(255) NOT NULL,
    tInternalName VARCHAR(255) NOT NULL
);
