-- The tables every project's database has (the project's data and definitions stores may both
-- point at it): the records (tblDts, whose further columns db/seed.sql adds per project), the
-- field definitions, saved queries, choice-list register and ID counters, the files attached to
-- records, list layouts and the fields that list other records, business rules and their actions,
-- and the history of the fields that keep it.
CREATE TABLE tblDts (
    nID INT NOT NULL PRIMARY KEY
);
CREATE TABLE tblDtsFields (
    nID INT NOT NULL PRIMARY KEY,
    tTableName VARCHAR(128) NULL,
    nTableDSType INT NULL,
    tName VARCHAR(128) NOT NULL,
    nDataViewID INT NULL,
    nDataType INT NOT NULL,
    nDataSize INT NULL,
    tCaption VARCHAR(255) NULL,
    fChoiceOrder BOOLEAN NOT NULL DEFAULT 0,
    fRequired BOOLEAN NOT NULL DEFAULT 0,
    tFieldValuesTable VARCHAR(128) NULL,
    nValueTableDSType INT NULL,
    fEnabled BOOLEAN NOT NULL DEFAULT 1,
    fKeepHistory BOOLEAN NOT NULL DEFAULT 0,
    fCanQueryBy BOOLEAN NOT NULL DEFAULT 1,
    fEditable BOOLEAN NOT NULL DEFAULT 1,
    fVisible BOOLEAN NOT NULL DEFAULT 1,
    nRelatedField INT NULL,
    tLabelCaption VARCHAR(255) NULL,
    tAliasSourceTable VARCHAR(255) NULL,
    tBoundControlName VARCHAR(128) NULL,
    nDestinationTabID INT NULL,
    tWhere VARCHAR(1024) NULL,
    fIncludeInDefaultReports BOOLEAN NOT NULL DEFAULT 0,
    nRelationshipType INT NULL,
    nContainerType INT NULL,
    nControlType INT NULL,
    tValueTableIDFld VARCHAR(128) NULL,
    tValueTableNameFld VARCHAR(128) NULL,
    tOrigCaption VARCHAR(255) NULL
);
CREATE TABLE tblSystemCustomQueries (
    nID INT NOT NULL PRIMARY KEY,
    tName VARCHAR(128) NOT NULL,
    tCaption VARCHAR(255) NULL,
    nOwnerID INT NULL,
    tWhere VARCHAR(2048) NULL,
    nDefaultSortID INT NULL,
    nDefaultLayoutID INT NULL
);
CREATE TABLE tblDtsFieldValueTables LIKE CensusDef.tblDtsFieldValueTables;
CREATE TABLE tblNextID LIKE CensusDef.tblNextID;
CREATE TABLE tblNextObjectID LIKE CensusDef.tblNextObjectID;
CREATE TABLE tblAttachments (
    nID INT NOT NULL,
    nCategory INT NOT NULL,
    tPath VARCHAR(512) NOT NULL
);
CREATE TABLE tblListLayoutColumns (
    nLayoutID INT NOT NULL,
    nOrder INT NOT NULL,
    nFieldID INT NOT NULL,
    tTitle VARCHAR(128) NULL,
    nWidth INT NULL,
    nAlign INT NULL
);
CREATE TABLE tblDtsRecordLists (
    nFieldID INT NOT NULL PRIMARY KEY,
    nSourceProjectID INT NOT NULL,
    nLayoutID INT NOT NULL,
    tWhere VARCHAR(1024) NULL
);
CREATE TABLE tblRules (
    nID INT NOT NULL PRIMARY KEY,
    tName VARCHAR(128) NOT NULL
);
CREATE TABLE tblRuleActions (
    nRuleID INT NOT NULL,
    nOrder INT NOT NULL,
    nFieldID INT NOT NULL,
    tValue VARCHAR(1024) NULL
);
CREATE TABLE tblDtsHistory (
    nRecordID INT NOT NULL,
    nFieldID INT NOT NULL,
    dTimestamp DATETIME NOT NULL,
    tValue LONGTEXT NULL
);
-- Which user groups may do what with the project's objects (a saved query: type 1): 1 granted, 2 denied.
CREATE TABLE tblSystemObjectSecurity (
    nObjectType INT NOT NULL,
    nObjectID INT NOT NULL,
    tGroup VARCHAR(128) NOT NULL,
    nFeature INT NOT NULL,
    nAccess INT NOT NULL,
    PRIMARY KEY (nObjectType, nObjectID, tGroup, nFeature)
);
