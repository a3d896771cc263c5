using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using CyneZo;
using System.Linq;

namespace RecordImporter
{
    /// <summary>
    /// Manages a generic import process to avoid duplicating code.
    /// 
    /// Usage: Call the functions in the order that they are declared.
    /// </summary>
    public partial class ImportProcess<S, T, U>
    {
        //What rule should be used to import
        public ImportRule RuleDefinition { get; set; }

        //Should help to keep track of the progress
        public ProgressOfItemsProcessed Progress { get; set; } 

        //Will keep track of what ID was last imported for a given import rule
        public ImportContinuation ImportContinuation { get; set; }

        //The converter used to convert the data while importing
        public IExternalEntityConverter<S, T, U> Converter { get; set; }

        //Parameters to use while importing
        public ImportProcessParameters Parameters { get; set; }

        /// <summary>
        /// A Default in ImportNewItemsAndSync is replaced by the rule's setting. This changes the
        /// caller's parameters object itself.
        /// </summary>
        public ImportProcess(VNProject importToProject, ImportRule ruleDefinition, ImportProcessParameters parameters)
        {
            Progress = new ProgressOfItemsProcessed();
            _importToProject = importToProject;
            ImportContinuation = new ImportContinuation(ruleDefinition, importToProject);
            RuleDefinition = ruleDefinition;
            Parameters = parameters;
            if (parameters.ImportNewItemsAndSync == ImportRule.ImportNewItemsAndSyncEnum.Default)
            {
                parameters.ImportNewItemsAndSync = (ImportRule.ImportNewItemsAndSyncEnum)ruleDefinition.ImportNewItemsAndSync;
            }
            _profiler = new Profiler(false);
        }
        #region Common functions
        public MqUtilsNET.Profiler _profiler;
        public bool BeforeStartImport(IExternalEntityConverter<S, T, U> converter)
        {
            bool returnValue = false;
            _profiler.Start("BeforeStartImport");
            Converter = converter;

            // Resetting counters here, before the converter runs, means the estimate below reads
            // counters that have already been reset.
            if (Parameters.ResetCountersOnStart) RuleDefinition.InitializeImport(false);

            string infoMessage = DateTime.Now + ": Starting to synchronize";

            if (!string.IsNullOrEmpty(Parameters.FirstLogHeader))
                infoMessage = infoMessage + ":: " + Parameters.FirstLogHeader;

                RuleDefinition.Logger.LogInformation(infoMessage, MqEventLog.EventLogLevel.ErrorsOnly);

            //should we continue the process
            if (converter.BeforeStartImport(this))
            {
                // Progress is rebuilt, so anything set on it before this call is lost.
                Progress = new ProgressOfItemsProcessed(); 
                Progress.CurrentPage = 1;
                Progress.PageSize = converter.PageSize;

                if (Parameters.ResetCountersOnStart)
                {
                    Progress.TotalProcessed = 0;
                }
                else
                {
                    Progress.TotalProcessed = RuleDefinition.TotalProcessed;
                }

                int estimated = Parameters.EstimatedTotalToProcess;

                // 5000 is the fallback estimate. HR projects use the count of records from this
                // rule. Otherwise the estimate is the last run's processed total for this log
                // number, so with log 1 a previous total of 1200 gives 1200.
                if (estimated == 0)
                {
                    estimated = 5000;
                    if (_importToProject.TemplateID == VNProject.ProjTemplate.HRActions)
                    {
                        SQLStatementBuilder sb = new SQLStatementBuilder();
                        sb.AddEqualCondition(Asset.DtsFields.IntegrationSource, RuleDefinition.ID);
                        estimated = _importToProject.Records.GetCount(sb);
                    }
                    else
                    {
                        switch (Parameters.LogNumber)
                        {
                            case 1:
                                estimated = RuleDefinition.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed);
                                break;
                            case 2:
                                estimated = RuleDefinition.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed2);
                                break;
                        }
                    }
                }

                    // An estimate of 0 or 1 leaves TotalEstimated unset, so the percentage is not
                    // based on it.
                    if (estimated > 1)
                {
                    Progress.TotalEstimated = estimated;
                }

                returnValue = true;
            }
            else
            {
                RuleDefinition.Logger.LogInformation("Aborting the import. Converter returned false on BeforeStartImport.",
                    MqEventLog.EventLogLevel.ErrorsOnly);
            }

            // Runs whether or not the converter agreed to start, so the log fields are archived on
            // an aborted start too.
            ArchiveLogs();

            //must clear out the log if any of the last import actions were logged
            //as because they are logged in the WorkWithProvider_AfterStartImport function
            RuleDefinition.CommitLog(Parameters.LogNumber);
            _profiler.Stop();
            return returnValue;
        }

        private void ArchiveLogs()
        {
            DtsField_Log logField;

            logField = new DtsField_Log(RuleDefinition.DtsRecord.Project.Fields.GetField(ConfigurationItem.DtsFields.Log));
            logField.MoveToFileIfNeeded(RuleDefinition.DtsRecord);

            logField = new DtsField_Log(RuleDefinition.DtsRecord.Project.Fields.GetField(ConfigurationItem.DtsFields.Log2));
            logField.MoveToFileIfNeeded(RuleDefinition.DtsRecord);

        }

        /// <summary>
        /// Lets an item in while fewer than the limit were processed; AfterImportOneEntity stops
        /// the page at the limit.
        /// </summary>
        private bool BeforeImportOneEntity<T0>(T0 itemToImport)
        {

            bool shouldContinueImport = false;
            if (Progress.TotalProcessed < RuleDefinition.MaxToProcess || RuleDefinition.MaxToProcess == 0)
            {
                shouldContinueImport = true;
            }

            return shouldContinueImport;
        }

        private bool AfterImportOneEntity(string idOfItem)
        {
            bool shouldContinueImport = true;

            _profiler.Start("AfterImportOneEntity");
            // Counts every item that was attempted, including ones that failed validation. The id
            // is recorded only when the import returned a record.
            Progress.TotalProcessed++;
            if (!string.IsNullOrEmpty(idOfItem)) Progress.LastItemProcessed = idOfItem;

            // With a limit of 10, items 1 to 9 continue and item 10 stops the page.
            if (Progress.TotalProcessed < RuleDefinition.MaxToProcess  || RuleDefinition.MaxToProcess == 0)
            {
                shouldContinueImport = true;
            }
            else
            {
                shouldContinueImport = false;
                RuleDefinition.Logger.LogInformation("Exiting the import because there's a limit of " + RuleDefinition.MaxToProcess,
                                MqEventLog.EventLogLevel.ErrorsOnly);
            }
            _profiler.Stop();
            return shouldContinueImport;

        }

        /// <summary>
        /// Returns false to skip a page that a resumed run has already done. The last item of the
        /// page is compared against the stored resume point.
        /// </summary>
        public bool BeforePageImport(string lastItemInCurrentPage)
        {
            bool shouldContinueImport = true;

            RuleDefinition.Logger.LogInformation("Before Importing Page " + Progress.CurrentPage + 
                ". The last item in this page is: " + lastItemInCurrentPage,
                MqEventLog.EventLogLevel.Debug);

            //Should we check if this page was already processed previously.
            if (Parameters.UseImportContinuation && !string.IsNullOrEmpty(lastItemInCurrentPage))
            {
                shouldContinueImport = !ImportContinuation.IsPageAlreadyProcessed(lastItemInCurrentPage, Progress);
                //IF THE PAGE WAS ALREADY PROCESSED THEN WE SET THE PAGE TO SKIP
                if (!shouldContinueImport)
                {
                    Progress.LastItemProcessed = lastItemInCurrentPage;
                    // Adds a full PageSize for the skipped page, even if the page is shorter, so
                    // the totals may run slightly high after a resume.
                    Progress.TotalProcessed = Progress.TotalProcessed + Progress.PageSize;
                }


            }
            return shouldContinueImport;
        }

        /// <summary>
        /// Processes/imports a page
        /// </summary>
        /// <param name="entitiesToImport"></param>
        private void ImportPage(IList<S> entitiesToImport)
        {
            try
            {
                if (entitiesToImport != null && entitiesToImport.Count > 0)
                {

                    foreach (S itemToImport in entitiesToImport)
                    {
                        bool process = BeforeImportOneEntity<S>(itemToImport);
                        if (process)
                        {
                            string idOfItemImported = "";
                            if (Converter.ValidateAdd(itemToImport, this))
                            {
                                T importedEntity = Converter.ImportOne(itemToImport, this);
                                if (importedEntity != null) idOfItemImported = Converter.GetCommonID(importedEntity);
                            }

                            //If one of the item import instruct to stop, then stop the import.
                            if (!AfterImportOneEntity(idOfItemImported)) break;

                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Saves the resume point, updates the progress fields, and returns false once a positive
        /// limit is reached.
        /// </summary>
        private bool AfterPageImport_Common(FieldValueCollection saveFlds, bool importIsFinished)
        {
            bool returnValue = true;

            try
            {

                //generate a list og field values to be saved
                if (saveFlds == null)
                {
                    if (_importToProject != null) saveFlds = _importToProject.FieldValuesToSave();
                }

                if (Parameters.UseImportContinuation)
                {
                    // The caller passes "not finished" here. Read with that in mind: the resume
                    // point is cleared when the converter still has pages, and set otherwise.
                    if (importIsFinished)
                    {
                        RuleDefinition.Logger.LogInformation("Import is finished (" + Parameters.FirstLogHeader + ")", MqEventLog.EventLogLevel.ErrorsOnly);
                        //reset the last imported item
                        ImportContinuation.ClearResumePoint(saveFlds);
                    }
                    else
                    {
                        RuleDefinition.Logger.LogInformation("Is this page already processed? the last item processed: " + Progress.LastItemProcessed,
                                    MqEventLog.EventLogLevel.Debug);
                        // A resume point is written only for a page that has not been seen before,
                        // so a page skipped on resume does not move it.
                        if (!ImportContinuation.IsPageAlreadyProcessed(Progress.LastItemProcessed, Progress))
                        {
                            RuleDefinition.Logger.LogInformation("\nNow saving the last item processed: " + Progress.LastItemProcessed,
                                    MqEventLog.EventLogLevel.Debug);

                            ImportContinuation.SetResumePoint(Progress.LastItemProcessed, saveFlds);

                        }
                    }
                }

                //Do this before commit to make sure its in the rules log
                Progress.CurrentPage++;
                // Copied before SetImportProgressFields so that the saved fields match the total
                // logged for this page.
                RuleDefinition.TotalProcessed = Progress.TotalProcessed;

                RuleDefinition.SetImportProgressFields(saveFlds, Parameters.LogNumber);

                if (Progress.TotalProcessed >= RuleDefinition.MaxToProcess && RuleDefinition.MaxToProcess > 0)
                {
                    returnValue = false;
                    RuleDefinition.Logger.LogInformation("Exiting the import because there's a limit of " + RuleDefinition.MaxToProcess,
                                    MqEventLog.EventLogLevel.ErrorsOnly);
                }

                bool shouldUpdateStatusField = false;

                //If we are in debug mode and the max to process is low then we need to update all time
                if (RuleDefinition.Logger.CurrentLogLevel > 32 && RuleDefinition.MaxToProcess > 0 && RuleDefinition.MaxToProcess < 100)
                {
                    shouldUpdateStatusField = true;
                }
                else
                {
                    shouldUpdateStatusField = Progress.ShouldUpdateStatus();
                }

                //We will only update the log and the progress per page if the total estimated is set
                if (shouldUpdateStatusField)
                {
                    // This is items per minute, and it divides by elapsed
                    // minutes; at the very start it can be very large or infinite.
                    double itemsPerMinute = (Progress.TotalProcessed / (System.DateTime.Now - Progress.StartTime).TotalMinutes);
                    string message = DateTime.Now + ": Estimated progress: " + Progress.ProgressPercentage
                                    + " % \nProcessed: " + Progress.TotalProcessed + " of estimated " + Progress.TotalEstimated +
                                    ". Rate (assets/min): " + itemsPerMinute;



                    Progress.OnPageComplete("UpdateDevicesInGoogle", RuleDefinition);

                    RuleDefinition.Logger.LogInformation(message, MqEventLog.EventLogLevel.ErrorsOnly);
                }
                else
                {
                    //We should clean up the log anyway.
                    RuleDefinition.Logger.Clear();
                }

                RuleDefinition.CommitLog(Parameters.LogNumber, saveFlds);
            }
            catch(Exception e)
            {
                MqEventLog.LogError(e);
            }
            return returnValue;
        }
        public void AfterFinishImport(string lastLogEntry)
        {

            string infoMessage = DateTime.Now + ": Finished importing " + Parameters.FirstLogHeader + ", from tenant:"
                                + RuleDefinition.TenantID + ". Items processed: "
                                + Progress.TotalProcessed + "\n";
            RuleDefinition.Logger.LogInformation(infoMessage + lastLogEntry, MqEventLog.EventLogLevel.ErrorsOnly);

            RuleDefinition.CommitLog(Parameters.LogNumber);
        }

        #endregion
        /// <summary>
        /// Try to find an entity with an externalID value in the field defined
        /// by the Converter.GetExternalIDField() value.
        /// This function is used by the converter to check if the entity already exists
        /// </summary>
        /// <param name="externalID"></param>
        /// <returns></returns>
        public DtsRecord GetEntityWithExternalID(string externalID)
        {
            DtsRecord foundRecord = null;
            try
            {
                int externalIDField = Converter.GetExternalIDField();
                foundRecord = _importToProject.Records.GetRecordWithAnyKey(externalID, new int[] { externalIDField });
                if (foundRecord == null)
                {
                    Field extID_Fld = _importToProject.Fields.GetField(externalIDField);
                    RuleDefinition.Logger.LogInformation("Could not find an existing asset with [" +
                        extID_Fld.Name + "] =" + externalID, MqEventLog.EventLogLevel.Debug);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }


            return foundRecord;
        }

        /// <summary>
        /// This function can be used by the converter to find a match for an entity in the project 
        /// where the entity is being imported. Main usage scenario is to find entities that were previously
        /// imported or linked using a value not yet available in the master of record DTS entity.
        /// If found, no duplicate is created.
        /// WHAT IT DOES:
        ///  -Searches first in the DTS field defined by the function Converter.GetExternalIDField()
        ///  -If not found, searches in the uniqueFieldIDs DTS fields.
        /// </summary>
        /// <param name="externalID"></param>
        /// <param name="fieldsToSave"></param>
        /// <param name="uniqueFieldIDs"></param>
        /// <param name="additionalWhere"></param>
        /// <returns></returns>
        public DtsRecord FindExistingMatchingEntity(string externalID, FieldValueCollection fieldsToSave, int[] uniqueFieldIDs, SQLStatementBuilder additionalWhere)
        {
            DtsRecord foundRecord = null;
            try
            {

                //try to find the device to which this user will be assigned: 
                foundRecord = GetEntityWithExternalID(externalID);

                //if not found then search by serial number or other deviceIdentifierField
                if (foundRecord == null)
                {

                    foundRecord = _importToProject.Records.GetRecordWithAnyKey_MainTableFields(externalID, additionalWhere, uniqueFieldIDs);

                    if (foundRecord != null)
                    {
                        RuleDefinition.Logger.LogInformation("Looking for an existing entity with value: "
                                    + externalID + " in any of the fields:" + string.Join(",", uniqueFieldIDs) + " and additional Where: " + additionalWhere.WhereCondition + " and found the record with ID:"
                                    + foundRecord.ID, MqEventLog.EventLogLevel.Debug);
                    }
                    else
                    {
                        RuleDefinition.Logger.LogInformation("Could not find an existing entity with value: "
                                + externalID + " in any of the fields:" + string.Join(",", uniqueFieldIDs) + " and additional Where: " + additionalWhere.WhereCondition, MqEventLog.EventLogLevel.Debug);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return foundRecord;
        }

        public bool AfterPageImport(object param1,ref U param2, FieldValueCollection fieldsToSaveInConfigItem)
        {
            bool shouldContinueImport = false;

            try
            {
                string message = DateTime.Now + ": Finished processing page #" + Progress.CurrentPage + " (" +
                    Parameters.FirstLogHeader + "), Total Processed: " + Progress.TotalProcessed;

                bool importIsFinished = Converter.AfterPageImport(param1, ref param2);

                // Continues only if the limit is not reached and the converter reports that more
                // pages remain.
                if (AfterPageImport_Common(fieldsToSaveInConfigItem, !importIsFinished) && importIsFinished)
                {
                    shouldContinueImport = true;
                }
                //log info messages
                RuleDefinition.Logger.LogInformation(message, MqEventLog.EventLogLevel.ErrorsOnly);
                RuleDefinition.CommitLog(Parameters.LogNumber);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return shouldContinueImport;
        }

        public void Import(object param1,ref U param2, IExternalEntityConverter<S, T, U> converter, FieldValueCollection fieldsToSaveInConfigItem = null)
        {
            try
            {

                if (param1 != null && param2 != null)
                {
                    if (BeforeStartImport(converter))
                    {
                        IList<S> itemsToImport = null;

                        bool shouldContinue = true;

                        _profiler.Start("GetPageToImport");
                        // The page is fetched before shouldContinue is tested, so one more page is
                        // requested after a stop.
                        while (Converter.GetPageToImport(param1, ref param2, ref itemsToImport) && shouldContinue)
                        {
                            _profiler.Stop();
                            //Check if the page has already been processed (an empty page has nothing to import)
                            if (itemsToImport != null && itemsToImport.Count > 0 && BeforePageImport(Converter.GetCommonID(itemsToImport.Last())))
                            {
                                ImportPage(itemsToImport);
                            }

                            _profiler.Start("AfterPageImport");
                            if (AfterPageImport(param1, ref param2, null) == true)
                            {
                                shouldContinue = true;
                            }
                            else shouldContinue=false;
                            _profiler.Stop();
                        }
                        AfterFinishImport("");
                        _profiler.Finish();
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

    }


}
