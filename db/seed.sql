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
    (1, 'ActionExecuteMode', '3'), (5, 'UserLocalizedLanguage', 'en'), (9, 'Create_automatic_user_account_YN', 'Yes'),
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
INSERT INTO tblAssetType VALUES (1, 1, 'Laptop'), (2, 2, 'Tablet'), (3, 3, 'Projector');
INSERT INTO tblDtsFieldValueTables (nID, tSourceTableName, nDSType, tName, tCaption, nType) VALUES
    (1, 'tblStatus', 64, 'tblStatus', 'Status', 2), (2, 'tblAssetType', 64, 'tblAssetType', 'Asset Type', 2);
INSERT INTO tblDts (nID, tName, tSerialNumber, nStatus, nAssetType, dPurchased, cCost, fLoaned) VALUES
    (1, 'Laptop 01', 'SN-1001', 1, 1, '2023-08-21', 899.00, 0),
    (2, 'Laptop 02', 'SN-1002', 1, 1, '2023-08-21', 899.00, 1),
    (3, 'Laptop 03', 'SN-1003', 3, 1, '2022-01-10', 749.50, 0),
    (4, 'Tablet 01', 'SN-2001', 2, 2, '2024-02-01', 329.00, 0),
    (5, 'Tablet 02', 'SN-2002', 1, 2, '2024-02-01', 329.00, 1),
    (6, 'Projector 01', 'SN-3001', 4, 3, '2019-05-15', 1200.00, 0);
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
    (1, 'Laptops', 'All laptops', 0, '[nAssetType]=1'),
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
INSERT INTO tblDtsRecordLists (nFieldID, nSourceProjectID, nLayoutID, tWhere) VALUES (4, 15, 1, '[nAllocatedTo]=%1');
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
INSERT INTO tblEntitiesToSynchronize VALUES (1, 1, 'SCCM Desktops'), (2, 2, 'SCCM Laptops'), (3, 3, 'SCCM Monitors'),
    (4, 4, 'SCCM Printers'), (5, 5, 'SCCM Servers'), (6, 6, 'Applications'), (7, 7, 'Discovery Desktops'),
    (8, 8, 'Discovery Servers'), (9, 9, 'Network Appliances');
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
    (50, 11, 'Organization', 'nOrganization', 'tblDts', 32, 1), (50, 9, 'Department', 'nDepartment', 'tblDts', 32, 1),
    (50, 10, 'Job', 'nJobTitle', 'tblDts', 32, 1), (50, 12, 'Category', 'nCategory', 'tblDts', 32, 0),
    (51, 2, 'Serial Number', 'tSerialNumber', 'tblDts', 32, 0), (51, 1, 'Asset Name', 'tName', 'tblDts', 32, 0),
    (51, 4, 'Type', 'nAssetType', 'tblDts', 32, 0), (51, 8, 'Tag', 'tAssetTag', 'tblDts', 32, 0),
    (51, 24, 'Location', 'nLocation', 'tblDts', 32, 0), (51, 10, 'Assigned', 'nAllocatedTo', 'tblDts', 32, 0),
    (46, NULL, 'os', 'tOSName', 'tblDts', 32, 0), (46, NULL, 'model', 'tModel', 'tblDts', 32, 0);
INSERT INTO tblImpRuleDefaults (nID, nFieldID, tValue) VALUES (51, 23, 'Unknown');

-- The people: user names, external IDs, departments, job titles, organizations (accounts of
-- category 4, listed by the view tblOrganizations), categories (with an alias) and groups.
USE CensusUsers;
ALTER TABLE tblDts ADD tUserName VARCHAR(64) NULL, ADD tExternalID VARCHAR(128) NULL, ADD nDepartment INT NULL,
    ADD nJobTitle INT NULL, ADD nOrganization INT NULL, ADD nCategory INT NULL, ADD mGroups VARCHAR(1024) NULL,
    ADD tEmployeeID VARCHAR(64) NULL;
INSERT INTO tblDtsFields (nID, tTableName, tName, nDataType, nDataSize, tCaption, tFieldValuesTable, nValueTableDSType, tOrigCaption) VALUES
    (5, 'tblDts', 'tUserName', 0, 64, 'User Name', NULL, NULL, 'UserName'),
    (6, 'tblDts', 'tExternalID', 0, 128, 'External ID', NULL, NULL, 'ExternalID'),
    (9, 'tblDts', 'nDepartment', 8, 3, 'Department', 'tblDepartments', 64, 'Department'),
    (10, 'tblDts', 'nJobTitle', 8, 3, 'Job Title', 'tblJobTitles', 64, 'JobTitle'),
    (11, 'tblDts', 'nOrganization', 8, 3, 'Organization', 'tblOrganizations', 64, 'Organization'),
    (12, 'tblDts', 'nCategory', 8, 3, 'Category', 'tblUserCategories', 64, 'Category'),
    (13, 'tblDts', 'mGroups', 9, 1024, 'Groups', NULL, NULL, 'Groups'),
    (14, 'tblDts', 'tEmployeeID', 0, 64, 'Employee ID', NULL, NULL, 'EmployeeID');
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
UPDATE tblAssetType SET Alias_0 = 'Notebook' WHERE nID = 1;
UPDATE tblDts SET tExternalID = 'DEV-0001' WHERE nID = 1;
