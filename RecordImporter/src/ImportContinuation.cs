using System;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
	/// <summary>
	/// Used to track a sequence of import
	/// </summary>
	public partial class ImportContinuation
	{
		MqCenCore.ImportRule _importRule;
		string _lastImportedItem;
		DateTime _lastImportedTimestamp;
		DateTime _lastFullRun;
		
		public ImportContinuation(MqCenCore.ImportRule importRule, MqCenCore.VNProject projectImportedTo)
		{
			_lastFullRun=DateTime.MinValue;
			
			_importRule = importRule;
			
			_projectImportedTo=projectImportedTo;
			
			_lastImportedItem = _importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.LastImportedItem);
			
			// The resume point's age comes from the history of the LastImportedItem field.
			// MinValue applies when it never changed.
			MqCenCore.DtsRecHistoryChange lc = _importRule.DtsRecord.History.LastChange(ConfigurationItem.DtsFields.LastImportedItem);
			
			if (lc != null)
				_lastImportedTimestamp = lc.TimeStamp;
			else
				_lastImportedTimestamp = DateTime.MinValue ;
		}

		public string LastImportedItemInDB 
		{
			get{return _lastImportedItem;}
		}
		
		public DateTime LastImportedTimestamp 
		{
			get{return _lastImportedTimestamp;}
		}
		
		public bool LastImportFullyCompleted ()
		{
			int asynchRunTimeInMinutes = 60;
			bool isLastImportComplete = true;
			
			// An empty resume point means the last run cleared it on finishing.
			if (string.IsNullOrEmpty(LastImportedItemInDB)) 
			{
				isLastImportComplete=true;//previous import was complete
			}
			else
			{
				// Takes the newest of the two processed-count changes and, for the asset project,
				// the last imported asset timestamp. MinValue makes the age huge, so the run
				// counts as unfinished.
				DateTime dt = GetMostRecentImportTimestamp();
				TimeSpan ts = DateTime.Now.Subtract(dt);
				
				// A resume point older than 60 minutes is taken as an abandoned run to resume. A
				// newer one is taken as a run that may still be going, so it counts as complete.
				if (ts.TotalMinutes > asynchRunTimeInMinutes)
					isLastImportComplete = false;//last import was not yet completed
				else
					isLastImportComplete = true;
			}

			return isLastImportComplete;
		}

		public bool IsPageAlreadyProcessed(string lastItemInCurrentPage, ProgressOfItemsProcessed importProgress)
		{	
			bool isAlreadyProcessed = false;
			
			try
			{
    		if (!string.IsNullOrEmpty(lastItemInCurrentPage))
    		{
					if (!string.IsNullOrEmpty(LastImportedItemInDB))
					{
						if (lastItemInCurrentPage.CompareTo(LastImportedItemInDB)<=0)
						{
							isAlreadyProcessed=true;
							_importRule.Logger.LogInformation("The last sync was not complete. Skipping the current page of the import until reaching item: " + LastImportedItemInDB + " , which was the last item sync'ed in the database. The last item in this current page to sync is " + lastItemInCurrentPage + ".\nCurrent query page: " + importProgress.CurrentPage + ".\nTotal processed so far: " + importProgress.TotalProcessed + " , for Tenant ID:" + _importRule.TenantID , MqEventLog.EventLogLevel.DebugLevel4);
						}
						else
						{
							_importRule.Logger.LogInformation("The last sync was not complete and we now have found a page to process  (last item in this page: " + lastItemInCurrentPage + " vs the last item sync'ed in the database: " + LastImportedItemInDB + ".\nCurrent query page: " + importProgress.CurrentPage + ".\nTotal processed so far: " + importProgress.TotalProcessed + " , for Tenant ID:" + _importRule.TenantID , MqEventLog.EventLogLevel.DebugLevel4);
						}
					}
				}
				else
				{
					_importRule.Logger.LogInformation("We did not get a valid ID for the last item in this page. Chewck with development. The last item sync'ed in the database: " + LastImportedItemInDB + ".\nCurrent query page: " + importProgress.CurrentPage + ".\nTotal processed so far: " + importProgress.TotalProcessed + " , for Tenant ID:" + _importRule.TenantID , MqEventLog.EventLogLevel.InformativeMessage);
				}
			}
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
			return isAlreadyProcessed;
		}

		void ResetLastRunTime ()
		{
			DateTime lastCompleted = GetLastCompletedImportTS();

			//Sometimes the rule is left as running due to some time out or crash
			//Prepare the rule to consider this a failed run

			if (lastCompleted < _importRule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.LastRun))
			{
				MqCenCore.FieldValueCollection flds = _importRule.DtsRecord.FieldValuesToSave();
				flds.Add(ConfigurationItem.DtsFields.LastRun, lastCompleted);

				// Only LastRun is added to the fields to save.
				_importRule.DtsRecord.Update(flds, false);

				MqEventLog.LogInformation("Resetting the last run of the import for Tenant " + _importRule.TenantID + " to " + lastCompleted, MqEventLog.EventLogLevel.InformativeMessage, "ResetLastRunTime", "V:\\Main\\Dlls\\RecordImporter\\ImportContinuation.cs");
			}
		}

		public DateTime GetLastCompletedImportTS ()
		{
			// MinValue means not yet loaded.
			if (_lastFullRun == DateTime.MinValue)
				_importRule.GetLastCompletedImportTS(_projectImportedTo, true);

			return _lastFullRun;
		}
				
		public void SetResumePoint(string lastItemImported, MqCenCore.FieldValueCollection saveFlds)
		{
			// An empty value would be read as "last run completed", so only a real item id may
			// become the resume point.
			if (!string.IsNullOrEmpty(lastItemImported)) // we wont allow to set this to an empty field
				saveFlds.Add(ConfigurationItem.DtsFields.LastImportedItem, lastItemImported);	
		}

		public void ClearResumePoint(MqCenCore.FieldValueCollection saveFlds)
		{
			// Clearing to empty is what marks the import as fully completed for the next run.
			saveFlds.Add(ConfigurationItem.DtsFields.LastImportedItem, "");
		}
		 
		DateTime GetMostRecentImportTimestamp ()
		{
			DateTime dt = DateTime.MinValue;

			try
			{
				MqCenCore.DtsRecHistoryChange cLast = _importRule.DtsRecord.History.LastChange(ConfigurationItem.DtsFields.Total_Processed);
				
				if (cLast != null)
					dt = cLast.TimeStamp;
				
				
				MqCenCore.DtsRecHistoryChange cLast2 = _importRule.DtsRecord.History.LastChange(ConfigurationItem.DtsFields.Total_Processed2);
				
				if (cLast2 != null)
				{
					if (cLast2.TimeStamp > dt)
						dt = cLast2.TimeStamp;
				}

				if (_projectImportedTo.TemplateID == VNProject.ProjTemplate.Assets)
				{

					DateTime lastImportedAssetTS = _importRule.LastTSRecordImported_Assets(_projectImportedTo);
					
					if (lastImportedAssetTS > dt)
						dt = lastImportedAssetTS;
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return dt;
		}
	}
}
