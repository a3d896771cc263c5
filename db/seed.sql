-- The sample installation: two users, the Users and IT Assets projects with their fields,
-- choice lists, records and saved queries, the Configuration project, the dashboard's widgets,
-- settings, web views and their logons, user groups and features. @SERVER@ is the database
-- server as the data stores name it and @ROOT@ the checkout (scripts/db.sh fills them in). Data store logons are
-- "user:password", the password encrypted with the product's key (here "census").
USE CensusLic;
INSERT INTO tblUsers (nID, tName, tPassword, tFullName, tEmail, fAdmin, fEnabled) VALUES
    (1, 'admin', '8da193366e1554c08b2870c50f737b9587c3372b656151c4a96028af26f51334', 'Administrator', 'admin@census.example', 1, 1),
    (2, 'ann', 'b0917218f7c7b06d9e149df956cfb227fc5f6095401a9081c203d6de974bf024', 'Ann Smith', 'ann@census.example', 0, 1);
INSERT INTO tblProjects (nID, tName, nTemplate, tDataFilesLocation) VALUES (4, 'Dashboard', 4, NULL), (6, 'Configuration', 6, NULL),
    (8, 'Users', 8, NULL), (15, 'IT Assets', 15, '@ROOT@/db/files/assets');
INSERT INTO tblProjectDS (nProjectId, tName, tLocation, nDSType, nProviderType, tSecurityAccess, nOrder) VALUES
    (0, 'CensusUsers', '@SERVER@', 16, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 1),
    (0, 'CensusUsers', '@SERVER@', 128, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 2),
    (0, 'CensusDef', '@SERVER@', 64, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 3),
    (4, 'CensusDashboard', '@SERVER@', 32, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 1),
    (4, 'CensusDashboard', '@SERVER@', 64, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 2),
    (6, 'CensusConfig', '@SERVER@', 32, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 1),
    (6, 'CensusConfig', '@SERVER@', 64, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 2),
    (8, 'CensusUsers', '@SERVER@', 32, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 1),
    (8, 'CensusUsers', '@SERVER@', 64, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 2),
    (15, 'CensusAssets', '@SERVER@', 32, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 1),
    (15, 'CensusAssets', '@SERVER@', 64, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 2);
INSERT INTO tblSettings (nID, tName, tValue) VALUES
    (1, 'ActionExecuteMode', '3'), (2, 'UseMultipleJobs', '1'), (14, 'ADDomain', '127.0.0.1:@LDAP_PORT@'),
    (15, 'ADAdmin', 'Administrator'), (16, 'ADAdminPassword', 'Census.Admin1'), (5, 'UserLocalizedLanguage', 'en'), (9, 'Create_automatic_user_account_YN', 'Yes'),
    (13, 'UserAccount_UsersNotSeentSinceAlertDays', '30');
INSERT INTO tblWebViews (nID, tName, nProjectID, tURL, fAdminOnly, tIcon) VALUES
    (1, 'Assets', 15, '/connect/view/Assets', 0, '/connect/theme/images/views/assets.svg'), (2, 'Users', 8, '/connect/view/Users', 1, NULL);
-- Ann's logon of the web views (its token) and her session on the Assets view.
INSERT INTO tblVirtualDirs (tName, nOrder) VALUES ('connect', 1), ('connect2', 2);
INSERT INTO tblViewSessions (nID, tLogonName, tToken, dTimestamp, tProjectName, nViewID, tVDName) VALUES
    (1, 'ann', 'sample-token', NOW(), '', 0, 'connect'), (2, 'ann', 'sample-token', NOW(), 'IT Assets', 1, 'connect');
INSERT INTO tblUserGroups (nID, tName) VALUES (1, 'Administrators'), (2, 'Teachers');
INSERT INTO tblUserGroupMembers (nGroupID, nUserID) VALUES (1, 1), (2, 2);
INSERT INTO tblFeatures (nID, tName) VALUES (1, 'MODIFY'), (2, 'EXPORT');
INSERT INTO tblGroupFeatures (nGroupID, nFeatureID) VALUES (1, 1), (1, 2), (2, 2);

USE CensusAssets;
ALTER TABLE tblDts ADD tName VARCHAR(100) NULL, ADD tSerialNumber VARCHAR(50) NULL, ADD nStatus INT NULL,
    ADD nAssetType INT NULL, ADD dPurchased DATETIME NULL, ADD cCost DECIMAL(19,4) NULL, ADD fLoaned BOOLEAN NULL,
    ADD tAssetTag VARCHAR(50) NULL, ADD nAllocatedTo INT NULL;
-- nDataType: 0 Text, 1 Number, 2 Currency, 3 Date, 6 Boolean, 8 SingleChoice, 9 MultiChoice, 13 Serial (CyneZo.DataType)
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tFieldValuesTable, nValueTableDSType, tOrigCaption) VALUES
    (1, 'tblDts', 'tName', 0, 100, 'Name', NULL, NULL, 'Name'),
    (2, 'tblDts', 'tSerialNumber', 0, 50, 'Serial Number', NULL, NULL, 'SerialNumber'),
    (3, 'tblDts', 'nStatus', 8, 3, 'Status', 'tblStatus', 64, 'Status'),
    (4, 'tblDts', 'nAssetType', 8, 3, 'Asset Type', 'tblAssetType', 64, 'AssetType'),
    (5, 'tblDts', 'dPurchased', 3, 0, 'Purchased', NULL, NULL, 'Purchased'),
    (6, 'tblDts', 'cCost', 2, 0, 'Cost', NULL, NULL, 'Cost'),
    (7, 'tblDts', 'fLoaned', 6, 0, 'On Loan', NULL, NULL, 'OnLoan'),
    (8, 'tblDts', 'tAssetTag', 0, 50, 'Asset Tag', NULL, NULL, 'AssetTag'),
    (9, 'tblDts', 'nID', 13, 0, 'ID', NULL, NULL, 'ID'),
    (10, 'tblDts', 'nAllocatedTo', 1, 0, 'Allocated To', NULL, NULL, 'Allocated_To_Person');
CREATE TABLE tblStatus (nID INT NOT NULL PRIMARY KEY, nChoiceID INT NULL, tName VARCHAR(255) NULL);
INSERT INTO tblStatus VALUES (1, 1, 'In Use'), (2, 2, 'In Stock'), (3, 3, 'In Repair'), (4, 4, 'Retired');
CREATE TABLE tblAssetType (nID INT NOT NULL PRIMARY KEY, nChoiceID INT NULL, tName VARCHAR(255) NULL);
-- Asset types: the sample's own, and those the importers give by number (1 Desktop, 19 iPad, ...).
INSERT INTO tblAssetType VALUES (101, 1, 'Laptop'), (102, 2, 'Tablet'), (103, 3, 'Projector'), (1, 4, 'Desktop'), (19, 5, 'iPad'),
    (68, 6, 'Android'), (1047, 7, 'Camera'), (7180, 8, 'Chromebook');
INSERT INTO tblDtsFieldValueTables (nID, tSourceTableName, nDSType, tName, tCaption, nType) VALUES
    (1, 'tblStatus', 64, 'tblStatus', 'Status', 2), (2, 'tblAssetType', 64, 'tblAssetType', 'Asset Type', 2);
INSERT INTO tblDts (nID, tName, tSerialNumber, nStatus, nAssetType, dPurchased, cCost, fLoaned) VALUES
    (1, 'Laptop 01', 'SN-1001', 1, 101, '2023-08-21', 899.00, 0),
    (2, 'Laptop 02', 'SN-1002', 1, 101, '2023-08-21', 899.00, 1),
    (3, 'Laptop 03', 'SN-1003', 3, 101, '2022-01-10', 749.50, 0),
    (4, 'Tablet 01', 'SN-2001', 2, 102, '2024-02-01', 329.00, 0),
    (5, 'Tablet 02', 'SN-2002', 1, 102, '2024-02-01', 329.00, 1),
    (6, 'Projector 01', 'SN-3001', 4, 103, '2019-05-15', 1200.00, 0);
UPDATE tblDtsFields SET tLabelCaption = tCaption;
UPDATE tblDts SET tAssetTag = CONCAT('AT-', nID), nAllocatedTo = CASE nID WHEN 1 THEN 2 WHEN 5 THEN 2 WHEN 2 THEN 3 END;
-- Uploaded icons (attachments of category 0) of records 1 and 4; the list layout of the assets
-- that the Users project lists; a business rule.
INSERT INTO tblAttachments (nID, nCategory, tPath) VALUES (1, 0, 'icons/laptop.svg'), (4, 0, 'icons/tablet.svg');
INSERT INTO tblListLayoutColumns (nLayoutID, nOrder, nFieldID, tTitle, nWidth, nAlign) VALUES
    (1, 1, 9, 'ID', 10, 0), (1, 2, 1, 'Name', 40, 0), (1, 3, 2, 'Serial Number', 30, 0), (1, 4, 3, 'Status', 20, 0);
INSERT INTO tblRules (nID, tName) VALUES (1, 'Mark as audited');
INSERT INTO tblRuleActions (nRuleID, nOrder, nFieldID, tValue) VALUES (1, 1, 8, 'AUDITED');
INSERT INTO tblNextID (tName, nID) VALUES ('tblDts', 7);
INSERT INTO tblSystemCustomQueries (nID, tName, tCaption, nOwnerID, tWhere) VALUES
    (1, 'Laptops', 'All laptops', 0, '[nAssetType]=101'),
    (2, 'InRepair', 'Assets in repair', 0, '[nStatus]=3'),
    (3, 'OnLoan', 'Assets on loan', 0, '[fLoaned]=1');
INSERT INTO tblNextObjectID (nNewQueryID) VALUES (4);

USE CensusUsers;
ALTER TABLE tblDts ADD tName VARCHAR(100) NULL, ADD tEmail VARCHAR(128) NULL, ADD nLocation INT NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tFieldValuesTable, nValueTableDSType, tOrigCaption) VALUES
    (1, 'tblDts', 'tName', 0, 100, 'Name', NULL, NULL, 'Name'),
    (2, 'tblDts', 'tEmail', 0, 128, 'Email', NULL, NULL, 'Email'),
    (3, 'tblDts', 'nLocation', 8, 3, 'Location', 'tblLocation', 64, 'Location'),
    (4, 'tblDts', 'lstAssets', 0, 0, 'Assets', NULL, NULL, 'Assets');
-- The Assets field lists the assets allocated to the user.
INSERT INTO tblDtsRecordLists (nFieldID, nSourceProjectID, nLayoutID, tWhere) VALUES (4, 15, 1, '[nAllocatedTo]=%1 AND [nAssetClassID] IS NULL');
CREATE TABLE tblLocation (nID INT NOT NULL PRIMARY KEY, nChoiceID INT NULL, tName VARCHAR(255) NULL);
INSERT INTO tblLocation VALUES (1, 1, 'North School'), (2, 2, 'South School');
INSERT INTO tblDtsFieldValueTables (nID, tSourceTableName, nDSType, tName, tCaption, nType) VALUES
    (1, 'tblLocation', 64, 'tblLocation', 'Location', 2);
INSERT INTO tblDts (nID, tName, tEmail, nLocation) VALUES
    (1, 'Administrator', 'admin@census.example', 1), (2, 'Ann Smith', 'ann@census.example', 2),
    (3, 'Bob Jones', 'bob@census.example', 2);
INSERT INTO tblNextID (tName, nID) VALUES ('tblDts', 4);
INSERT INTO tblSystemCustomQueries (nID, tName, tCaption, nOwnerID, tWhere) VALUES
    (1, 'SouthSchool', 'Users at South School', 0, '[nLocation]=2');
INSERT INTO tblNextObjectID (nNewQueryID) VALUES (2);

-- The configuration items: the add-assets settings (record 32: the asset fields to ask for and
-- those that identify an asset, by caption; the choices' IDs are the asset fields' IDs) and
-- what the discovery connectors bring in.
USE CensusConfig;
ALTER TABLE tblDts ADD tName VARCHAR(100) NULL, ADD mAddAssetsFields VARCHAR(1024) NULL,
    ADD mAddAssetsUniqueFields VARCHAR(1024) NULL, ADD mEntitiesToSynchronize VARCHAR(1024) NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tFieldValuesTable, nValueTableDSType, tOrigCaption) VALUES
    (1, 'tblDts', 'tName', 0, 100, 'Name', NULL, NULL, 'Name'),
    (2, 'tblDts', 'mAddAssetsFields', 9, 1024, 'Add Assets Fields', 'tblAddAssetsFields', 64, 'AddAssetsFields'),
    (3, 'tblDts', 'mAddAssetsUniqueFields', 9, 1024, 'Add Assets Unique Fields', 'tblAddAssetsUniqueFields', 64, 'AddAssetsUniqueFields'),
    (4, 'tblDts', 'mEntitiesToSynchronize', 9, 1024, 'Entities To Synchronize', 'tblEntitiesToSynchronize', 64, 'EntitiesToSynchronize');
CREATE TABLE tblAddAssetsFields (nID INT NOT NULL PRIMARY KEY, nChoiceID INT NULL, tName VARCHAR(255) NULL);
INSERT INTO tblAddAssetsFields VALUES (1, 1, 'Name'), (2, 2, 'Serial Number'), (4, 3, 'Asset Type'), (8, 4, 'Asset Tag');
CREATE TABLE tblAddAssetsUniqueFields (nID INT NOT NULL PRIMARY KEY, nChoiceID INT NULL, tName VARCHAR(255) NULL);
INSERT INTO tblAddAssetsUniqueFields VALUES (2, 1, 'Serial Number'), (8, 2, 'Asset Tag'), (1, 3, 'Name');
CREATE TABLE tblEntitiesToSynchronize (nID INT NOT NULL PRIMARY KEY, nChoiceID INT NULL, tName VARCHAR(255) NULL);
INSERT INTO tblEntitiesToSynchronize VALUES (1, 1, 'Devices'), (2, 2, 'SCCM Desktops'), (3, 3, 'SCCM Laptops'),
    (4, 4, 'SCCM Monitors'), (5, 5, 'SCCM Printers'), (6, 6, 'SCCM Servers'), (7, 7, 'Applications'), (8, 8, 'Users'),
    (9, 9, 'Discovery Desktops'), (10, 10, 'Mobile Devices'), (11, 11, 'Network Appliances'), (12, 12, 'Discovery Servers'),
    (99, 99, 'Entra ID Devices');
INSERT INTO tblDtsFieldValueTables (nID, tSourceTableName, nDSType, tName, tCaption, nType) VALUES
    (1, 'tblAddAssetsFields', 64, 'tblAddAssetsFields', 'Add Assets Fields', 2),
    (2, 'tblAddAssetsUniqueFields', 64, 'tblAddAssetsUniqueFields', 'Add Assets Unique Fields', 2),
    (3, 'tblEntitiesToSynchronize', 64, 'tblEntitiesToSynchronize', 'Entities To Synchronize', 2);
INSERT INTO tblDts (nID, tName, mAddAssetsFields, mAddAssetsUniqueFields, mEntitiesToSynchronize) VALUES
    (32, 'Add assets', 'Name;Serial Number;Asset Tag', 'Serial Number', NULL),
    (40, 'Discovery agents', NULL, NULL, 'Discovery Desktops;Applications'),
    (41, 'SCCM', NULL, NULL, 'SCCM Laptops;SCCM Desktops');
INSERT INTO tblNextID (tName, nID) VALUES ('tblDts', 42);

-- The dashboard's widgets (the Dashboard project's data store). A user's layout is the user
-- option 115; an empty one is replaced by the web app's default layout.
USE CensusDashboard;
CREATE TABLE tblDashBoardWidgets (
    nID INT NOT NULL PRIMARY KEY,
    tTitle VARCHAR(128) NOT NULL,
    nHeight INT NOT NULL,
    tPath VARCHAR(255) NOT NULL,
    tLibraryImage VARCHAR(255) NULL,
    tDescription VARCHAR(512) NULL,
    bOptional BOOLEAN NOT NULL DEFAULT 1,
    bTemplateWidget BOOLEAN NOT NULL DEFAULT 1,
    tSubTitle VARCHAR(255) NULL,
    nQueryID INT NULL,
    nSecondaryQueryID INT NULL,
    nFieldID INT NULL,
    nViewID INT NOT NULL DEFAULT 0,
    fAdminOnly BOOLEAN NOT NULL DEFAULT 0
);
INSERT INTO tblDashBoardWidgets (nID, tTitle, nHeight, tPath, tLibraryImage, tDescription, bOptional, tSubTitle, nQueryID, nSecondaryQueryID, nFieldID, nViewID, fAdminOnly) VALUES
    (1, 'Assets by status', 300, '~/WidgetComponents/WidgetPie.ascx', 'images/widget.svg', 'Assets of each status', 0, 'All assets', 0, 0, 3, 1, 0),
    (15, 'Laptops', 150, '~/WidgetComponents/WidgetTotal.ascx', 'images/widget.svg', 'Count of laptops', 1, 'All laptops', 1, NULL, 0, 1, 0),
    (17, 'Assets on loan', 150, '~/WidgetComponents/WidgetGauge.ascx', 'images/widget.svg', 'Share of assets on loan', 1, 'Of all assets', 3, 0, 0, 1, 0),
    (18, 'Assets by type', 300, '~/WidgetComponents/WidgetBar.ascx', 'images/widget.svg', 'Assets of each type', 1, 'All assets', 0, 0, 4, 1, 0),
    (19, 'Assets in repair', 100, '~/WidgetComponents/WidgetQuickLinks.ascx', 'images/widget.svg', 'Link to the assets in repair', 1, 'Assets in repair', 2, 0, 0, 1, 0),
    (20, 'Users by location', 300, '~/WidgetComponents/WidgetBar.ascx', 'images/widget.svg', 'Users of each school', 1, 'All users', 0, 0, 3, 2, 1);

-- Imports. The Configuration project's files are in .run/files/Configuration (a rule's import
-- files in ImportFiles/<rule ID>/). Rule 50 imports people from Excel files, rule 51 assets; the
-- mappings (tblFieldMap_ImpRule) are by column name, and nID 46 maps the columns of the asset
-- files the external imports folder receives (ChromeOsDevices/*.xml). Asset tags identify
-- assets as well as serial numbers (setting 3).
USE CensusLic;
UPDATE tblProjects SET tDataFilesLocation = '@ROOT@/.run/files/Configuration' WHERE nID = 6;
INSERT INTO tblProjectDS (nProjectId, tName, tLocation, nDSType, nProviderType, tSecurityAccess, nOrder) VALUES
    (15, 'CensusUsers', '@SERVER@', 16, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 3);
INSERT INTO tblSettings (nID, tName, tValue) VALUES (3, 'AppConfigSetting_AssetSerialNumberUniqueFields', '8');

USE CensusConfig;
ALTER TABLE tblDts ADD nType INT NULL, ADD nSourceType INT NULL, ADD fEnabled BOOLEAN NULL, ADD mLog LONGTEXT NULL,
    ADD mLog2 LONGTEXT NULL, ADD nTotalProcessed INT NULL, ADD nTotalAdded INT NULL, ADD nTotalSynchronized INT NULL,
    ADD nTotalProcessed2 INT NULL, ADD nTotalAdded2 INT NULL, ADD nTotalSynchronized2 INT NULL,
    ADD tLastImportedItem VARCHAR(255) NULL, ADD dLastRun DATETIME NULL, ADD nMaximumItems INT NULL,
    ADD tImportFiles VARCHAR(255) NULL, ADD nOrganization INT NULL, ADD tTenantID VARCHAR(255) NULL,
    ADD tClientID VARCHAR(255) NULL, ADD tSecretKey VARCHAR(255) NULL, ADD tServiceURL VARCHAR(512) NULL,
    ADD tUniqueFields VARCHAR(255) NULL, ADD nImportNewItemsAndSync INT NULL, ADD fAllowUpdateFromImportSource BOOLEAN NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, fKeepHistory, tOrigCaption) VALUES
    (5, 'tblDts', 'nType', 1, 0, 'Type', 0, 'Type'), (6, 'tblDts', 'nSourceType', 1, 0, 'Source Type', 0, 'SourceType'),
    (7, 'tblDts', 'fEnabled', 6, 0, 'Enabled', 0, 'Enabled'), (8, 'tblDts', 'mLog', 7, 0, 'Log', 0, 'Log'),
    (9, 'tblDts', 'mLog2', 7, 0, 'Log 2', 0, 'Log2'), (10, 'tblDts', 'nTotalProcessed', 1, 0, 'Total Processed', 1, 'Total_Processed'),
    (11, 'tblDts', 'nTotalAdded', 1, 0, 'Total Added', 0, 'Total_Added'),
    (12, 'tblDts', 'nTotalSynchronized', 1, 0, 'Total Synchronized', 0, 'Total_Synchronized'),
    (13, 'tblDts', 'nTotalProcessed2', 1, 0, 'Total Processed 2', 1, 'Total_Processed2'),
    (14, 'tblDts', 'nTotalAdded2', 1, 0, 'Total Added 2', 0, 'Total_Added2'),
    (15, 'tblDts', 'nTotalSynchronized2', 1, 0, 'Total Synchronized 2', 0, 'Total_Synchronized2'),
    (16, 'tblDts', 'tLastImportedItem', 0, 255, 'Last Imported Item', 1, 'LastImportedItem'),
    (17, 'tblDts', 'dLastRun', 5, 0, 'Last Run', 0, 'LastRun'), (18, 'tblDts', 'nMaximumItems', 1, 0, 'Maximum Items', 0, 'MaximumItems'),
    (19, 'tblDts', 'tImportFiles', 0, 255, 'Import Files', 0, 'ImportFiles'),
    (20, 'tblDts', 'nOrganization', 1, 0, 'Organization', 0, 'Organization'),
    (21, 'tblDts', 'tTenantID', 0, 255, 'Tenant ID', 0, 'TenantID'), (22, 'tblDts', 'tClientID', 0, 255, 'Client ID', 0, 'ClientID'),
    (23, 'tblDts', 'tSecretKey', 11, 255, 'Secret Key', 0, 'SecretKey'), (24, 'tblDts', 'tServiceURL', 0, 512, 'Service URL', 0, 'ServiceURL'),
    (25, 'tblDts', 'tUniqueFields', 0, 255, 'Unique Fields', 0, 'UniqueFields'),
    (26, 'tblDts', 'nImportNewItemsAndSync', 1, 0, 'Import New Items And Sync', 0, 'ImportNewItemsAndSync'),
    (27, 'tblDts', 'fAllowUpdateFromImportSource', 6, 0, 'Allow Update From Import Source', 0, 'AllowUpdateFromImportSource');
INSERT INTO tblDts (nID, tName, nType, nSourceType, fEnabled, tUniqueFields, nImportNewItemsAndSync, nMaximumItems) VALUES
    (50, 'Excel users', 2, 6, 1, 'Login', 1, 0), (51, 'Excel assets', 1, 6, 1, 'Serial Number', 1, 0);
UPDATE tblNextID SET nID = 52 WHERE tName = 'tblDts';

USE CensusDef;
INSERT INTO tblFieldMap_ImpRule (nID, nFieldID, tExternalFieldName, tInternalFieldName, tInternalTableName, nInternalDSID, fCreateChoiceValIfMissing) VALUES
    (50, 5, 'Login', 'tUserName', 'tblDts', 32, 0), (50, 1, 'Name', 'tName', 'tblDts', 32, 0),
    (50, 2, 'Email', 'tEmail', 'tblDts', 32, 0), (50, 3, 'School', 'nLocation', 'tblDts', 32, 0),
    (50, 11, 'Organization', 'nOrganization', 'tblDts', 32, 1), (50, 9, 'Department', 'Department', 'tblDts', 32, 1),
    (50, 10, 'Job', 'JobTitle', 'tblDts', 32, 1), (50, 12, 'Category', 'nCategory', 'tblDts', 32, 0),
    (51, 2, 'Serial Number', 'tSerialNumber', 'tblDts', 32, 0), (51, 1, 'Asset Name', 'tName', 'tblDts', 32, 0),
    (51, 4, 'Type', 'nAssetType', 'tblDts', 32, 0), (51, 8, 'Tag', 'tAssetTag', 'tblDts', 32, 0),
    (51, 24, 'Location', 'nLocation', 'tblDts', 32, 0), (51, 10, 'Assigned', 'nAllocatedTo', 'tblDts', 32, 0),
    (46, NULL, 'os', 'tOSName', 'tblDts', 32, 0), (46, NULL, 'model', 'tModel', 'tblDts', 32, 0);
INSERT INTO tblImpRuleDefaults (nID, nFieldID, tValue) VALUES (51, 23, 'Unknown');

-- The people: user names, external IDs, departments, job titles, organizations (accounts of
-- category 4, listed by the view tblOrganizations), categories (with an alias) and groups.
USE CensusUsers;
ALTER TABLE tblDts ADD tUserName VARCHAR(64) NULL, ADD tExternalID VARCHAR(128) NULL, ADD Department INT NULL,
    ADD JobTitle INT NULL, ADD nOrganization INT NULL, ADD nCategory INT NULL, ADD mGroups VARCHAR(1024) NULL,
    ADD EmployeeID VARCHAR(64) NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tFieldValuesTable, nValueTableDSType, tOrigCaption) VALUES
    (5, 'tblDts', 'tUserName', 0, 64, 'User Name', NULL, NULL, 'UserName'),
    (6, 'tblDts', 'tExternalID', 0, 128, 'External ID', NULL, NULL, 'ExternalID'),
    (9, 'tblDts', 'Department', 8, 3, 'Department', 'tblDepartments', 64, 'Department'),
    (10, 'tblDts', 'JobTitle', 8, 3, 'Job Title', 'tblJobTitles', 64, 'JobTitle'),
    (11, 'tblDts', 'nOrganization', 8, 3, 'Organization', 'tblOrganizations', 64, 'Organization'),
    (12, 'tblDts', 'nCategory', 8, 3, 'Category', 'tblUserCategories', 64, 'Category'),
    (13, 'tblDts', 'mGroups', 9, 1024, 'Groups', NULL, NULL, 'Groups'),
    (14, 'tblDts', 'EmployeeID', 0, 64, 'Employee ID', NULL, NULL, 'EmployeeID');
UPDATE tblDtsFields SET tLabelCaption = tCaption;
ALTER TABLE tblLocation ADD Alias_0 VARCHAR(255) NULL;
UPDATE tblLocation SET Alias_0 = 'N. School' WHERE nID = 1;
CREATE TABLE tblDepartments (nID INT NOT NULL PRIMARY KEY, nChoiceID INT NULL, tName VARCHAR(255) NULL);
INSERT INTO tblDepartments VALUES (1, 1, 'Mathematics'), (2, 2, 'IT');
CREATE TABLE tblJobTitles (nID INT NOT NULL PRIMARY KEY, nChoiceID INT NULL, tName VARCHAR(255) NULL);
INSERT INTO tblJobTitles VALUES (1, 1, 'Teacher'), (2, 2, 'Technician');
CREATE TABLE tblUserCategories (nID INT NOT NULL PRIMARY KEY, nChoiceID INT NULL, tName VARCHAR(255) NULL, Alias_0 VARCHAR(255) NULL);
INSERT INTO tblUserCategories VALUES (1, 1, 'Teacher', 'Faculty'), (2, 2, 'Student', 'Pupil'), (3, 3, 'Staff Member', 'Staff'), (4, 4, 'Organization', NULL);
CREATE VIEW tblOrganizations AS SELECT nID, nID AS nChoiceID, tName FROM tblDts WHERE nCategory = 4;
INSERT INTO tblDtsFieldValueTables (nID, tSourceTableName, nDSType, tName, tCaption, nType) VALUES
    (2, 'tblDepartments', 64, 'tblDepartments', 'Department', 2), (3, 'tblJobTitles', 64, 'tblJobTitles', 'Job Title', 2),
    (4, 'tblOrganizations', 64, 'tblOrganizations', 'Organization', 2), (5, 'tblUserCategories', 64, 'tblUserCategories', 'Category', 2),
    (6, 'tblLocation', 16, 'tblLocation', 'Location', 2);
UPDATE tblDts SET tUserName = CASE nID WHEN 1 THEN 'admin' WHEN 2 THEN 'ann' WHEN 3 THEN 'bob' END, nCategory = 1;
INSERT INTO tblDts (nID, tName, tEmail, nCategory) VALUES (10, 'North District', 'office@north.example', 4);
UPDATE tblNextID SET nID = 11 WHERE tName = 'tblDts';

-- The assets' imported details; asset 1 is known to the external imports as DEV-0001.
USE CensusAssets;
ALTER TABLE tblDts ADD tExternalID VARCHAR(128) NULL, ADD tExternalIDExcel VARCHAR(128) NULL, ADD tCPUSpeed VARCHAR(64) NULL,
    ADD tMemory VARCHAR(64) NULL, ADD tCPU VARCHAR(128) NULL, ADD tMACAddress VARCHAR(64) NULL, ADD tOSName VARCHAR(128) NULL,
    ADD tOSVersion VARCHAR(64) NULL, ADD tModel VARCHAR(128) NULL, ADD tManufacturer VARCHAR(128) NULL, ADD nLocation INT NULL,
    ADD nIntegrationSource INT NULL, ADD nSourceType INT NULL, ADD dLastImportedDate DATETIME NULL,
    ADD dLastImportedTime DATETIME NULL, ADD tSourceName VARCHAR(255) NULL, ADD nOrganization INT NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tFieldValuesTable, nValueTableDSType, tOrigCaption) VALUES
    (13, 'tblDts', 'tExternalID', 0, 128, 'External ID', NULL, NULL, 'ExternalID'),
    (14, 'tblDts', 'tExternalIDExcel', 0, 128, 'External ID (Excel)', NULL, NULL, 'ExternalID_Excel'),
    (16, 'tblDts', 'tCPUSpeed', 0, 64, 'CPU Speed', NULL, NULL, 'CPU_Speed'), (17, 'tblDts', 'tMemory', 0, 64, 'Memory', NULL, NULL, 'Memory'),
    (18, 'tblDts', 'tCPU', 0, 128, 'CPU', NULL, NULL, 'CPU'), (19, 'tblDts', 'tMACAddress', 0, 64, 'MAC Address', NULL, NULL, 'MAC_Address'),
    (20, 'tblDts', 'tOSName', 0, 128, 'OS Name', NULL, NULL, 'OSName'), (21, 'tblDts', 'tOSVersion', 0, 64, 'OS Version', NULL, NULL, 'OSVersion'),
    (22, 'tblDts', 'tModel', 0, 128, 'Model', NULL, NULL, 'Model'), (23, 'tblDts', 'tManufacturer', 0, 128, 'Manufacturer', NULL, NULL, 'Manufacturer'),
    (24, 'tblDts', 'nLocation', 8, 3, 'Location', 'tblLocation', 16, 'Location'),
    (26, 'tblDts', 'nIntegrationSource', 1, 0, 'Integration Source', NULL, NULL, 'IntegrationSource'),
    (27, 'tblDts', 'nSourceType', 1, 0, 'Source Type', NULL, NULL, 'Source_Type'),
    (28, 'tblDts', 'dLastImportedDate', 3, 0, 'Last Imported Date', NULL, NULL, 'Last_Imported_Date'),
    (29, 'tblDts', 'dLastImportedTime', 4, 0, 'Last Imported Time', NULL, NULL, 'Last_Imported_Time'),
    (30, 'tblDts', 'tSourceName', 0, 255, 'Source Name', NULL, NULL, 'Source_Name'),
    (31, 'tblDts', 'nOrganization', 1, 0, 'Organization', NULL, NULL, 'Organization');
UPDATE tblDtsFields SET tLabelCaption = tCaption, nTableDSType = 32;
ALTER TABLE tblAssetType ADD Alias_0 VARCHAR(255) NULL;
UPDATE tblAssetType SET Alias_0 = 'Notebook' WHERE nID = 101;
UPDATE tblDts SET tExternalID = 'DEV-0001' WHERE nID = 1;

-- HR/IT actions. The Actions project (3) holds the actions, queued in tblActionExec with their
-- run state, and the mail queue; its resources store is the assets'. Help desk (2) and change
-- management (1) tickets; frank's job has ended; the assets project holds the asset types
-- (records 101-103 with their request rules), an asset request (7), a bulk asset (8) with its
-- purchase line (9) and two assets drawn from it, an expired asset (6) and two resources (4, 5).
USE CensusLic;
INSERT INTO tblProjects (nID, tName, nTemplate, tDataFilesLocation) VALUES (1, 'Change Management', 1, NULL), (2, 'Help Desk', 2, NULL),
    (3, 'Actions', 3, NULL);
INSERT INTO tblProjectDS (nProjectId, tName, tLocation, nDSType, nProviderType, tSecurityAccess, nOrder) VALUES
    (1, 'CensusChanges', '@SERVER@', 32, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 1),
    (1, 'CensusChanges', '@SERVER@', 64, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 2),
    (2, 'CensusHelpDesk', '@SERVER@', 32, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 1),
    (2, 'CensusHelpDesk', '@SERVER@', 64, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 2),
    (3, 'CensusActions', '@SERVER@', 32, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 1),
    (3, 'CensusActions', '@SERVER@', 64, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 2),
    (3, 'CensusUsers', '@SERVER@', 128, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 3),
    (3, 'CensusAssets', '@SERVER@', 2048, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 4);

USE CensusActions;
ALTER TABLE tblDts ADD tName VARCHAR(255) NULL, ADD nActionType INT NULL, ADD Event_Type INT NULL, ADD Employee_ID INT NULL,
    ADD nPrevAction INT NULL, ADD dEarliestStart DATETIME NULL, ADD tCommand VARCHAR(1024) NULL, ADD tEmailTo VARCHAR(255) NULL,
    ADD tEmailFrom VARCHAR(255) NULL, ADD tEmailCc VARCHAR(255) NULL, ADD tEmailSubject VARCHAR(255) NULL, ADD mEmailBody LONGTEXT NULL,
    ADD fEmailBodyIsHTML BOOLEAN NULL, ADD nTemplateTicketID INT NULL, ADD tTicketDefaultValues VARCHAR(1024) NULL, ADD nADTask INT NULL,
    ADD tADUserName VARCHAR(64) NULL, ADD tADOU VARCHAR(255) NULL, ADD tADGroup VARCHAR(255) NULL, ADD tADPassword VARCHAR(255) NULL,
    ADD tADHomeDirectory VARCHAR(255) NULL, ADD tApprovalQuestion VARCHAR(1024) NULL, ADD tSummary VARCHAR(1024) NULL,
    ADD nAssetRequestID INT NULL, ADD nRequestedAssetType INT NULL, ADD nUsageType INT NULL, ADD nActionStarted INT NULL,
    ADD nOwner INT NULL, ADD nPriority INT NULL, ADD nAssignedWorkTeam INT NULL, ADD nStatus INT NULL, ADD nMinimumVoters INT NULL,
    ADD mVotersID1 VARCHAR(1024) NULL, ADD mVotersID2 VARCHAR(1024) NULL, ADD mVotersID3 VARCHAR(1024) NULL, ADD nSubmitter INT NULL,
    ADD nRequestedAssetOwner INT NULL, ADD nNumberFulfilled INT NULL, ADD tAllocatedAssets VARCHAR(1024) NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tOrigCaption) VALUES
    (1, 'tblDts', 'tName', 0, 255, 'Name', 'Name'), (2, 'tblDts', 'nActionType', 1, 0, 'Action Type', 'ActionType'),
    (3, 'tblDts', 'Event_Type', 1, 0, 'Event Type', 'EventType'), (4, 'tblDts', 'Employee_ID', 1, 0, 'Employee', 'EmployeeID'),
    (5, 'tblDts', 'nPrevAction', 1, 0, 'Previous Action', 'PrevAction'), (6, 'tblDts', 'dEarliestStart', 5, 0, 'Earliest Start', 'EarliestStartDate'),
    (7, 'tblDts', 'tCommand', 0, 1024, 'Command', 'Command'), (8, 'tblDts', 'tEmailTo', 0, 255, 'Email To', 'EmailTo'),
    (9, 'tblDts', 'tEmailFrom', 0, 255, 'Email From', 'EmailFrom'), (10, 'tblDts', 'tEmailCc', 0, 255, 'Email Cc', 'EmailCc'),
    (11, 'tblDts', 'tEmailSubject', 0, 255, 'Email Subject', 'EmailSubject'), (12, 'tblDts', 'mEmailBody', 7, 0, 'Email Body', 'EmailBody'),
    (13, 'tblDts', 'fEmailBodyIsHTML', 6, 0, 'HTML Body', 'EmailBodyIsHTML'), (14, 'tblDts', 'nTemplateTicketID', 1, 0, 'Template Ticket', 'TemplateTicketID'),
    (15, 'tblDts', 'tTicketDefaultValues', 0, 1024, 'Ticket Default Values', 'TicketDefaultValues'),
    (16, 'tblDts', 'nADTask', 1, 0, 'Directory Task', 'ADTask'), (17, 'tblDts', 'tADUserName', 0, 64, 'Directory User', 'ADUserName'),
    (18, 'tblDts', 'tADOU', 0, 255, 'Directory OU', 'ADOU'), (19, 'tblDts', 'tADGroup', 0, 255, 'Directory Group', 'ADGroup'),
    (20, 'tblDts', 'tADPassword', 11, 255, 'Directory Password', 'ADPassword'),
    (21, 'tblDts', 'tADHomeDirectory', 0, 255, 'Home Directory', 'ADHomeDirectory'),
    (22, 'tblDts', 'tApprovalQuestion', 0, 1024, 'Approval Question', 'ApprovalQuestion'), (23, 'tblDts', 'tSummary', 0, 1024, 'Summary', 'Summary'),
    (24, 'tblDts', 'nAssetRequestID', 1, 0, 'Asset Request', 'Asset_Request_ID'),
    (25, 'tblDts', 'nRequestedAssetType', 1, 0, 'Requested Asset Type', 'RequestedAssetType'),
    (26, 'tblDts', 'nUsageType', 1, 0, 'Usage Type', 'UsageType'), (27, 'tblDts', 'nActionStarted', 1, 0, 'Action Started', 'ActionStarted'),
    (28, 'tblDts', 'nOwner', 1, 0, 'Owner', 'Owner'), (29, 'tblDts', 'nPriority', 1, 0, 'Priority', 'Priority'),
    (30, 'tblDts', 'nAssignedWorkTeam', 1, 0, 'Work Team', 'Assigned_Work_Team'), (31, 'tblDts', 'nStatus', 1, 0, 'Status', 'Status'),
    (32, 'tblDts', 'nMinimumVoters', 1, 0, 'Minimum Voters', 'Minimum_Voters'), (33, 'tblDts', 'mVotersID1', 9, 1024, 'Voters 1', 'Voters_ID1'),
    (34, 'tblDts', 'mVotersID2', 9, 1024, 'Voters 2', 'Voters_ID2'), (35, 'tblDts', 'mVotersID3', 9, 1024, 'Voters 3', 'Voters_ID3'),
    (36, 'tblDts', 'nSubmitter', 1, 0, 'Submitter', 'Submitter'), (37, 'tblDts', 'nRequestedAssetOwner', 1, 0, 'Requested For', 'RequestedAssetOwner'),
    (38, 'tblDts', 'nNumberFulfilled', 1, 0, 'Number Fulfilled', 'Number_Fulfilled'),
    (39, 'tblDts', 'tAllocatedAssets', 0, 1024, 'Allocated Assets', 'Allocated_Assets');
UPDATE tblDtsFields SET tLabelCaption = tCaption;
CREATE TABLE tblActionExec (
    nActionID INT NOT NULL PRIMARY KEY,
    nStatus INT NOT NULL,
    dQueued DATETIME NOT NULL,
    dExecStart DATETIME NULL,
    dExecEnd DATETIME NULL,
    nTicketID INT NULL,
    tTicketState VARCHAR(128) NULL,
    tTicketOwner VARCHAR(128) NULL
);
CREATE TABLE tblMailQueue (
    nID INT NOT NULL PRIMARY KEY, tFrom VARCHAR(255) NULL, tRecipients VARCHAR(1024) NULL, tCC VARCHAR(1024) NULL,
    tSubject VARCHAR(255) NULL, mBodyText LONGTEXT NULL, mAttachments LONGTEXT NULL, fHTMLBody BOOLEAN NULL,
    tReplyTo VARCHAR(255) NULL, nMessageID INT NULL, fRequireReceipt BOOLEAN NULL
);
-- Ann's provisioning (queued, waiting): one action of each type; 8 follows 7, 9 may not start yet.
-- Frank's deprovisioning (10, 11) and the expired projector's wipe (12) are not queued.
INSERT INTO tblDts (nID, tName, nActionType, Event_Type, Employee_ID, nPrevAction, dEarliestStart, tCommand, tEmailTo, tEmailFrom,
    tEmailSubject, mEmailBody, nTemplateTicketID, tTicketDefaultValues, nADTask, tADUserName, tADOU, tADPassword) VALUES
    (1, 'New starter ticket', 3, 1, 2, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 1, NULL, NULL, NULL, NULL, NULL),
    (2, 'Laptop change', 4, 1, 2, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 'tName=Laptop for employee %Employee_ID%;nContact=%Employee_ID%', NULL, NULL, NULL, NULL),
    (3, 'Prepare the desk', 1, 1, 2, NULL, NULL, 'touch /tmp/census-action-3.flag', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
    (4, 'Welcome mail', 2, 1, 2, NULL, NULL, NULL, 'ann@census.example', 'hr@census.example', 'Welcome: %Name%', 'See you on Monday.', NULL, NULL, NULL, NULL, NULL, NULL),
    (5, 'Hand over the badge', 5, 1, 2, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
    (6, 'Approve the new starter', 6, 1, 2, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
    (7, 'Create the directory account', 7, 1, 2, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 1, 'newstarter', 'ou=Staff', 'Start-1234'),
    (8, 'Disable the new account until day one', 7, 1, 2, 7, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 7, 'newstarter', NULL, NULL),
    (9, 'Review after a month', 5, 1, 2, NULL, '2099-01-01', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
    (10, 'Disable the leaver account', 7, 2, 4, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 7, NULL, NULL, NULL),
    (11, 'Leaver mail', 2, 2, 4, NULL, NULL, NULL, 'it@census.example', 'hr@census.example', 'Leaver: %Name%', 'Collect the kit.', NULL, NULL, NULL, NULL, NULL, NULL),
    (12, 'Wipe the projector', 1, 2, NULL, NULL, NULL, 'touch /tmp/census-action-12.flag', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL);
INSERT INTO tblActionExec (nActionID, nStatus, dQueued) VALUES (1, 1, NOW()), (2, 1, NOW()), (3, 1, NOW()), (4, 1, NOW()),
    (5, 1, NOW()), (6, 1, NOW()), (7, 1, NOW()), (8, 1, NOW()), (9, 1, NOW());
-- Asset requests: 20 is approved for creation with its requester as owner, 21 awaits approval; 366 is
-- the template of the request actions.
INSERT INTO tblDts (nID, tName, Employee_ID, nAssetRequestID, nRequestedAssetType, nUsageType, nStatus, nNumberFulfilled, tApprovalQuestion, tSummary) VALUES
    (20, 'Tablet for Ann', 2, 7, 102, 1, 22, 0, NULL, NULL), (21, 'Second tablet for Ann', 2, 7, 102, 1, 14, 0, NULL, NULL),
    (366, 'Asset request', NULL, NULL, NULL, NULL, NULL, NULL, 'Do you approve this request?', 'Request for a {0}');
INSERT INTO tblNextID (tName, nID) VALUES ('tblDts', 367);

USE CensusHelpDesk;
ALTER TABLE tblDts ADD tName VARCHAR(255) NULL, ADD nContact INT NULL, ADD nState INT NULL, ADD tOwner VARCHAR(128) NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tFieldValuesTable, nValueTableDSType, tOrigCaption) VALUES
    (1, 'tblDts', 'tName', 0, 255, 'Summary', NULL, NULL, 'Name'), (2, 'tblDts', 'nContact', 1, 0, 'Contact', NULL, NULL, 'Contact'),
    (3, 'tblDts', 'nState', 8, 3, 'State', 'tblTicketState', 64, 'State'), (4, 'tblDts', 'tOwner', 0, 128, 'Owner', NULL, NULL, 'Owner');
CREATE TABLE tblTicketState (nID INT NOT NULL PRIMARY KEY, nChoiceID INT NULL, tName VARCHAR(255) NULL);
INSERT INTO tblTicketState VALUES (1, 1, 'Open'), (2, 2, 'In Progress'), (3, 3, 'Closed');
INSERT INTO tblDtsFieldValueTables (nID, tSourceTableName, nDSType, tName, tCaption, nType) VALUES (1, 'tblTicketState', 64, 'tblTicketState', 'State', 2);
INSERT INTO tblDts (nID, tName, nState, tOwner) VALUES (1, 'Set up a new starter', 1, 'it-team');
INSERT INTO tblNextID (tName, nID) VALUES ('tblDts', 2);

USE CensusChanges;
ALTER TABLE tblDts ADD tName VARCHAR(255) NULL, ADD nContact INT NULL, ADD nState INT NULL, ADD tOwner VARCHAR(128) NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tFieldValuesTable, nValueTableDSType, tOrigCaption) VALUES
    (1, 'tblDts', 'tName', 0, 255, 'Summary', NULL, NULL, 'Name'), (2, 'tblDts', 'nContact', 1, 0, 'Contact', NULL, NULL, 'Contact'),
    (3, 'tblDts', 'nState', 8, 3, 'State', 'tblTicketState', 64, 'State'), (4, 'tblDts', 'tOwner', 0, 128, 'Owner', NULL, NULL, 'Owner');
CREATE TABLE tblTicketState (nID INT NOT NULL PRIMARY KEY, nChoiceID INT NULL, tName VARCHAR(255) NULL);
INSERT INTO tblTicketState VALUES (1, 1, 'Open'), (2, 2, 'In Progress'), (3, 3, 'Closed');
INSERT INTO tblDtsFieldValueTables (nID, tSourceTableName, nDSType, tName, tCaption, nType) VALUES (1, 'tblTicketState', 64, 'tblTicketState', 'State', 2);
INSERT INTO tblNextID (tName, nID) VALUES ('tblDts', 1);

-- People's jobs: the users' records are the job table (tblUser, setting 2 is 1).
USE CensusUsers;
ALTER TABLE tblDts ADD tFirstName VARCHAR(64) NULL, ADD tLastName VARCHAR(64) NULL, ADD Employment_Status INT NULL,
    ADD Job_Position INT NULL, ADD Unit INT NULL, ADD End_Date DATE NULL, ADD End_Time DATETIME NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tOrigCaption) VALUES
    (7, 'tblDts', 'tFirstName', 0, 64, 'First Name', 'First_Name'), (8, 'tblDts', 'tLastName', 0, 64, 'Last Name', 'Last_Name'),
    (15, 'tblDts', 'Employment_Status', 1, 0, 'Employment Status', 'Status');
UPDATE tblDtsFields SET tLabelCaption = tCaption;
CREATE VIEW tblUser AS SELECT nID, Job_Position, JobTitle AS Job_Title, Department AS Department, Unit, End_Date, End_Time, Employment_Status FROM tblDts;
UPDATE tblDts SET tFirstName = SUBSTRING_INDEX(tName, ' ', 1), tLastName = SUBSTRING_INDEX(tName, ' ', -1), Employment_Status = 1 WHERE nCategory = 1;
UPDATE tblDts SET mGroups = 'Teachers' WHERE nID = 2;
UPDATE tblDts SET mGroups = 'IT' WHERE nID = 3;
INSERT INTO tblDts (nID, tName, tEmail, nLocation, tUserName, nCategory, tFirstName, tLastName, Employment_Status, JobTitle, Department,
    End_Date, End_Time) VALUES (4, 'Frank Hill', 'frank@census.example', 1, 'frank', 1, 'Frank', 'Hill', 1, 2, 2, '2024-06-30', '2024-06-30 17:00:00');

USE CensusAssets;
ALTER TABLE tblDts ADD nAssetClassID INT NULL, ADD dExpirationDate DATETIME NULL, ADD Status INT NULL, ADD nUsageType INT NULL,
    ADD tShowInSummary VARCHAR(8) NULL, ADD nCurrentQuantity INT NULL, ADD nTotalAllocated INT NULL, ADD nTotalPurchased INT NULL,
    ADD cTotalCostsOverTime DECIMAL(19,4) NULL, ADD cAverageTotalCostPerUnit DECIMAL(19,4) NULL, ADD nAmountToOrder INT NULL,
    ADD nMaximumQuantity INT NULL, ADD Quantity INT NULL, ADD nRelatedBulkAsset INT NULL, ADD nNumberRequested INT NULL,
    ADD nAssetRequestOwner INT NULL, ADD mLevel1Approvers VARCHAR(1024) NULL, ADD mNoApprovalLevel1 VARCHAR(1024) NULL,
    ADD mLevel2Approvers VARCHAR(1024) NULL, ADD mNoApprovalLevel2 VARCHAR(1024) NULL, ADD mLevel3Approvers VARCHAR(1024) NULL,
    ADD mNoApprovalLevel3 VARCHAR(1024) NULL, ADD nAssetRequestPriority INT NULL, ADD nAssetRequestWorkTeam INT NULL,
    ADD nApprovalNeededFor INT NULL, ADD nMinimumApproversRequired INT NULL, ADD nAllocationRule INT NULL, ADD nSubmitter INT NULL,
    ADD Total DECIMAL(19,4) NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tOrigCaption) VALUES
    (12, 'tblDts', 'nAssetClassID', 1, 0, 'Asset Class', 'Asset_Class_ID'), (32, 'tblDts', 'dExpirationDate', 3, 0, 'Expiration Date', 'Expiration_Date'),
    (33, 'tblDts', 'Status', 1, 0, 'Provisioning Status', 'Provisioning_Status'), (36, 'tblDts', 'nCurrentQuantity', 1, 0, 'Current Quantity', 'Current_Quantity'),
    (37, 'tblDts', 'nTotalAllocated', 1, 0, 'Total Allocated', 'Total_Allocated'), (38, 'tblDts', 'nTotalPurchased', 1, 0, 'Total Purchased', 'Total_Purchased'),
    (39, 'tblDts', 'cTotalCostsOverTime', 2, 0, 'Total Costs', 'Total_Costs_Over_Time'),
    (40, 'tblDts', 'cAverageTotalCostPerUnit', 2, 0, 'Average Cost', 'Average_Total_Cost_Per_Unit'),
    (41, 'tblDts', 'nAmountToOrder', 1, 0, 'Amount To Order', 'Amount_to_Order'), (42, 'tblDts', 'nMaximumQuantity', 1, 0, 'Maximum Quantity', 'Maximum_Quantity'),
    (43, 'tblDts', 'Quantity', 1, 0, 'Quantity', 'Quantity'), (44, 'tblDts', 'nRelatedBulkAsset', 1, 0, 'Bulk Asset', 'Related_Bulk_Asset'),
    (45, 'tblDts', 'nNumberRequested', 1, 0, 'Number Requested', 'Number_Requested'),
    (46, 'tblDts', 'nAssetRequestOwner', 1, 0, 'Request Owner', 'Asset_Request_Owner'),
    (47, 'tblDts', 'mLevel1Approvers', 9, 1024, 'Level 1 Approvers', 'Asset_Request_Level_1_Approvers'),
    (48, 'tblDts', 'mNoApprovalLevel1', 9, 1024, 'No Approval Level 1', 'No_Approval_Needed_Level_1'),
    (49, 'tblDts', 'mLevel2Approvers', 9, 1024, 'Level 2 Approvers', 'Asset_Request_Level_2_Approvers'),
    (50, 'tblDts', 'mNoApprovalLevel2', 9, 1024, 'No Approval Level 2', 'No_Approval_Needed_Level_2'),
    (51, 'tblDts', 'mLevel3Approvers', 9, 1024, 'Level 3 Approvers', 'Asset_Request_Level_3_Approvers'),
    (52, 'tblDts', 'mNoApprovalLevel3', 9, 1024, 'No Approval Level 3', 'No_Approval_Needed_Level_3'),
    (53, 'tblDts', 'nAssetRequestPriority', 1, 0, 'Request Priority', 'Asset_Request_Priority'),
    (54, 'tblDts', 'nAssetRequestWorkTeam', 1, 0, 'Request Work Team', 'Asset_Request_WorkTeam'),
    (55, 'tblDts', 'nApprovalNeededFor', 1, 0, 'Approval Needed For', 'Approval_Needed_For'),
    (56, 'tblDts', 'nMinimumApproversRequired', 1, 0, 'Minimum Approvers', 'Minimum_Approvers_Required'),
    (57, 'tblDts', 'nAllocationRule', 1, 0, 'Allocation Rule', 'Allocation_Rule'), (58, 'tblDts', 'nSubmitter', 1, 0, 'Submitter', 'Submitter'),
    (59, 'tblDts', 'Total', 2, 0, 'Total', 'Total');
UPDATE tblDtsFields SET tLabelCaption = tCaption, nTableDSType = 32;
INSERT INTO tblStatus VALUES (5, 5, 'Deleted or Returned');
INSERT INTO tblDts (nID, tName, nAssetClassID, nAssetType, nAssetRequestOwner, mLevel1Approvers, mNoApprovalLevel1, mLevel2Approvers,
    nAssetRequestPriority, nAssetRequestWorkTeam, nApprovalNeededFor, nMinimumApproversRequired, nAllocationRule) VALUES
    (101, 'Laptop', 2, NULL, 1, 'IT Managers', NULL, NULL, 1, NULL, 1, 1, 1),
    (102, 'Tablet', 2, NULL, 1, 'IT Managers', 'IT', 'Principals;%Request Owner%', 2, 3, 1, 1, 3),
    (103, 'Projector', 2, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 0);
INSERT INTO tblDts (nID, tName, nAssetClassID, nAssetType, nNumberRequested, nAllocatedTo, nSubmitter, nMaximumQuantity, Quantity, Total) VALUES
    (7, 'Tablet request for Ann', 4, 102, 2, 2, 1, NULL, NULL, NULL), (8, 'Cable pack', 3, NULL, NULL, NULL, NULL, 8, NULL, NULL),
    (9, 'PO-1001 line 1: cable packs', 5, NULL, NULL, NULL, NULL, NULL, 10, 1234.50);
UPDATE tblNextID SET nID = 104 WHERE tName = 'tblDts';
UPDATE tblDts SET nRelatedBulkAsset = 8, Quantity = 2 WHERE nID IN (3, 6);
UPDATE tblDts SET nAssetRequestOwner = 3 WHERE nID = 7;
UPDATE tblDts SET dExpirationDate = '2024-01-01', nUsageType = 1, tShowInSummary = '-1', Status = 2 WHERE nID = 6;
UPDATE tblDts SET nUsageType = 1, tShowInSummary = '-1' WHERE nID IN (4, 5);
UPDATE tblDts SET Status = 3 WHERE nID = 5;
CREATE TABLE tblAssetPurch (nID INT NOT NULL, nRelID INT NOT NULL);
INSERT INTO tblAssetPurch VALUES (8, 9);
CREATE TABLE tblActRes (nActID INT NOT NULL, nResID INT NOT NULL, nStatus INT NOT NULL);
INSERT INTO tblActRes VALUES (12, 6, 4), (3, 5, 4);
CREATE TABLE tblEmpRes (nResID INT NOT NULL, nEmpID INT NOT NULL, nRoleID INT NULL);
INSERT INTO tblEmpRes VALUES (5, 4, 0);

-- Google Workspace (the stand-in of scripts/google.sh; its data in db/google.json). Rule 52 syncs
-- the Chromebooks of the OU /Schools (and those under it) and the users of the mapped OUs and
-- groups; rule 53 is the South Academy tenant, not enabled. Imported devices are In Use; the
-- health check's notices go to the administrator (setting 17).
USE CensusLic;
INSERT INTO tblSettings (nID, tName, tValue) VALUES (17, 'SystemNotificationsEmail', 'admin@census.example');
USE CensusConfig;
ALTER TABLE tblDts ADD mSourceFilter1 VARCHAR(1024) NULL, ADD tSourceFilter2 VARCHAR(255) NULL, ADD fSyncUsers BOOLEAN NULL,
    ADD nSyncCustomFields INT NULL, ADD tFilter VARCHAR(255) NULL, ADD nAddNewUserDepts INT NULL, ADD dPlannedEndDate DATETIME NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tOrigCaption) VALUES
    (28, 'tblDts', 'mSourceFilter1', 0, 1024, 'Source Filter 1', 'Source_Filter_1'),
    (29, 'tblDts', 'tSourceFilter2', 0, 255, 'Source Filter 2', 'Source_Filter_2'), (30, 'tblDts', 'fSyncUsers', 6, 0, 'Sync Users', 'SyncUsers'),
    (31, 'tblDts', 'nSyncCustomFields', 1, 0, 'Sync Custom Fields', 'SyncCustomFields'), (32, 'tblDts', 'tFilter', 0, 255, 'Filter', 'Filter'),
    (33, 'tblDts', 'nAddNewUserDepts', 1, 0, 'Add New User Departments', 'AddNewUserDepts'),
    (34, 'tblDts', 'dPlannedEndDate', 5, 0, 'Planned End Date', 'Planned_End_Date');
UPDATE tblDtsFields SET tLabelCaption = tCaption;
INSERT INTO tblDts (nID, tName, nType, nSourceType, fEnabled, tTenantID, tClientID, tSecretKey, mSourceFilter1, fSyncUsers,
    nSyncCustomFields, nAddNewUserDepts, nImportNewItemsAndSync, nMaximumItems, tUniqueFields) VALUES
    (52, 'Google Workspace', 2, 5, 1, 'C01north', 'census-sample.apps.googleusercontent.com', 'sample-google-secret', '/Schools', 1, 1, 1, 1, 0, ''),
    (53, 'Google (South Academy)', 2, 5, 0, 'C02south', 'census-sample.apps.googleusercontent.com', 'sample-google-secret', NULL, 1, 0, 0, 1, 0, '');
UPDATE tblNextID SET nID = 54 WHERE tName = 'tblDts';
USE CensusDef;
INSERT INTO tblGroupMap_ImpRule (nID, tExternalName, tInternalName) VALUES
    (52, '/Students', 'Students'), (52, 'Teachers', 'Teachers'), (52, 'Volunteers', 'Volunteers');
INSERT INTO tblImpRuleDefaults (nID, nFieldID, tValue) VALUES (52, 3, 'In Use');
USE CensusAssets;
ALTER TABLE tblDts ADD tIPAddress VARCHAR(64) NULL, ADD tWANAddress VARCHAR(64) NULL, ADD tManufacturerDiscovery VARCHAR(128) NULL,
    ADD nOrgUnit INT NULL, ADD tComputerName VARCHAR(128) NULL, ADD tSerialNumberDiscovery VARCHAR(64) NULL,
    ADD tGoogleStatus VARCHAR(32) NULL, ADD mRecentUsers LONGTEXT NULL, ADD dAutoUpdateExpiration DATETIME NULL,
    ADD mActiveTimes LONGTEXT NULL, ADD dSourceTimestamp DATETIME NULL, ADD mNotes LONGTEXT NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tFieldValuesTable, nValueTableDSType, tOrigCaption) VALUES
    (60, 'tblDts', 'tIPAddress', 0, 64, 'IP Address', NULL, NULL, 'IP_Address'), (61, 'tblDts', 'tWANAddress', 0, 64, 'WAN Address', NULL, NULL, 'WAN_Address'),
    (62, 'tblDts', 'tManufacturerDiscovery', 0, 128, 'Manufacturer (Discovery)', NULL, NULL, 'Manufacturer_Discovery'),
    (63, 'tblDts', 'nOrgUnit', 8, 3, 'Organizational Unit', 'tblOrgUnits', 64, 'Organizational_Unit'),
    (64, 'tblDts', 'tComputerName', 0, 128, 'Computer Name', NULL, NULL, 'ComputerName'),
    (65, 'tblDts', 'tSerialNumberDiscovery', 0, 64, 'Serial Number (Discovery)', NULL, NULL, 'SerialNumber_Discovery'),
    (71, 'tblDts', 'tGoogleStatus', 0, 32, 'Google Status', NULL, NULL, 'Google_Status'),
    (72, 'tblDts', 'mRecentUsers', 7, 0, 'Recent Users', NULL, NULL, 'RecentUsers'),
    (73, 'tblDts', 'dAutoUpdateExpiration', 3, 0, 'Auto Update Expiration', NULL, NULL, 'AutoUpdatesExpirationDate'),
    (74, 'tblDts', 'mActiveTimes', 7, 0, 'Active Times', NULL, NULL, 'ActiveTimes'),
    (75, 'tblDts', 'dSourceTimestamp', 5, 0, 'Last Sync', NULL, NULL, 'Source_Timestamp'), (76, 'tblDts', 'mNotes', 7, 0, 'Notes', NULL, NULL, 'Notes');
UPDATE tblDtsFields SET tLabelCaption = tCaption, nTableDSType = 32;
CREATE TABLE tblOrgUnits (nID INT NOT NULL PRIMARY KEY, nChoiceID INT NULL, tName VARCHAR(255) NULL);
INSERT INTO tblDtsFieldValueTables (nID, tSourceTableName, nDSType, tName, tCaption, nType) VALUES
    (3, 'tblOrgUnits', 64, 'tblOrgUnits', 'Organizational Unit', 2);
USE CensusUsers;
ALTER TABLE tblDts ADD tOrgUnit VARCHAR(255) NULL, ADD tPhone1 VARCHAR(64) NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tOrigCaption) VALUES
    (16, 'tblDts', 'tOrgUnit', 0, 255, 'Organizational Unit', 'Organizational_Unit'), (17, 'tblDts', 'tPhone1', 0, 64, 'Phone', 'Phone_1');
UPDATE tblDtsFields SET tLabelCaption = tCaption;

-- Entra ID / Intune (the stand-in of scripts/microsoft.sh; its data in db/microsoft.json). Rules 54
-- (North District) and 55 (South Academy, whose app may not read Intune) import the users of the
-- mapped groups and the Intune and Entra ID devices, every hour.
USE CensusConfig;
ALTER TABLE tblDts ADD nIntervalInMinutes INT NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tOrigCaption, tLabelCaption) VALUES
    (35, 'tblDts', 'nIntervalInMinutes', 1, 0, 'Interval In Minutes', 'IntervalInMinutes', 'Interval In Minutes');
INSERT INTO tblDts (nID, tName, nType, nSourceType, fEnabled, tTenantID, tClientID, tSecretKey, mEntitiesToSynchronize,
    nIntervalInMinutes, nAddNewUserDepts, nImportNewItemsAndSync, nMaximumItems, tUniqueFields) VALUES
    (54, 'Entra ID (North District)', 1, 1, 1, '5a1c0f3e-1d2b-4c3d-8e4f-000000000001', 'census-graph', 'sample-graph-secret',
        'Users;Devices;Entra ID Devices', 60, 1, 1, 0, ''),
    (55, 'Entra ID (South Academy)', 1, 1, 1, '5a1c0f3e-1d2b-4c3d-8e4f-000000000002', 'census-graph', 'sample-graph-secret',
        'Users;Devices;Entra ID Devices', 60, 1, 1, 0, '');
UPDATE tblNextID SET nID = 56 WHERE tName = 'tblDts';
USE CensusDef;
INSERT INTO tblGroupMap_ImpRule (nID, tExternalName, tInternalName) VALUES
    (54, 'Staff', 'Staff'), (54, 'Students', 'Students'), (55, 'Staff', 'Staff');
USE CensusAssets;
ALTER TABLE tblDts ADD fIsVirtual BOOLEAN NULL, ADD tAssigneeCategory VARCHAR(64) NULL, ADD tDomainName VARCHAR(128) NULL,
    ADD tManaged VARCHAR(32) NULL, ADD dLastActiveTime DATETIME NULL, ADD tNetworkCard VARCHAR(64) NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tOrigCaption, tLabelCaption, nTableDSType) VALUES
    (77, 'tblDts', 'fIsVirtual', 6, 0, 'Virtual', 'Is_Virtual', 'Virtual', 32),
    (78, 'tblDts', 'tAssigneeCategory', 0, 64, 'Assignee Category', 'Assignee_Category', 'Assignee Category', 32),
    (79, 'tblDts', 'tDomainName', 0, 128, 'Domain', 'Domain_Name', 'Domain', 32),
    (80, 'tblDts', 'tManaged', 0, 32, 'Managed', 'Managed', 'Managed', 32),
    (81, 'tblDts', 'dLastActiveTime', 5, 0, 'Last Active', 'LastActiveTime', 'Last Active', 32),
    (82, 'tblDts', 'tNetworkCard', 0, 64, 'Network Card', 'Network_Card', 'Network Card', 32);

-- JAMF Pro, OneRoster and PowerSchool (the stand-in of scripts/sources.sh; its data in db/sources.json).
-- Rule 56 imports the JAMF computers and mobile devices (its API credentials expire in 2099); rules 57
-- (OneRoster) and 58 (PowerSchool) import the schools' staff and students, by the columns of their
-- flattened records, as the settings records 60 and 61 say. The ServiceURLs end with '/': the
-- importers resolve relative paths against them.
USE CensusConfig;
ALTER TABLE tblDts ADD dExpirationDate DATETIME NULL, ADD mTypesToImportOneRoster VARCHAR(255) NULL,
    ADD mTypesToImportPowerSchool VARCHAR(255) NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tOrigCaption, tLabelCaption) VALUES
    (36, 'tblDts', 'dExpirationDate', 5, 0, 'Expiration Date', 'ExpirationDate', 'Expiration Date'),
    (37, 'tblDts', 'mTypesToImportOneRoster', 0, 255, 'OneRoster Types To Import', 'TypesToImport_OneRoster', 'OneRoster Types To Import'),
    (38, 'tblDts', 'mTypesToImportPowerSchool', 0, 255, 'PowerSchool Types To Import', 'TypesToImport_PowerSchool', 'PowerSchool Types To Import');
INSERT INTO tblDts (nID, tName, mTypesToImportOneRoster, mTypesToImportPowerSchool) VALUES
    (60, 'OneRoster settings', 'Students;Staff', NULL), (61, 'PowerSchool settings', NULL, 'Students;Staff');
INSERT INTO tblDts (nID, tName, nType, nSourceType, fEnabled, tClientID, tSecretKey, tServiceURL, mEntitiesToSynchronize,
    nIntervalInMinutes, nImportNewItemsAndSync, nMaximumItems, tUniqueFields) VALUES
    (56, 'JAMF Pro', 1, 2, 1, 'census-jamf', 'sample-jamf-secret', 'http://127.0.0.1:@SOURCES_PORT@/jamf/',
        'Devices;Mobile Devices', 60, 1, 0, ''),
    (57, 'OneRoster', 2, 3, 1, 'census-oneroster', 'sample-oneroster-secret', 'http://127.0.0.1:@SOURCES_PORT@/oneroster/',
        NULL, 60, 1, 0, ''),
    (58, 'PowerSchool', 2, 4, 1, 'census-powerschool', 'sample-powerschool-secret', 'http://127.0.0.1:@SOURCES_PORT@/powerschool/',
        NULL, 60, 1, 0, '');
UPDATE tblDts SET dExpirationDate = '2099-12-31' WHERE nID = 56;
UPDATE tblNextID SET nID = 62 WHERE tName = 'tblDts';
USE CensusDef;
INSERT INTO tblFieldMap_ImpRule (nID, nFieldID, tExternalFieldName, tInternalFieldName, tInternalTableName, nInternalDSID, fCreateChoiceValIfMissing) VALUES
    (57, 6, 'sourcedId', 'tExternalID', 'tblDts', 32, 0), (57, 5, 'username', 'tUserName', 'tblDts', 32, 0),
    (57, 7, 'givenName', 'tFirstName', 'tblDts', 32, 0), (57, 8, 'familyName', 'tLastName', 'tblDts', 32, 0),
    (57, 2, 'email', 'tEmail', 'tblDts', 32, 0),
    (58, 6, 'local_id', 'tExternalID', 'tblDts', 32, 0), (58, 31, 'id', 'tExternalIDPowerSchool', 'tblDts', 32, 0),
    (58, 5, 'student_username', 'tUserName', 'tblDts', 32, 0), (58, 5, 'teacher_username', 'tUserName', 'tblDts', 32, 0),
    (58, 7, 'name.first_name', 'tFirstName', 'tblDts', 32, 0), (58, 8, 'name.last_name', 'tLastName', 'tblDts', 32, 0),
    (58, 2, 'contact_info.email', 'tEmail', 'tblDts', 32, 0), (58, 2, 'emails.work_email', 'tEmail', 'tblDts', 32, 0),
    (58, 3, 'school_enrollment.school_id', 'nLocation', 'tblDts', 32, 0),
    (58, 12, 'school_affiliations.school_affiliation.type', 'nCategory', 'tblDts', 32, 0),
    (58, 17, 'EXT.u_students_extension.cell_phone', 'tPhone1', 'tblDts', 32, 0);
INSERT INTO tblImpRuleDefaults (nID, nFieldID, tValue) VALUES (56, 3, 'In Use');

USE CensusUsers;
ALTER TABLE tblDts ADD tExternalIDPowerSchool VARCHAR(64) NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tOrigCaption, tLabelCaption) VALUES
    (31, 'tblDts', 'tExternalIDPowerSchool', 0, 64, 'PowerSchool ID', 'ExternalID_PowerSchool', 'PowerSchool ID');

-- The service's cycle (009). Its scheduled tasks (records 70-78 of the Configuration project), each
-- due once: the SCCM connector has no interval (off); the Vector discovery connector exports with the
-- local connector, SolarWinds' does not; network discovery, actions, depreciation, the installations'
-- reconciliation and the users not seen (turned Inactive) run on their intervals; the sample data is
-- removed now (nRunNow). Record 79 is a Google OAuth 2 integration whose access token the cycle
-- refreshes at the Google stand-in. Import definition 211 reads the Vector inventory CSV files
-- (DataExport/VAM) into the assets by serial number.
USE CensusLic;
INSERT INTO tblProjects (nID, tName, nTemplate, tDataFilesLocation) VALUES (17, 'Charges', 17, NULL), (24, 'Installations', 24, NULL);
INSERT INTO tblProjectDS (nProjectId, tName, tLocation, nDSType, nProviderType, tSecurityAccess, nOrder) VALUES
    (17, 'CensusCharges', '@SERVER@', 32, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 1),
    (17, 'CensusCharges', '@SERVER@', 64, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 2),
    (24, 'CensusInstallations', '@SERVER@', 32, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 1),
    (24, 'CensusInstallations', '@SERVER@', 64, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 2);
-- Bob's logon token has expired; the Charges view is asked for.
INSERT INTO tblViewSessions (nID, tLogonName, tToken, dTimestamp, tProjectName, nViewID, tVDName, dExpiration) VALUES
    (3, 'bob', 'expired-token', '2024-01-01', '', 0, 'connect', '2024-01-02');
INSERT INTO tblWebViews (nID, tName, nProjectID, tURL, fAdminOnly, fPending) VALUES (3, 'Charges', 17, '', 1, 1);

USE CensusConfig;
ALTER TABLE tblDts ADD nUseLocalConnector INT NULL, ADD nRunNow INT NULL, ADD tAccessToken VARCHAR(2048) NULL,
    ADD tRefreshToken VARCHAR(1024) NULL, ADD tTokenEnd VARCHAR(512) NULL, ADD nChangeUserStatusTo INT NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tOrigCaption, tLabelCaption) VALUES
    (39, 'tblDts', 'nUseLocalConnector', 1, 0, 'Use Local Connector', 'UseLocalConnector', 'Use Local Connector'),
    (40, 'tblDts', 'nRunNow', 1, 0, 'Run Now', 'RunNow', 'Run Now'),
    (41, 'tblDts', 'tAccessToken', 0, 2048, 'Access Token', 'AccessToken', 'Access Token'),
    (42, 'tblDts', 'tRefreshToken', 0, 1024, 'Refresh Token', 'RefreshToken', 'Refresh Token'),
    (43, 'tblDts', 'tTokenEnd', 0, 512, 'Token Endpoint', 'TokenEnd', 'Token Endpoint'),
    (44, 'tblDts', 'nChangeUserStatusTo', 1, 0, 'Change the Status of the User to', 'Change_the_Status_of_the_User_to', 'Change the Status of the User to');
INSERT INTO tblDts (nID, tName, nIntervalInMinutes, nUseLocalConnector, nRunNow, nChangeUserStatusTo) VALUES
    (70, 'SCCM connector', NULL, 1, NULL, NULL), (71, 'Vector discovery connector', 60, 1, NULL, NULL),
    (72, 'SolarWinds connector', 60, 0, NULL, NULL), (73, 'Network discovery', 1440, NULL, NULL, NULL),
    (74, 'Execute actions', 5, NULL, NULL, NULL), (75, 'Depreciation calculator', 1440, NULL, NULL, NULL),
    (76, 'Assets inventory', 1440, NULL, NULL, NULL), (77, 'Users not seen', 1440, NULL, NULL, 2),
    (78, 'Remove sample data on start up', NULL, NULL, 1, NULL);
INSERT INTO tblDts (nID, tName, tRefreshToken, tTokenEnd) VALUES
    (79, 'Google mail (OAuth 2)', 'sample-google-refresh-token', 'http://127.0.0.1:@GOOGLE_PORT@/token');
-- The Google Workspace integration's tokens are refreshed at the same endpoint.
UPDATE tblDts SET tTokenEnd = 'http://127.0.0.1:@GOOGLE_PORT@/token' WHERE nID = 52;
UPDATE tblNextID SET nID = 80 WHERE tName = 'tblDts';

USE CensusDef;
INSERT INTO tblImportDefinitions (nID, tName, tSourceFolder, tFileMask, nProjectID, tKeyColumn) VALUES
    (211, 'Vector inventory CSV', 'VAM', '*.csv', 15, 'Serial');
INSERT INTO tblFieldMap_ImpRule (nID, nFieldID, tExternalFieldName, tInternalFieldName, tInternalTableName, nInternalDSID) VALUES
    (211, 2, 'Serial', 'tSerialNumber', 'tblDts', 32), (211, 1, 'Name', 'tName', 'tblDts', 32),
    (211, 22, 'Model', 'tModel', 'tblDts', 32), (211, 20, 'OS', 'tOSName', 'tblDts', 32);

-- Assets: warranty months and useful lives of the laptops; Tablet 02 has no cost of its own (its
-- type's, 102, is 329.00); the Library unit's assets belong at North School; the Office suite (104)
-- is the software the installations are of.
USE CensusAssets;
ALTER TABLE tblDts ADD nWarrantyMonths INT NULL, ADD dWarrantyExpiration DATETIME NULL, ADD nUsefulLifeMonths INT NULL,
    ADD cCurrentValue DECIMAL(19,4) NULL;
ALTER TABLE tblOrgUnits ADD nLocation INT NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tOrigCaption, tLabelCaption, nTableDSType) VALUES
    (83, 'tblDts', 'nWarrantyMonths', 1, 0, 'Warranty Months', 'Warranty_Months', 'Warranty Months', 32),
    (84, 'tblDts', 'dWarrantyExpiration', 3, 0, 'Warranty Expiration', 'Warranty_Expiration_Date', 'Warranty Expiration', 32),
    (85, 'tblDts', 'nUsefulLifeMonths', 1, 0, 'Useful Life Months', 'Useful_Life_Months', 'Useful Life Months', 32),
    (86, 'tblDts', 'cCurrentValue', 2, 0, 'Current Value', 'Current_Value', 'Current Value', 32);
UPDATE tblDts SET nWarrantyMonths = 36, nUsefulLifeMonths = 48 WHERE nID IN (1, 2);
UPDATE tblDts SET cCost = NULL WHERE nID = 5;
UPDATE tblDts SET cCost = 329.00 WHERE nID = 102;
INSERT INTO tblOrgUnits (nID, nChoiceID, tName, nLocation) VALUES (1, 1, '/Library', 1);
UPDATE tblDts SET nOrgUnit = 1 WHERE nID = 3;
INSERT INTO tblDts (nID, tName, nAssetClassID) VALUES (104, 'Office suite', 2);
UPDATE tblNextID SET nID = 105 WHERE tName = 'tblDts';

-- People imported from Entra ID: bob was last imported 60 days ago (the alert setting is 30), frank
-- two days ago; Ivy's location (Harbour Campus) is not one of the installation's yet.
USE CensusUsers;
ALTER TABLE tblDts ADD dLastImportedDate DATETIME NULL, ADD nNeedsAttentionNotSeen INT NULL, ADD nState INT NULL,
    ADD nKPIMembers INT NULL, ADD tExternalLocation VARCHAR(255) NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tOrigCaption, tLabelCaption) VALUES
    (28, 'tblDts', 'tExternalLocation', 0, 255, 'External Location', 'External_Location', 'External Location'),
    (32, 'tblDts', 'dLastImportedDate', 3, 0, 'Last Imported', 'Last_Imported_Date', 'Last Imported'),
    (33, 'tblDts', 'nNeedsAttentionNotSeen', 1, 0, 'Not Seen Recently', 'Needs_Attention_Not_Seen_Recently', 'Not Seen Recently'),
    (34, 'tblDts', 'nState', 1, 0, 'State', 'State', 'State'), (35, 'tblDts', 'nKPIMembers', 1, 0, 'Members', 'KPI_Members', 'Members');
UPDATE tblDts SET tExternalID = 'entra-bob', dLastImportedDate = NOW() - INTERVAL 60 DAY, nState = 1 WHERE nID = 3;
UPDATE tblDts SET tExternalID = 'entra-frank', dLastImportedDate = NOW() - INTERVAL 2 DAY, nState = 1 WHERE nID = 4;
INSERT INTO tblDts (nID, tName, tEmail, tUserName, nCategory, tExternalID, dLastImportedDate, nState, tExternalLocation) VALUES
    (11, 'Ivy Harbour', 'ivy@census.example', 'ivy', 2, 'entra-ivy', NOW(), 1, 'Harbour Campus');
UPDATE tblNextID SET nID = 12 WHERE tName = 'tblDts';

-- Charges: ann's printing, read on the invoice of September 2024, becomes a money transaction.
USE CensusCharges;
ALTER TABLE tblDts ADD tName VARCHAR(255) NULL, ADD nRecordType INT NULL, ADD nPerson INT NULL, ADD cAmount DECIMAL(19,4) NULL,
    ADD dDate DATETIME NULL, ADD nStatus INT NULL, ADD nMoneyTransaction INT NULL, ADD nApprovalAction INT NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tOrigCaption, tLabelCaption) VALUES
    (1, 'tblDts', 'tName', 0, 255, 'Name', 'Name', 'Name'), (2, 'tblDts', 'nRecordType', 1, 0, 'Record Type', 'Record_Type', 'Record Type'),
    (3, 'tblDts', 'nPerson', 1, 0, 'Person', 'Person', 'Person'), (4, 'tblDts', 'cAmount', 2, 0, 'Amount', 'Amount', 'Amount'),
    (5, 'tblDts', 'dDate', 3, 0, 'Date', 'Date', 'Date'), (6, 'tblDts', 'nStatus', 1, 0, 'Status', 'Status', 'Status'),
    (7, 'tblDts', 'nMoneyTransaction', 1, 0, 'Money Transaction', 'Money_Transaction', 'Money Transaction'),
    (8, 'tblDts', 'nApprovalAction', 1, 0, 'Approval Action', 'Approval_Action', 'Approval Action');
INSERT INTO tblDts (nID, tName, nRecordType, nPerson, cAmount, dDate) VALUES (1, 'Printing, September 2024', 2, 2, 25.00, '2024-09-30');
INSERT INTO tblNextID (tName, nID) VALUES ('tblDts', 2);

-- Installations that discovery found: the Office suite on two laptops, and a sample one.
USE CensusInstallations;
ALTER TABLE tblDts ADD tName VARCHAR(255) NULL, ADD tComputerName VARCHAR(128) NULL, ADD nAssetType INT NULL, ADD fSampleData BOOLEAN NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tOrigCaption, tLabelCaption) VALUES
    (1, 'tblDts', 'tName', 0, 255, 'Name', 'Name', 'Name'), (2, 'tblDts', 'tComputerName', 0, 128, 'Computer', 'ComputerName', 'Computer'),
    (3, 'tblDts', 'nAssetType', 1, 0, 'Asset Type', 'Asset_Type', 'Asset Type'), (4, 'tblDts', 'fSampleData', 6, 0, 'Sample Data', 'SampleData', 'Sample Data');
INSERT INTO tblDts (nID, tName, tComputerName, nAssetType, fSampleData) VALUES
    (1, 'Office suite', 'LAPTOP01', 104, NULL), (2, 'Office suite', 'LAPTOP02', 104, NULL), (3, 'Sample editor', 'SAMPLE01', NULL, 1);
INSERT INTO tblNextID (tName, nID) VALUES ('tblDts', 4);

-- Messages: mail integration 62 reads the help desk's mailbox (the Outlook stand-in's folder of
-- helpdesk@census.example); its mails' attachments go to the project's files, the UIDs of the
-- mails processed to tblMailIntegrationUIDLs.
USE CensusLic;
INSERT INTO tblProjects (nID, tName, nTemplate, tDataFilesLocation) VALUES (23, 'Messages', 23, '@ROOT@/.run/files/Messages');
INSERT INTO tblProjectDS (nProjectId, tName, tLocation, nDSType, nProviderType, tSecurityAccess, nOrder) VALUES
    (23, 'CensusMessages', '@SERVER@', 32, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 1),
    (23, 'CensusMessages', '@SERVER@', 64, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 2);
USE CensusMessages;
ALTER TABLE tblDts ADD tName VARCHAR(255) NULL, ADD tEMailAddress VARCHAR(255) NULL, ADD tMailbox VARCHAR(255) NULL,
    ADD tLastProcessedEmailUID VARCHAR(255) NULL, ADD dTimeStamp DATETIME NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tOrigCaption, tLabelCaption) VALUES
    (1, 'tblDts', 'tName', 0, 255, 'Name', 'Name', 'Name'), (45, 'tblDts', 'tEMailAddress', 0, 255, 'E-mail Address', 'EMailAddress', 'E-mail Address'),
    (46, 'tblDts', 'tMailbox', 0, 255, 'Mailbox', 'Mailbox', 'Mailbox'),
    (47, 'tblDts', 'tLastProcessedEmailUID', 0, 255, 'Last Processed E-mail', 'LastProcessedEmailUID', 'Last Processed E-mail'),
    (48, 'tblDts', 'dTimeStamp', 3, 0, 'Time Stamp', 'TimeStamp', 'Time Stamp');
INSERT INTO tblDts (nID, tName, tEMailAddress, tMailbox) VALUES (62, 'Help desk mail', 'helpdesk@census.example', 'helpdesk@census.example');
INSERT INTO tblNextID (tName, nID) VALUES ('tblDts', 80);
CREATE TABLE tblMailIntegrationUIDLs (UID VARCHAR(255) NOT NULL PRIMARY KEY);

-- The programs' own users, which sign in with the installation's trusted-session code only (no
-- password): the Android app's and the fines app's.
USE CensusLic;
INSERT INTO tblUsers (nID, tName, tPassword, tFullName, tEmail, fAdmin, fEnabled) VALUES
    (3, 'trustedappuser', '', 'Android app', NULL, 0, 1), (4, 'apisvc', '', 'API service', NULL, 0, 1);

-- Saved queries: the Assets view offers the laptops and those in repair; the queries of no owner
-- (-1) are everyone's, "Assets on loan" is ann's own; the Teachers may change "All laptops".
USE CensusLic;
INSERT INTO tblWebViewQueries (nViewID, nQueryID) VALUES (1, 1), (1, 2);
USE CensusAssets;
UPDATE tblSystemCustomQueries SET nOwnerID = CASE nID WHEN 3 THEN 2 ELSE -1 END;
INSERT INTO tblSystemObjectSecurity (nObjectType, nObjectID, tGroup, nFeature, nAccess) VALUES (1, 1, 'Teachers', 1, 1);
USE CensusUsers;
UPDATE tblSystemCustomQueries SET nOwnerID = -1;

-- The fines app's charges: a library fine of ann's, not paid yet, and the kinds of charges.
USE CensusCharges;
ALTER TABLE tblDts ADD cAmountPaid DECIMAL(19,4) NULL, ADD nChargeType INT NULL;
CREATE TABLE tblChargeType (nID INT NOT NULL PRIMARY KEY, nChoiceID INT NULL, tName VARCHAR(255) NULL);
INSERT INTO tblChargeType VALUES (1, 1, 'Library fine'), (2, 2, 'Lost device');
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tFieldValuesTable, nValueTableDSType, tOrigCaption, tLabelCaption) VALUES
    (9, 'tblDts', 'cAmountPaid', 2, 0, 'Amount Paid', NULL, NULL, 'Amount_Paid', 'Amount Paid'),
    (10, 'tblDts', 'nChargeType', 8, 3, 'Charge Type', 'tblChargeType', 64, 'Charge_Type', 'Charge Type');
INSERT INTO tblDtsFieldValueTables (nID, tSourceTableName, nDSType, tName, tCaption, nType) VALUES
    (1, 'tblChargeType', 64, 'tblChargeType', 'Charge Type', 2);
INSERT INTO tblDts (nID, tName, nRecordType, nPerson, cAmount, dDate, nChargeType) VALUES (2, 'Overdue books', 1, 2, 15.00, '2026-11-02', 1);
UPDATE tblNextID SET nID = 3 WHERE tName = 'tblDts';

-- Resources (the Resource Monitor project): monitored devices at the schools, their types (records
-- 7200 Chromebook, assigned from stock; 7201 Headset, made for the person; 7207 the container
-- type), and the view whose XML a record is given as.
USE CensusLic;
INSERT INTO tblProjects (nID, tName, nTemplate, tDataFilesLocation) VALUES (18, 'Resources', 18, NULL);
INSERT INTO tblProjectDS (nProjectId, tName, tLocation, nDSType, nProviderType, tSecurityAccess, nOrder) VALUES
    (18, 'CensusResources', '@SERVER@', 32, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 1),
    (18, 'CensusResources', '@SERVER@', 64, 2, 'census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=', 2);
INSERT INTO tblWebViews (nID, tName, nProjectID, tURL, fAdminOnly) VALUES (4, 'Resources', 18, '/connect/view/Resources', 0);
INSERT INTO tblWebViewAttributes (nViewID, nAttribute, tValue) VALUES
    (4, 1, '<resource id="[nID]"><name>[tName]</name><serial>[tSerialNumber]</serial></resource>');
USE CensusResources;
ALTER TABLE tblDts ADD tName VARCHAR(100) NULL, ADD tSerialNumber VARCHAR(50) NULL, ADD nStatus INT NULL, ADD nAssetType INT NULL,
    ADD tAssetTag VARCHAR(50) NULL, ADD nAllocatedTo INT NULL, ADD nAssetClassID INT NULL, ADD tModel VARCHAR(100) NULL,
    ADD tManufacturer VARCHAR(100) NULL, ADD nLocation INT NULL, ADD nRevision INT NULL, ADD nAllocationRule INT NULL,
    ADD tToDoActions VARCHAR(50) NULL, ADD dLastAudit DATETIME NULL, ADD dUserConfirmation DATETIME NULL,
    ADD tUIDAcceptAsset VARCHAR(64) NULL, ADD cLocationLatitude DECIMAL(19,6) NULL, ADD cLocationLongitude DECIMAL(19,6) NULL,
    ADD tPrimaryUser VARCHAR(128) NULL, ADD nTrackAs INT NULL, ADD mRequiredAssets LONGTEXT NULL,
    ADD nActionOnAssignmentLimit INT NULL, ADD fSendForRepair BOOLEAN NULL, ADD tAssetTypeFull VARCHAR(100) NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tFieldValuesTable, nValueTableDSType, tOrigCaption) VALUES
    (1, 'tblDts', 'tName', 0, 100, 'Name', NULL, NULL, 'Name'), (2, 'tblDts', 'tSerialNumber', 0, 50, 'Serial Number', NULL, NULL, 'SerialNumber'),
    (3, 'tblDts', 'nStatus', 1, 0, 'Status', NULL, NULL, 'Status'), (4, 'tblDts', 'nAssetType', 1, 0, 'Asset Type', NULL, NULL, 'AssetType'),
    (8, 'tblDts', 'tAssetTag', 0, 50, 'Asset Tag', NULL, NULL, 'AssetTag'), (10, 'tblDts', 'nAllocatedTo', 1, 0, 'Allocated To', NULL, NULL, 'AllocatedTo'),
    (11, 'tblDts', 'tAssetTypeFull', 0, 100, 'Asset Type Name', NULL, NULL, 'AssetTypeFull'),
    (12, 'tblDts', 'nAssetClassID', 1, 0, 'Asset Class', NULL, NULL, 'AssetClass'), (22, 'tblDts', 'tModel', 0, 100, 'Model', NULL, NULL, 'Model'),
    (23, 'tblDts', 'tManufacturer', 0, 100, 'Manufacturer', NULL, NULL, 'Manufacturer'),
    (24, 'tblDts', 'nLocation', 8, 3, 'Location', 'tblLocation', 64, 'Location'), (33, 'tblDts', 'nRevision', 1, 0, 'Revision', NULL, NULL, 'Revision'),
    (57, 'tblDts', 'nAllocationRule', 1, 0, 'Allocation Rule', NULL, NULL, 'AllocationRule'),
    (87, 'tblDts', 'tToDoActions', 0, 50, 'To Do Actions', NULL, NULL, 'ToDoActions'), (89, 'tblDts', 'dLastAudit', 3, 0, 'Last Audit', NULL, NULL, 'LastAudit'),
    (90, 'tblDts', 'dUserConfirmation', 3, 0, 'User Confirmation', NULL, NULL, 'UserConfirmation'),
    (91, 'tblDts', 'tUIDAcceptAsset', 0, 64, 'Accept Key', NULL, NULL, 'UIDAcceptAsset'),
    (92, 'tblDts', 'cLocationLatitude', 2, 0, 'Latitude', NULL, NULL, 'LocationLatitude'),
    (93, 'tblDts', 'cLocationLongitude', 2, 0, 'Longitude', NULL, NULL, 'LocationLongitude'),
    (94, 'tblDts', 'tPrimaryUser', 0, 128, 'Primary User', NULL, NULL, 'PrimaryUser'), (95, 'tblDts', 'nTrackAs', 1, 0, 'Track As', NULL, NULL, 'TrackAs'),
    (96, 'tblDts', 'mRequiredAssets', 0, 0, 'Required Assets', NULL, NULL, 'RequiredAssets'),
    (97, 'tblDts', 'nActionOnAssignmentLimit', 1, 0, 'Action On Assignment Limit', NULL, NULL, 'ActionOnAssignmentLimit'),
    (98, 'tblDts', 'fSendForRepair', 6, 0, 'Send For Repair', NULL, NULL, 'SendForRepair');
CREATE TABLE tblLocation (nID INT NOT NULL PRIMARY KEY, nChoiceID INT NULL, tName VARCHAR(255) NULL);
INSERT INTO tblLocation VALUES (1, 1, 'North School'), (2, 2, 'South School');
INSERT INTO tblDtsFieldValueTables (nID, tSourceTableName, nDSType, tName, tCaption, nType) VALUES (1, 'tblLocation', 64, 'tblLocation', 'Location', 2);
INSERT INTO tblDts (nID, tName, tSerialNumber, tAssetTag, nStatus, nAssetType, nAllocatedTo, nLocation, tModel, tManufacturer,
    cLocationLatitude, cLocationLongitude, tUIDAcceptAsset, nAssetClassID, nAllocationRule) VALUES
    (1, 'Chromebook 1', 'CB-01', 'T-01', 2, 7200, NULL, 1, 'Chromebook 314', 'HP', 51.500000, -0.120000, NULL, 1, NULL),
    (2, 'Chromebook 2', 'CB-02', 'T-02', 1, 7200, 2, 2, 'Chromebook 314', 'HP', 51.500000, -0.120000, 'accept-cb-02', 1, NULL),
    (3, 'Laptop 3', 'LP-03', 'T-03', 5, NULL, NULL, 2, 'Latitude 5440', 'Dell', NULL, NULL, NULL, 1, NULL),
    (7200, 'Chromebook', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 2, 1),
    (7201, 'Headset', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 2, 3),
    (7207, 'Container', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 2, NULL);
INSERT INTO tblNextID (tName, nID) VALUES ('tblDts', 10);
INSERT INTO tblSystemCustomQueries (nID, tName, tCaption, nOwnerID, tWhere) VALUES (1, 'Devices', 'Devices', -1, '[nAssetClassID]=1');
INSERT INTO tblListLayoutColumns (nLayoutID, nOrder, nFieldID, tTitle, nWidth, nAlign) VALUES (1, 1, 1, 'Name', 50, 0), (1, 2, 2, 'Serial', 50, 0);

-- Sign-in and consent, at the stand-ins of scripts/microsoft.sh and google.sh. Azure sign-in is on
-- (setting 11) through integration 59 (the North District tenant's app census-signin; its
-- authority is the Service URL, the tenant filled in); Google sign-in and the Workspace operations
-- through rule 52 (setting 10), whose token is kept in its Configuration field; integration 62 is the
-- help desk's Office 365 mail (app census-mail), whose consent keeps its tokens. People signing in
-- for the first time get a logon (setting 9); Google's are Employees. Query 95: the Google devices.
USE CensusLic;
INSERT INTO tblSettings (nID, tName, tValue) VALUES (10, 'ENABLE_GSUITE', 'Yes'), (11, 'MsAuthEnabled', '1');
INSERT INTO tblUserGroups (nID, tName) VALUES (3, 'Employees');
USE CensusConfig;
ALTER TABLE tblDts ADD tLostOU VARCHAR(255) NULL, ADD tUserFieldToMap VARCHAR(255) NULL, ADD mConfiguration LONGTEXT NULL,
    ADD tMailClientID VARCHAR(255) NULL, ADD tMailSecret VARCHAR(255) NULL, ADD tScope VARCHAR(1024) NULL, ADD tAuthEndPoint VARCHAR(512) NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tOrigCaption, tLabelCaption) VALUES
    (49, 'tblDts', 'tLostOU', 0, 255, 'Lost OU', 'LostOU', 'Lost OU'),
    (50, 'tblDts', 'tUserFieldToMap', 0, 255, 'User Field To Map', 'UserFieldToMap', 'User Field To Map'),
    (51, 'tblDts', 'mConfiguration', 7, 0, 'Configuration', 'Configuration', 'Configuration'),
    (52, 'tblDts', 'tMailClientID', 0, 255, 'Mail Client ID', 'MailClientID', 'Mail Client ID'),
    (53, 'tblDts', 'tMailSecret', 11, 255, 'Mail Secret', 'MailSecret', 'Mail Secret'),
    (54, 'tblDts', 'tScope', 0, 1024, 'Scope', 'Scope', 'Scope'),
    (55, 'tblDts', 'tAuthEndPoint', 0, 512, 'Authorization Endpoint', 'AuthEndPoint', 'Authorization Endpoint');
UPDATE tblDts SET tLostOU = '/Schools/Lost' WHERE nID = 52;
INSERT INTO tblDts (nID, tName, nType, nSourceType, fEnabled, tTenantID, tClientID, tServiceURL, tMailClientID, tMailSecret, tTokenEnd) VALUES
    (59, 'Entra ID sign-in', 3, 1, 1, '5a1c0f3e-1d2b-4c3d-8e4f-000000000001', 'census-signin',
        'https://localhost:@MICROSOFT_PORT@/{0}/v2.0', NULL, NULL, NULL),
    (62, 'Office 365 mail (help desk)', 3, 1, 1, '5a1c0f3e-1d2b-4c3d-8e4f-000000000001', NULL, NULL, 'census-mail',
        'sample-mail-secret', 'https://localhost:@MICROSOFT_PORT@/{0}/oauth2/v2.0/token');
UPDATE tblDts SET tMailClientID = 'census-sample.apps.googleusercontent.com', tMailSecret = 'sample-google-secret' WHERE nID = 79;
USE CensusAssets;
INSERT INTO tblSystemCustomQueries (nID, tName, tCaption, nOwnerID, tWhere) VALUES (95, 'Google devices', 'Google devices', -1, '[nIntegrationSource]=52');
ALTER TABLE tblDts ADD tToDoActions VARCHAR(50) NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tOrigCaption, tLabelCaption, nTableDSType) VALUES
    (87, 'tblDts', 'tToDoActions', 0, 50, 'To Do Actions', 'ToDoActions', 'To Do Actions', 32);
-- The help desk's mailbox (Messages, 62) signs in to Office 365 with the mail app; its consent URL is
-- the TokenEnd format (the tenant filled in, the parameters appended). The office's mailbox (79)
-- signs in to Google with the mail client. Each keeps its tokens on the integration of its ID.
USE CensusMessages;
ALTER TABLE tblDts ADD nSourceType INT NULL, ADD tTenantID VARCHAR(255) NULL, ADD tMailClientID VARCHAR(255) NULL,
    ADD tScope VARCHAR(1024) NULL, ADD tAuthEndPoint VARCHAR(512) NULL, ADD tTokenEnd VARCHAR(512) NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tOrigCaption, tLabelCaption) VALUES
    (6, 'tblDts', 'nSourceType', 1, 0, 'Source Type', 'SourceType', 'Source Type'), (21, 'tblDts', 'tTenantID', 0, 255, 'Tenant ID', 'TenantID', 'Tenant ID'),
    (52, 'tblDts', 'tMailClientID', 0, 255, 'Mail Client ID', 'MailClientID', 'Mail Client ID'), (54, 'tblDts', 'tScope', 0, 1024, 'Scope', 'Scope', 'Scope'),
    (55, 'tblDts', 'tAuthEndPoint', 0, 512, 'Authorization Endpoint', 'AuthEndPoint', 'Authorization Endpoint'),
    (43, 'tblDts', 'tTokenEnd', 0, 512, 'Token Endpoint', 'TokenEnd', 'Token Endpoint');
UPDATE tblDts SET nSourceType = 1, tTenantID = '5a1c0f3e-1d2b-4c3d-8e4f-000000000001', tMailClientID = 'census-mail',
    tScope = 'offline_access https://outlook.office.com/IMAP.AccessAsUser.All', tTokenEnd = 'https://localhost:@MICROSOFT_PORT@/{0}/oauth2/v2.0/authorize?'
    WHERE nID = 62;
INSERT INTO tblDts (nID, tName, tEMailAddress, tMailbox, nSourceType, tMailClientID, tScope, tAuthEndPoint) VALUES
    (79, 'Office mail', 'office@north.example', 'office@north.example', 2, 'census-sample.apps.googleusercontent.com',
        'https://mail.google.com/', 'http://127.0.0.1:@GOOGLE_PORT@/o/oauth2/v2/auth');
