-- Schema of the system tables of a Census installation, on the MariaDB that stands in for SQL
-- Server (sql_mode MSSQL). Applied by scripts/db.sh setup, which drops and recreates each database.

-- Licences database: the installation's projects and their data stores.
CREATE DATABASE CensusLic;
USE CensusLic;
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

-- Definitions database: choice lists and ID counters.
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

-- Users database: user accounts and their choice lists.
CREATE DATABASE CensusUsers;
USE CensusUsers;
CREATE TABLE tblDtsFieldValueTables LIKE CensusDef.tblDtsFieldValueTables;
