/*
 * Turns entities from an external source into records of the Assets project, then either updates a
 * matching record or creates a new one, as the rule's create/sync mode allows. ImportOne handles a
 * single entity. SetConverterSpecificData fills converter and mapped-field values, SetCommonData
 * adds import stamps, rule fields and defaults, and ImportAsset then calls FindAsset before
 * UpdateAsset or CreateAsset. Outcomes are counted on the import rule and appended to two
 * in-memory logs. A separate static path reads XML recordset files from an import folder and only
 * updates assets already matched by external ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Data;
using ADODB;
using MqCenCore;
using MqUtilsNET;
using RecordImporter.Enums;
using CyneZo;
using static MqCenCore.ImportRule;
using Field = CyneZo.Field;

namespace RecordImporter
{
    public partial class AssetConverter<S, U> : IExternalEntityConverter<S, AssetBase, U>
    {
        //-----------------------------------------------------------
        #region private properties & functions

        protected MqCensusSessionCore _session;
        /// <summary>
        /// Collects one "record ID,name,external ID" line per created asset, after the header set
        /// in the constructor.
        /// </summary>
        private readonly StringBuilder _logAssetsImported;
        /// <summary>
        /// Collects one "record ID,name,external ID" line per synchronized asset, after the header
        /// set in the constructor.
        /// </summary>
        private readonly StringBuilder _logAssetsSynced;
        /// <summary>
        /// Field IDs passed to FindExistingMatchingEntity as matching keys: serial number first,
        /// then the extra IDs from the setting. Built once in the constructor, which must set
        /// _session first.
        /// </summary>
        private List<int> _uniqueFieldIDs;
        private FieldValueCollection _defValues;
        // The logic is done on the source entity should remapped to the target entity from the generic Importer process

        /// <summary>
        /// Loads the unique fields used in the converter.
        /// </summary>
        /// <returns></returns>
        private List<int> LoadUniqueFields()
        {
            List<int> uniqueFields = new List<int>();
            uniqueFields.Add(Asset.DtsFields.SerialNumber.ID);
            // The setting lists the IDs of further fields that identify an asset, comma-separated.
            string uniqueFieldsLabel = _session.Settings.GetSettingValue(ConfigurationItemManager.Setting.AppConfigSetting_AssetSerialNumberUniqueFields);
            // Pieces that IfNullL turns into zero or less are dropped. So are IDs already in the
            // list, so the serial-number ID or a repeated ID is added only once.
            uniqueFields.AddRange(uniqueFieldsLabel.Split(',').Select(f => f.IfNullL()).Where(id => id > 0 && !uniqueFields.Contains(id)));
            return uniqueFields;
        }

        

        /// <summary>
        /// Public entry for the file path. Files are taken oldest creation time first, and maxFiles
        /// caps how many are imported per call, with zero meaning no cap. A null session does
        /// nothing. Any exception, such as a missing folder, is logged and ends the whole scan.
        /// </summary>
        public static void ImportFromFile(MqCensusSessionCore session, int maxFiles, int maxCompPerFile)
        {
            try
            {
                if (session != null)
                {
                    string importDir = Path.Combine(VIZORInstallationPaths.ExternalImportsFolder(), "ChromeOsDevices");
                    MqEventLog.LogInformation("Looking for xml files in : " + importDir);
                    FileInfo[] fileinfos = new DirectoryInfo(importDir).GetFiles("*.xml").OrderBy(f => f.CreationTime).ToArray();

                    int count = 0;
                    for (int i = 0; i < fileinfos.Count(); i++)
                    {
                        count++;
                        // With maxFiles 2 and five files, count runs 1 to 5 and only the two
                        // oldest files are imported. The loop still visits the rest without acting
                        // on them.
                        if (count <= maxFiles || maxFiles == 0)
                        {
                            ImportFromFile(fileinfos[i].FullName, fileinfos[i].CreationTime, session, maxCompPerFile);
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
        /// Imports one file. Exceptions are logged and not rethrown, so the caller moves on to the
        /// next file.
        /// </summary>
        private static void ImportFromFile(string filePath, DateTime fileTS, MqCensusSessionCore session, int maxCompPerFile)
        {
            try
            {
                VNProject projAssets = session.Projects.Get(VNProject.ProjTemplate.Assets);
                Profiler profiler = new Profiler(true);

                if (!string.IsNullOrEmpty(filePath))
                {
                    MqEventLog.LogInformation("Importing from file: " + filePath);

                    if (File.Exists(filePath))
                    {
                        List<string> processedIDs = new List<string>();
                        // The recordset is read before the rename. If loading throws, the file
                        // keeps its .xml name and is picked up again on the next scan.
                        Recordset recset = XML.ADOXMLToRecordset(filePath);
                        var tmpFilename = filePath + ".processing";
                        // After the rename the file no longer matches the *.xml pattern, so later
                        // scans skip it whether or not processing finishes.
                        File.Move(filePath, tmpFilename);
                    
                        MqEventLog.LogInformation("Recordset loaded from file: " + filePath);

                        int count = 0;
                        if (recset != null)
                        {
                            // load translation from external fileds to internal
                            SQLStatementBuilder sb = new SQLStatementBuilder();
                            sb.SelectAll("tblFieldMap_ImpRule");
                            sb.AddEqualCondition("nID", 46);
                            // Map rows are read once per file and reused for every record in it.
                            VNDataRowCollection rows = session.DataStore(VNDataStore.DataStoreType.cenDef).ExecuteQuery_GetRows(sb.GetSQL());

                            profiler.Start("Processing computers to import from file " + filePath);
                            // process records in file
                            while (!recset.EOF)
                            {
                                // count grows only when an existing asset is updated, so with a
                                // limit of N up to N assets are updated per file; unmatched records
                                // do not use up the limit.
                                if (count < maxCompPerFile || maxCompPerFile == 0)
                                {
                                    // A fresh collection per record keeps values from one record
                                    // out of the next.
                                    FieldValueCollection fvc = projAssets.FieldValuesToSave();

                                    foreach (VNDataRow row in rows)
                                    {
                                        string externalFieldName = row.Get("tExternalFieldName");
                                        string internalFieldName = row.Get("tInternalFieldName");
                                        string internalTableName = row.Get("tInternalTableName");
                                        int internalDSID = row.GetL("nInternalDSID");

                                        Field fld = projAssets.Fields.GetFirstField(internalFieldName, internalTableName, internalDSID);
                                        // A map row is skipped when its field is not found in the
                                        // Assets project, when the field caption contains "Marca",
                                        // or when the recordset has no such column.
                                        if (fld != null && !fld.Caption.Contains("Marca") && MqCenUtils.FieldExistsInRec(recset, externalFieldName))
                                        {
                                            // Values are URL-decoded. Blank results are not added,
                                            // so those fields are left out of the update.
                                            string s = MqCenUtils.URLDecode(MqCenUtils.IfNull(recset.Fields[externalFieldName].Value));
                                            if (!string.IsNullOrWhiteSpace(s))
                                            {
                                                fvc.Add(fld, s);
                                            }
                                        }
                                    }

                                    // The external ID column is read by name for every record,
                                    // whether or not any map row matched.
                                    string assetID = MqCenUtils.IfNull(recset.Fields[Asset.DtsFields.ExternalID.Name].Value);
                                    MqEventLog.LogInformation("Checking asset id: " + assetID);
                                    // Records with no asset of the same ExternalID are passed
                                    // over: this path never creates assets.
                                    DtsRecord existing = projAssets.Records.GetRecord(Asset.DtsFields.ExternalID, assetID);

                                    if (existing != null)
                                    {
                                        MqEventLog.LogInformation("DtsRecord got for asset id: " + assetID);
                                        // extra field values
                                        fvc.Add(Asset.DtsFields.Source_Type, 42, ""); // internal source type
                                        // Date and time are both taken from DateTime.Now and
                                        // stored in separate fields.
                                        fvc.Add(Asset.DtsFields.Last_Imported_Date, DateTime.Now, "");
                                        fvc.Add(Asset.DtsFields.Last_Imported_Time, DateTime.Now, "");

                                        profiler.Start("Update of asset:" + assetID);
                                        existing.Update(fvc);
                                        profiler.Stop();

                                        MqEventLog.LogInformation("DtsRecord updated for asset id: " + assetID);

                                        processedIDs.Add(assetID);
                                        count++;
                                    }
                                }
                                // MoveNext runs for every record, so once the limit is reached the
                                // remaining records are still walked but not processed.
                                recset.MoveNext();
                            }
                            recset.Close();
                            profiler.Stop();

                            string[] idsProcessed = processedIDs.ToArray();
                            MqEventLog.LogInformation("Updated " + processedIDs.Count + " assets with external ids:\n" + string.Join(", ", idsProcessed));
                        }

                        // The renamed file is deleted only when there is no per-file limit. With a
                        // limit it stays on disk under the .processing name.
                        if (maxCompPerFile == 0)
                        {
                            MqEventLog.LogInformation("Deleting file " + tmpFilename);
                            File.Delete(tmpFilename);
                        }
                        profiler.Finish();
                    }
                }
                MqEventLog.LogInformation("Imported from file: " + filePath);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Writes the collected values onto an already matched record unless the rule mode is
        /// CreateOnly. Every path ends with a low-level log entry, including skips and caught
        /// exceptions.
        /// </summary>
        private void UpdateAsset(AssetBase assetToImport, DtsRecord assetToUpdate, Profiler profiler)
        {
            string logMessage = "Synchronizing Asset with Serial Number: " + assetToImport.SerialNumber + ", Asset Tag: " + assetToImport.AssetTag;

            try
            {
                if (Parameters.ImportNewItemsAndSync != ImportNewItemsAndSyncEnum.CreateOnly)
                {
                    // The imported Source_Type is kept only when it equals 49 and the rule
                    // disallows updates from the import source. In every other case it is removed
                    // before the update.
                    if (assetToImport.AdditionalData.GetValueL(Asset.DtsFields.Source_Type) != 49 || ImpRuleDefinition.AllowUpdateFromImportSource)
                    {
                        assetToImport.AdditionalData.Remove(Asset.DtsFields.Source_Type);
                    }

                    int count = 0;
                    string notes = "Imported from source: " + ImpRuleDefinition.ImportSource + "\nImport Rule:" + ImpRuleDefinition.Name + ", ID:" + ImpRuleDefinition.ID;
                    // Each value carries notes naming the import source, rule name and rule ID.
                    foreach (FieldValue fv in assetToImport.AdditionalData)
                    {
                        fv.Notes = notes;
                        if (count > 5)
                        {
                            break;
                        }
                    }

                    // An empty external ID is removed so the update does not write an empty value
                    // to that field.
                    if (string.IsNullOrEmpty(assetToImport.AdditionalData.GetValueS(Asset.DtsFields.ExternalID)))
                    {
                        assetToImport.AdditionalData.Remove(Asset.DtsFields.ExternalID);
                    }

                    profiler.Start("assetToUpdate.Update");

                    // On success the sync counter grows and a line goes to the sync log. On
                    // failure the error counter grows and the message is logged at once as well as
                    // at the end.
                    if (assetToUpdate.Update(assetToImport.AdditionalData, false))
                    {
                        profiler.Stop();

                        logMessage += " => Asset [" + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name) +
                            "] synchronized with external ID: " + assetToImport.ExternalID;

                        ImpRuleDefinition.TotalSynchronized++;
                        _logAssetsSynced.Append(string.Concat(assetToUpdate.ID, ",",
                            assetToImport.Name, ",",
                            assetToImport.ExternalID, "\n"));
                    }
                    else
                    {
                        ImpRuleDefinition.TotalErrors++;
                        logMessage += " => Failed to synchronize asset [" + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name) +
                            ("] with external ID: " + assetToImport.ExternalID);
                        ImpRuleDefinition.Logger.LogInformation(logMessage);
                    }
                }
                else
                {
                    logMessage += " => Skipping updating asset because the rule does not allow updating items.";
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            ImpRuleDefinition.Logger.LogInformation(logMessage, MqEventLog.EventLogLevel.LowLevel);
        }

        /// <summary>
        /// Creates a new asset through AssetCreator unless the rule mode is SyncOnly. A returned ID
        /// above zero counts as success. Otherwise the creator's result message is appended to the
        /// log text.
        /// </summary>
        private void CreateAsset(AssetBase assetToImport)
        {
            string logMessage = "Importing Asset with Serial Number: " + assetToImport.SerialNumber + ", Asset Tag: " + assetToImport.AssetTag;
            try
            {
                if (Parameters.ImportNewItemsAndSync != ImportNewItemsAndSyncEnum.SyncOnly)//!=2
                {
                    AssetCreator assetAdder = new AssetCreator(_projectAssets);
                    int assetTypeID = 0;
                    assetTypeID = assetToImport.AssetType;

                    // Without a positive asset type nothing is created, and the attempt is counted
                    // as an error.
                    if (assetTypeID > 0)
                    {
                        var assetID = assetAdder.Create(assetTypeID, assetToImport.AdditionalData, out UpdatableDtsRecord.UpdateResults updateResults);

                        if (assetID > 0)
                        {
                            ImpRuleDefinition.TotalAdded++;
                            logMessage += " => Asset [" + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name) + "] added with external ID: " + assetToImport.ExternalID;
                            _logAssetsImported.Append(assetID + "," + assetToImport.Name + "," + assetToImport.ExternalID + "\n");
                        }
                        else
                        {
                            ImpRuleDefinition.TotalErrors++;
                            logMessage += " => Failed to add asset [" + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name) + "] with external ID: " + assetToImport.ExternalID + "\n" + updateResults.Message;
                            ImpRuleDefinition.Logger.LogInformation(logMessage);
                        }
                    }
                    else
                    {
                        ImpRuleDefinition.TotalErrors++;
                        logMessage += " => Failed to add asset [" + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name) + "] with external ID: " + assetToImport.ExternalID + " because there was no asset type specified";
                        ImpRuleDefinition.Logger.LogInformation(logMessage);
                    }

                }
                else
                {
                    logMessage += " => Skipping " + assetToImport.SerialNumber + ".The import rule does not allow importing new records (ImportNewItems=No)";
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            // Logged on every path, including the SyncOnly skip and caught exceptions.
            ImpRuleDefinition.Logger.LogInformation(logMessage);
        }

        /// <summary>
        /// Adds values shared by every imported asset in this order: import date and time, source
        /// type, rule name, rule ID as integration source, organization if the rule has one, the
        /// converter's extra values, and finally the rule's default values. An exception is logged
        /// at low level, and the partly filled asset still goes on to import.
        /// </summary>
        private void SetCommonData<T, T1>(AssetBase assetToImport, IExternalEntityConverter<T, AssetBase, T1> converter, ImportRule rule)
        {
            try
            {
                assetToImport.AdditionalData.Add(Asset.DtsFields.Last_Imported_Date, DateTime.Now, "");
                assetToImport.AdditionalData.Add(Asset.DtsFields.Last_Imported_Time, DateTime.Now, "");
                assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Type, rule.ImportSource, "");
                assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Name, rule.Name, "");
                assetToImport.AdditionalData.Add(Asset.DtsFields.IntegrationSource, rule.ID, "");

                // Add the organization rule to the records when available in import rule
                if (rule.Organization != null)
                    assetToImport.AdditionalData.Add(Asset.DtsFields.Organization, rule.Organization.ID, "");

                // AdditionalFieldValues is set in BeforeStartImport to a collection holding the
                // rule ID as integration source.
                if (converter.AdditionalFieldValues != null && converter.AdditionalFieldValues.List != null)
                {
                    assetToImport.AdditionalData.Add(converter.AdditionalFieldValues.List);
                }

                FieldValueCollection defValues = ImpRuleDefinition.GetDefaultValues(_projectAssets);
                assetToImport.AdditionalData.Add(defValues.List);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.LowLevel);
            }
        }

        /// <summary>
        /// Builds and imports one asset from a source entity. The built item is returned even when
        /// matching, updating or creating fails. Null comes back only for a null source or when
        /// building the AssetBase throws.
        /// </summary>
        public AssetBase ImportOne(S assetSrc, ImportProcess<S, AssetBase, U> importProcess)
        {
            AssetBase item = null;
            try
            {
                if (assetSrc != null)
                {
                    item = new AssetBase(_projectAssets);

                    SetConverterSpecificData(item, assetSrc, importProcess, _projectAssets);

                    // Common data
                    SetCommonData(item, importProcess.Converter, ImpRuleDefinition);

                    ImportAsset(item, importProcess);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return item;
        }

        /// <summary>
        /// Assets with no positive asset type are only logged, being neither matched nor created. A
        /// null from FindAsset, including one caused by an exception there, leads to creation.
        /// </summary>
        private void ImportAsset(AssetBase assetToImport, ImportProcess<S, AssetBase, U> importProcess)
        {
            try
            {
                if (assetToImport != null)
                {
                    if (assetToImport.AssetType > 0)
                    {
                        DtsRecord assetToUpdate = FindAsset(assetToImport, importProcess);
                        if (assetToUpdate != null)
                        {
                            UpdateAsset(assetToImport, assetToUpdate, importProcess._profiler);
                        }
                        else
                        {
                            CreateAsset(assetToImport);
                        }
                    }
                    else
                    {
                        ImpRuleDefinition.Logger.LogInformation("Cannot create asset because there is no asset type:" + GetExternalID(assetToImport));
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Adds an equality condition on asset type, so only records of the same type can match.
        /// How the external ID and unique field IDs are compared is decided inside
        /// FindExistingMatchingEntity.
        /// </summary>
        private DtsRecord FindAsset(AssetBase assetToImport, ImportProcess<S, AssetBase, U> importProcess)
        {
            string externalID = GetExternalID(assetToImport);
            int assetType = assetToImport.AssetType;
            DtsRecord assetToUpdate = null;

            try
            {
                MqEventLog.LogInformation("Looking for an existing asset with SID:" + externalID + " and Asset Type:" + assetType);

                SQLStatementBuilder sb = new SQLStatementBuilder();
                sb.AddEqualCondition(Asset.DtsFields.AssetType, assetType);

                importProcess._profiler.Start("FindExistingMatchingEntity");
                assetToUpdate = importProcess.FindExistingMatchingEntity(externalID, assetToImport.AdditionalData, _uniqueFieldIDs.ToArray(), sb);
                importProcess._profiler.Stop();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return assetToUpdate;
        }

        /// <summary>
        /// Falls back from the ExternalID property to the Excel external ID field, then to the
        /// discovery external ID field. It returns the last value tried, which may still be empty.
        /// </summary>
        private string GetExternalID(AssetBase assetToImport)
        {
            string externalID = assetToImport.ExternalID;

            if (string.IsNullOrEmpty(externalID))
            {
                externalID = assetToImport.AdditionalData.GetValueS(Asset.DtsFields.ExternalID_Excel);
            }
            if (string.IsNullOrEmpty(externalID))
            {
                externalID = assetToImport.AdditionalData.GetValueS(Asset.DtsFields.ExternalID_VecDiscovery);
            }

            return externalID;
        }

        /// <summary>
        /// FillSpecificData runs first. In the base class it throws NotSupportedException, which is
        /// caught here and also skips the mapped fields. Mapped fields are then copied unless
        /// disabled, unknown in the project, or tied to no table or to tblUser.
        /// </summary>
        private static void SetConverterSpecificData<T0, T1>(AssetBase targetObject, T0 sourceObj, ImportProcess<T0, AssetBase, T1> importProcess, VNProject projectAssets)
        {
            //--  Specific Data
            try
            {
                // The converter can add extra stuff...
                importProcess.Converter.FillSpecificData(sourceObj, targetObject);

                // Mapping of the static data
                foreach (MappedField mappedFld in importProcess.RuleDefinition.MappedFields)
                {
                    if (!mappedFld.Disabled)
                    {
                        Field fld = projectAssets.Fields.GetField(mappedFld.FieldID);
                        if (fld != null)
                        {
                            // Both sides are lowercased, so any casing of tblUser is excluded.
                            if (!string.IsNullOrEmpty(mappedFld.InternalTableName) && mappedFld.InternalTableName.ToLower() != "tblUser".ToLower())
                            {
                                object value = ConvertPropertyToValue(mappedFld, sourceObj);
                                string valueString = MqCenUtils.IfNull(value);
                                // A missing property comes back as an empty string from
                                // ConvertPropertyToValue and is dropped here with other empty
                                // values.
                                if (value != null && valueString != "")
                                {
                                    targetObject.AdditionalData.Add(fld, value);
                                    importProcess.RuleDefinition.Logger.LogInformation("Adding field " + fld.Caption + " for Asset:" + valueString);
                                }
                            }
                        }
                    }
                }

                MqEventLog.LogInformation("Loaded asset with external id: " + targetObject.ExternalID + " from a source of type:" + sourceObj.GetType());
                importProcess._profiler.Stop();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Reads the named property from the source object by name and normalizes it. Dates become
        /// short date strings in the current culture, integers are cast, and strings go through
        /// ToString. Values of unknown type are returned unchanged after a verbose log entry. A
        /// null property or any exception yields an empty string.
        /// </summary>
        private static object ConvertPropertyToValue(MappedField mappedFld, object srcObject)
        {
            try
            {
                object value = ObjectPropertiesCollection.GetPropValue(mappedFld.ExternalFieldName, srcObject);
                if (value != null)
                {
                    switch (ImportToDataTableConverter.GetValueType(value))
                    {
                        case PropertyValueType.DateTimeType:
                            value = ((DateTime)value).ToShortDateString();
                            break;
                        case PropertyValueType.IntegerType:
                            value = (int)value;
                            break;
                        case PropertyValueType.StringType:
                            value = value.ToString();
                            break;
                        case PropertyValueType.Unknown:
                            // Only show if wanted
                            MqEventLog.LogInformation(mappedFld.ExternalFieldName + " is of a type unknown.", MqEventLog.EventLogLevel.Verbose);
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    value = string.Empty;
                }
                return value;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return string.Empty;
            }
        }

        #endregion
        //-----------------------------------------------------------

        #region IEntityConverter

        public ImportRule ImpRuleDefinition { get; set; }
        public virtual int PageSize { get; set; }

        public FieldValueCollection AdditionalFieldValues { get; set; }
        public ImportProcessParameters Parameters { get; set; }

        /// <summary>
        /// _session is assigned before LoadUniqueFields, which reads settings through it.
        /// Parameters takes its mode from the rule here and is replaced by the process's parameters
        /// in BeforeStartImport.
        /// </summary>
        public AssetConverter(MqCensusSessionCore session, ImportRule importRule)
        {
            ImpRuleDefinition = importRule;
            _session = session;
            Parameters = new ImportProcessParameters();
            Parameters.ImportNewItemsAndSync = (ImportNewItemsAndSyncEnum)ImpRuleDefinition.ImportNewItemsAndSync;
            _uniqueFieldIDs = LoadUniqueFields();
            _projectAssets = session.Projects.Get(VNProject.ProjTemplate.Assets);
            _logAssetsImported = new StringBuilder("Imported Assets:\n");
            _logAssetsSynced = new StringBuilder("Synchronized Assets:\n");
        }

        /// <summary>
        /// Sets the converter's extra values to the rule ID as integration source, which
        /// SetCommonData adds to every asset. It also takes over the process's parameters, so the
        /// create/sync mode checked later comes from the process. It always returns true.
        /// </summary>
        public virtual bool BeforeStartImport(ImportProcess<S, AssetBase, U> importProcess)
        {
            FieldValueCollection fvc = new FieldValueCollection(_session.Projects.Get(VNProject.ProjTemplate.Assets));
            fvc.Add(Asset.DtsFields.IntegrationSource, importProcess.RuleDefinition.ID, "");

            importProcess.Converter.AdditionalFieldValues = fvc;
            Parameters = importProcess.Parameters;

            return true;
        }

        /// <summary>
        /// Derived converters must override this, or ImportOne continues without specific or mapped
        /// values.
        /// </summary>
        public virtual bool FillSpecificData(S sourceObj, AssetBase targetObject)

        {
            throw new NotSupportedException();
        }

        public virtual bool ValidateAdd(S sourceObj, ImportProcess<S, AssetBase, U> importProcess)
        {
            // Trivial implementation
            return true;
        }

        /// <summary>
        /// ID of the field that holds the external identifier.
        /// </summary>
        public virtual int GetExternalIDField()
        {
            return Asset.DtsFields.ExternalID.ID;
        }

        /// <summary>
        /// Base version does nothing per page and always reports success.
        /// </summary>
        public virtual bool AfterPageImport(object param1, ref U param2)
        {
            return true;
        }

        /// <summary>
        /// Base version gives every source entity the same empty common ID.
        /// </summary>
        public virtual string GetCommonID(S sourceEntity)
        {
            return "";
        }

        /// <summary>
        /// For target assets the serial number serves as the common ID.
        /// </summary>
        public string GetCommonID(AssetBase targetEntity)
        {
            return targetEntity.SerialNumber;
        }

        /// <summary>
        /// Derived converters must supply pages of source entities; the base version throws.
        /// </summary>
        public virtual bool GetPageToImport(object param1, ref U param2, ref IList<S> nextPageToImport)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
