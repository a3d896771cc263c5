/*
 * Turns spreadsheet rows (DataRow) into asset records for the standard assets project during an
 * import run. The constructor marks the mapped fields for asset type, name and allocated person as
 * Disabled, and FillSpecificData fills those values itself along with external ID, location,
 * school and computer details. AfterPageImport re-enables asset type and name after each page,
 * while allocated person stays disabled. Asset type lookups are cached in one DataConverter that
 * lives as long as the converter, so every row it converts shares that cache. ExcelDataConverter
 * adds mappings for spreadsheet columns that have none but whose names match a project field.
 */
using ExcelDataReader;
using Google.Apis.Admin.Directory.directory_v1.Data;

using MqCenCore;

using MqUtilsNET;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using CyneZo;

using static MqCenCore.Asset;
using static MqUtilsNET.MqCenUtils;
using static MqUtilsNET.MqEventLog;

namespace RecordImporter
{
    public partial class ExcelAssetsDataConverter : AssetConverter<DataRow, List<DataRow>>
    {
        /// <summary>
        /// Caches asset type matches, keyed by spreadsheet column name and raw cell text, across
        /// all rows this instance converts; SetAssetType is its only reader and writer.
        /// </summary>
        private DataConverter _dataConverter;
        public ExcelAssetsDataConverter(MqCensusSessionCore session, ImportRule importRule) : base(session, importRule)
        {
            this._dataConverter = new DataConverter();
            // GetCommonID, SetAssetType, SetAllocatedPerson and the location setters all read
            // fields or session collections from this project.
            this._project = session.Projects.Get(VNProject.ProjTemplate.cenData_StdAssetsProject);

            // Each call disables only the first mapped field with that field ID; when the rule has
            // no such mapping, nothing changes.
            DisableMappedFields(DtsFields.AssetType);
            DisableMappedFields(DtsFields.Name);
            DisableMappedFields(DtsFields.Allocated_To_Person);
        }

        public override bool AfterPageImport(dynamic param1, ref List<DataRow> param2)
        {
            // Only asset type and name are re-enabled here, so allocated person stays disabled
            // once the first page has been imported.
            var assetTypeField = ImpRuleDefinition.MappedFields.Where(f => f.FieldID == DtsFields.AssetType.ID).FirstOrDefault();
            if (assetTypeField != null) assetTypeField.Disabled = false;
            var nameField = ImpRuleDefinition.MappedFields.Where(f => f.FieldID == DtsFields.Name.ID).FirstOrDefault();
            if (nameField != null) nameField.Disabled = false;
            return false;
        }

        public override bool BeforeStartImport(ImportProcess<DataRow, AssetBase, List<DataRow>> importProcess)
        {
            return true;
        }


        /// <summary>
        /// Always returns true; any exception is logged instead. The order matters: the external ID
        /// and name come from the mapped record first, so SetName reads the raw "Name" column only
        /// when both the mapped name and the unique-field value are empty. AdditionalData.Load also
        /// runs before SetLocation, so it sees the original location text and not the ID that
        /// SetALocationField later writes back into the row.
        /// </summary>
        public override bool FillSpecificData(DataRow sourceObj, AssetBase targetObject)
        {
            var result = true;
            try
            {
                if (sourceObj != null)
                {
                    var mappedRecord = new MappedDataRow(ImpRuleDefinition.MappedFields, sourceObj);

                    if (mappedRecord != null)
                    {
                        // The value stored here is the unique-field value, which
                        // GetExternalIDField reports as the external ID field.
                        targetObject.AdditionalData.Add(DtsFields.ExternalID_Excel,
                            mappedRecord.VNDataRow.Get(ImpRuleDefinition.UniqueFields));

                        targetObject.Name = mappedRecord.Get(DtsFields.Name);

                        // Falls back to the same unique-field value used for the external ID, so
                        // an unnamed asset is still named after its unique key.
                        if (string.IsNullOrEmpty(targetObject.Name))
                            targetObject.Name = mappedRecord.VNDataRow.Get(ImpRuleDefinition.UniqueFields);

                        targetObject.AdditionalData.Load(mappedRecord.VNDataRow, this.ImpRuleDefinition.MappedFields);
                    }

                    this.SetLocation(sourceObj, targetObject);
                    this.SetSchool(sourceObj, targetObject);
                    this.SetAssetType(sourceObj, targetObject);
                    this.SetAllocatedPerson(sourceObj, targetObject);
                    this.SetName(sourceObj, targetObject);

                    this.SetComputersDetails(sourceObj, targetObject);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, EventLogLevel.ERROR_MSG);
            }
            return result;
        }

        /// <summary>
        /// Each detail is read from a fixed column header and not from the rule's mappings.
        /// setDetail catches its own errors, so one missing column does not stop the others.
        /// </summary>
        private void SetComputersDetails(DataRow sourceObj, AssetBase targetObject)
        {
            try
            {
                setDetail(DtsFields.CPU_Speed, "CPU Speed", sourceObj, targetObject);
                setDetail(DtsFields.Memory, "Memory", sourceObj, targetObject);
                setDetail(DtsFields.CPU, "CPU", sourceObj, targetObject);
                setDetail(DtsFields.MAC_Address, "MAC Address", sourceObj, targetObject);
                setDetail(DtsFields.OSName, "OS Name", sourceObj, targetObject);
                setDetail(DtsFields.OSVersion, "OS Version", sourceObj, targetObject);
                setDetail(DtsFields.Model, "Model", sourceObj, targetObject);
                setDetail(DtsFields.Manufacturer, "Manufacturer", sourceObj, targetObject);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, EventLogLevel.ERROR_MSG);
            }
        }

        /// <summary>
        /// columnName names the spreadsheet column to read. Only an empty existing detail is
        /// replaced by the cell text; one already set is kept. A missing column throws and is
        /// logged at DEBUG level, and SetComputersDetails goes on with the later details.
        /// </summary>
        private void setDetail(CyneZo.DeclaredDtsField detail, string columnName, DataRow sourceObj, MqCenCore.AssetBase targetObject)
        {
            try
            {

                var temvalue = String.Empty;

                // A value that the mapped-field load at FillSpecificData has already put in
                // AdditionalData wins over the fixed-name column read here.
                if (string.IsNullOrEmpty(targetObject.AdditionalData.GetValueS(detail)))
                {
                    // A DBNull cell turns into an empty string through ToString, so it is stored
                    // as an empty detail.
                    temvalue = sourceObj[columnName].ToString();
                    targetObject.AdditionalData.Add(detail, temvalue);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqUtilsNET.MqEventLog.EventLogLevel.DEBUG);
            }
        }

        /// <summary>
        /// Tries three possible headers for the serial number column: the field's GID, then its
        /// caption, then its name. The first non-empty value wins. For example, a sheet that uses
        /// the caption as its header is matched on the second try.
        /// </summary>
        public override string GetCommonID(DataRow sourceEntity)
        {
            var sn = _project.Fields.GetField(DtsFields.SerialNumber);
            var result = CyneZo.VNDataRow.Get(sourceEntity, sn.GID);
            if (string.IsNullOrEmpty(result)) result = CyneZo.VNDataRow.Get(sourceEntity, sn.Caption);
            if (string.IsNullOrEmpty(result)) result = CyneZo.VNDataRow.Get(sourceEntity, sn.Name);
            return result;
        }

        public override int GetExternalIDField()
        {
            return DtsFields.ExternalID_Excel.ID;
        }


        /// <summary>
        /// param1 is ignored. Every row of param2 is copied into a new list, and a null param2
        /// gives an empty page that still counts as success. false comes back only when an
        /// exception is caught.
        /// </summary>
        public override bool GetPageToImport(dynamic param1, ref List<DataRow> param2, ref IList<DataRow> nextPageToImport)
        {
            var success = false;
            try
            {
                nextPageToImport = new List<DataRow>();
                if (param2 != null)
                {
                    foreach (DataRow rec in param2)
                    {
                        nextPageToImport.Add(rec);
                    }
                }

                if (nextPageToImport != null) success = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, EventLogLevel.ERROR_MSG);
            }

            return success;
        }

        /// <summary>
        /// The extra mappings are added to the rule that is passed in, which need not be this
        /// converter's ImpRuleDefinition.
        /// </summary>
        public void LoadAdditionalMappings(DataTable records, VNProject projectAssets, ImportRule rule)
        {
            var dataConverter = new ExcelDataConverter();
            dataConverter.LoadAdditionalMappings(records, projectAssets, rule);
        }

        /// <summary>
        /// Every row is accepted, just as BeforeStartImport always allows the import to start.
        /// </summary>
        public override bool ValidateAdd(DataRow objectToAdd, ImportProcess<DataRow, AssetBase, List<DataRow>> importProcess)
        {
            return true;
        }

        private void DisableMappedFields(DeclaredDtsField assetMPField)
        {
            try
            {
                // Where never returns null, so only the FirstOrDefault check below decides whether
                // a field is changed.
                var lst = ImpRuleDefinition.MappedFields.Where(f => f.FieldID == assetMPField.ID);

                if (lst != null)
                {
                    var field = lst.FirstOrDefault();
                    if (field != null)
                        field.Disabled = true;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void SetAllocatedPerson(DataRow record, AssetBase targetObject)
        {
            MqCenCore.MappedField MFAllocatedPerson = ImpRuleDefinition.MappedFields.Where(f => f.FieldID == DtsFields.Allocated_To_Person.ID).FirstOrDefault();

            // Runs only when the rule maps allocated person and the row has that column. The
            // before and after log lines both read the unchanged source cell.
            if (MFAllocatedPerson != null && CyneZo.VNDataRow.ColumnExists(record, MFAllocatedPerson.ExternalFieldName))
            {
                MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll Before convert, allocated to person value = " + IfNull(record[MFAllocatedPerson.ExternalFieldName]), EventLogLevel.DEBUG);

                var val = CyneZo.VNDataRow.Get(record, MFAllocatedPerson.ExternalFieldName);

                // Empty cells, and cells holding the None macro's name or ID, leave
                // AllocatedToPerson untouched.
                if (val != "" && val != UserMacros.None.Name && val != UserMacros.None.ID.ToString())
                {
                    int tmpResult = 0;

                    Int32.TryParse(val, out tmpResult);

                    // Positive integers and non-numeric text go on to the user lookup; zero and
                    // negative numbers are skipped. For example, "7" parses to 7 and is looked up,
                    // "abc" fails to parse but is not numeric and is looked up, and "-3" is
                    // numeric with -3 and is skipped.
                    if (tmpResult > 0 || !IfNull(val).IsNumeric())
                    {
                        //verify if user exists
                        var u = _project.Session.UserAccounts.FirstWithAnyKey(val);
                        if (u != null)
                        {
                            try
                            {
                                targetObject.AllocatedToPerson = u.ID;
                            } catch (Exception ex)
                            {
                                MqEventLog.LogError(ex);
                            }
                        } else
                        {
                            // When no user matches, only a debug message is logged and the asset
                            // keeps its previous allocation.
                            MqEventLog.LogInformation("No valid user was found when mapping from Excel the data in " + MFAllocatedPerson.ExternalFieldName, EventLogLevel.DEBUG);
                        }
                    }
                }
                MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll, After convert, allocated to person value = " + IfNull(record[MFAllocatedPerson.ExternalFieldName]), EventLogLevel.DEBUG);
            }
        }

        private void SetAssetType(DataRow record, AssetBase targetObject)
        {
            MqCenCore.MappedField MFAssetType = ImpRuleDefinition.MappedFields.Where(f => f.FieldID == DtsFields.AssetType.ID).FirstOrDefault();

            // Runs only when the rule maps asset type and the row has that column. Empty cells are
            // skipped.
            if (MFAssetType != null && CyneZo.VNDataRow.ColumnExists(record, MFAssetType.ExternalFieldName))
            {
                MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll Before convert, asset type value = " + IfNull(record[MFAssetType.ExternalFieldName]), EventLogLevel.DEBUG);

                var val = CyneZo.VNDataRow.Get(record, MFAssetType.ExternalFieldName);

                if (val != "")
                {
                    // The raw text is kept because LookupMatch may overwrite val through its ref
                    // parameter with the cached ID string.
                    var val_Bk = val;
                    // On a cache miss, the text is looked up as an asset type, and a found type is
                    // cached under the raw text as an ID string. For example, the first row
                    // reading "Laptop" resolves to the type's ID and caches it, and later "Laptop"
                    // rows take the else branch with val set to that ID. Text with no matching
                    // type is neither set nor cached, so the lookup is repeated for every such
                    // row.
                    if (!this._dataConverter.LookupMatch(MFAssetType.ExternalFieldName, val_Bk, ref val))
                    {
                        var at = new AssetTypeCollection(_project).Get(val);
                        if (at != null)
                        {
                            targetObject.AssetType = at.ID;
                            targetObject.AdditionalData.Add(DtsFields.AssetType, at.ID);
                            this._dataConverter.AddMatch(MFAssetType.ExternalFieldName, val_Bk, at.ID.ToString());
                        }
                    }
                    else
                    {
                        // The cached ID string is converted with IfNullL before it is assigned.
                        targetObject.AssetType = val.IfNullL();
                        targetObject.AdditionalData.Add(DtsFields.AssetType, val.IfNullL());
                    }
                }
                MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll, After convert, asset type value = " + IfNull(record[MFAssetType.ExternalFieldName]), EventLogLevel.DEBUG);
            }
        }

        /// <summary>
        /// Location and school share SetALocationField and differ only in which project field they
        /// resolve. Each catches its own errors, so a failure in one does not skip the other or the
        /// later setters.
        /// </summary>
        private void SetLocation(DataRow record, AssetBase targetObject)
        {
            try
            {
                var locFld = _project.Fields.GetField(Asset.DtsFields.Location);
                SetALocationField(record, targetObject, locFld);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        private void SetSchool(DataRow record, AssetBase targetObject)
        {
            try
            {
                var locFld = _project.Fields.GetField(Asset.DtsFields.School);
                SetALocationField(record, targetObject, locFld);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void SetALocationField(DataRow record, AssetBase targetObject, CyneZo.Field locFld)
        {
            try
            {
                // A project without this field, or a rule without a mapping for it, leaves the
                // asset unchanged.
                if (record != null && locFld != null)
                {
                    MqCenCore.MappedField MFLocation = ImpRuleDefinition.MappedFields.Where(f => f.FieldID == locFld.ID).FirstOrDefault();

                    if (MFLocation != null && CyneZo.VNDataRow.ColumnExists(record, MFLocation.ExternalFieldName))
                    {
                        var val = CyneZo.VNDataRow.Get(record, MFLocation.ExternalFieldName);
                        MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll Before convert, loc value = " + val, EventLogLevel.DEBUG);

                        if (val != "")
                        {
                            var objects = _project.Session.Locations;
                            MqEventLog.LogInformation("Looking by name for " + val, EventLogLevel.DEBUG);
                            // The text is first matched against any key of an existing location.
                            // Only when that fails is FindMatchOrCreateInLevel called with the
                            // field.
                            var loc = objects.FirstWithAnyKey(val);
                            if (loc == null)
                            {
                                MqEventLog.LogInformation("Looking by alias for " + val, EventLogLevel.DEBUG);
                                loc = objects.FindMatchOrCreateInLevel(val, null, locFld);
                            }
                            if (loc != null)
                            {
                                val = loc.ID.ToString();
                                // Writes the resolved location ID back into the source row. Any
                                // later read of this column therefore sees the ID, not the
                                // original text.
                                record[MFLocation.ExternalFieldName] = val;
                                targetObject.AdditionalData.Add(locFld, loc.ID);
                            }
                            MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll, After convert, loc value = " + IfNull(record[MFLocation.ExternalFieldName]), EventLogLevel.DEBUG);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Reads the "Name" column only when FillSpecificData left the name empty. If that column
        /// is missing, the indexer throws before the Name entry is added to AdditionalData, and the
        /// error is logged.
        /// </summary>
        private void SetName(DataRow sourceObj, AssetBase targetObject)
        {
            try
            {
                if (string.IsNullOrEmpty(targetObject.Name))
                {
                    targetObject.Name = sourceObj["Name"].ToString();
                }

                targetObject.AdditionalData.Add(MqCenCore.Asset.DtsFields.Name, targetObject.Name);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, EventLogLevel.ERROR_MSG);
            }
        }

        private void SetStatus(DataRow sourceObj, AssetBase targetObject)
        {
            try
            {
                // The column is found by the status field's Name. The cell is upper-cased, so
                // "repair" and "Repair" both map to Repair, and any other value adds no status.
                if (CyneZo.VNDataRow.ColumnExists(sourceObj, DtsFields.Status.Name))
                {
                    switch (CyneZo.VNDataRow.Get(sourceObj, DtsFields.Status.Name).ToUpper())
                    {
                        case "REPAIR":
                            targetObject.AdditionalData.Add(DtsFields.Status.Name, Asset.StatusLifeCycle.Repair);
                            break;
                        case "LOST":
                            targetObject.AdditionalData.Add(DtsFields.Status.Name, Asset.StatusLifeCycle.Lost);
                            break;
                        default: break;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, EventLogLevel.ERROR_MSG);
            }
        }
    }

    /// <summary>
    /// Adds a mapping for each column of the table that no mapping in the rule uses as its external
    /// name, matching the column name to a project field through GetField with true. The new
    /// MappedField only goes into rule.MappedFields.
    /// </summary>
    internal class ExcelDataConverter
    {
        public void LoadAdditionalMappings(DataTable records, VNProject tgtProject, ImportRule rule)
        {
            try
            {
                // A null table does nothing. A null rule throws inside the try, and the error is
                // logged.
                if (records != null)
                {
                    foreach (DataColumn col in records.Columns)
                    {//se valida si hubo un nuevo data columns
                        if (!rule.MappedFields.Exists(x => x.ExternalFieldName == col.ColumnName))
                        {
                            MqEventLog.LogWarning("There is no mapping for " + col.ColumnName + " in the " + rule.Name + " import rule field mappings.", MqEventLog.EventLogLevel.DEBUG);

                            // Without a target project, unmapped columns are only reported at
                            // debug level and no mapping is added.
                            if (tgtProject != null)
                            {
                                var field = tgtProject.Fields.GetField(col.ColumnName, true);
                                // Columns whose names match no project field stay unmapped after
                                // the warning above.
                                if (field != null)
                                {
                                    var map = new MappedField(tgtProject.Session, rule.ID);
                                    map.ExternalFieldName = col.ColumnName;
                                    map.FieldID = field.ID;
                                    MqEventLog.LogInformation("Adding mapping in memory for " + col.ColumnName + " to " + field.ID, MqEventLog.EventLogLevel.DEBUG, "LoadAdditionalMappings");
                                    rule.MappedFields.Add(map);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

    }
}
