/*
 * Pulls ChromeOS device records from the Google Admin Directory API into the Assets project, and
 * pushes organizational-unit (OU) differences back the other way. Import settles the time window
 * and continuation flag on the shared ImportProcessParameters, builds one ImportProcess and one
 * GoogleConnector, then walks each root OU from the rule's first source filter, either with one
 * query that includes child OUs or OU by OU. UpdateDevicesInGoogle pages through the directory's
 * devices and, for each one matched to an asset by device ID, hands mismatched OUs to the supplied
 * executer. The helper classes map a Google user location to a LocationBase and build a user's
 * mapped group list from Google groups and OU.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MqCenCore;
using RecordImporter;
using MqUtilsNET;
using Google.Apis.Services;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;

namespace RecordImporter
{
  /// <summary>
  /// Imports Chromebook devices from Google via API calls
  /// </summary>
  public partial class GoogleAssetImporter
  {		
		/// <summary>
		/// Marker searched for in Source_Filter_2; when present, ScanAllOUsInOneQuery returns true
		/// for every root OU.
		/// </summary>
		public const string QRY_SN = "id:";
		public const string IMPORT_FOLDER_CHROMEBOOKS = "ChromeOsDevices";
		private const string CHROMEBOOK_IMPORT_FILE = "ChromeOSDevices.xml";
		MqCenCore.MqCensusSessionCore _session;
		DirectoryService _directoryService;
		/// <summary>
		/// Set once by the constructor; _directoryService may be null, and both public entry points
		/// check it before doing any work.
		/// </summary>
		MqCenCore.ImportRule _importRule;
		
		
    public GoogleAssetImporter(DirectoryService directoryService, MqCenCore.MqCensusSessionCore session, MqCenCore.ImportRule importRule)
    {
			_directoryService=directoryService;
			_session=session;
			_importRule =importRule;
			// The Assets project is opened once here and shared by the query lookup, the
			// time-range lookup and each GoogleAssetConverter.
			_assetProject=_session.OpenProject(VNProject.ProjTemplate.Assets);
			
		}



		public void Import(ImportProcessParameters parameters)
		{		
			Import_Chromebooks(parameters);
		}

		private void Import_Chromebooks(ImportProcessParameters parameters)
		{
			try
			{
				// Every CommitLog call in this import uses this log number.
				parameters.LogNumber=2;
					
				if (_directoryService != null)
					{
						// Counters are reset only when the caller asks; the flag is then cleared
						// so a later call with the same parameters object keeps them.
						if (parameters.ResetCountersOnStart)
							_importRule.InitializeImport(false);

						parameters.ResetCountersOnStart=false;
						
						string runMessage;
						// Query 100 is the one the messages name 'System: Sync From Google'.
						VNQuery qry = _assetProject.Queries.Get(100);
						if  (qry!= null && qry.ConditionExpressions.Count > 0)
							runMessage= "Devices need to meet these conditions of the query 'System: Sync From Google': " + 
								qry.ConditionExpressions.Print() + "\n";
						else
							runMessage= "Since the query 'System: Sync From Google' has no conditions, it will not be used to additionally filter them ";
						runMessage += "before synchronizing with VIZOR.";
						
						// The time range and continuation flag are written to parameters before
						// the ImportProcess receives them.
						SetImportTimeRange(parameters);
						
						parameters.UseImportContinuation=UseImportContinuation(parameters);
						
						ImportProcess<ChromeOsDevice,AssetBase,ChromeOsDevices> importProcess = 
							new ImportProcess<ChromeOsDevice,AssetBase,ChromeOsDevices>(_assetProject,_importRule,parameters);
																															
						GoogleConnector gCon= new GoogleConnector(_importRule,_directoryService);
						
						Import_ChromebooksFromOUs(parameters,
							gCon, importProcess);						
					}
			}
			catch (Exception ex)
			{
				// Any failure is logged and swallowed, so the caller gets no signal that the
				// import stopped.
				MqEventLog.LogError(ex);
			}
		}




		/// <summary>
		/// DateTime.MaxValue means "not set": only unset bounds are filled, so values supplied by
		/// the caller win.
		/// </summary>
		private void SetImportTimeRange (ImportProcessParameters parameters)
		{
			if (parameters.ImportFromTS == DateTime.MaxValue)
				parameters.ImportFromTS = _importRule.GetTimestampToImportFrom(_assetProject, parameters);
				
				
			if (parameters.ImportUntilTS == DateTime.MaxValue)
			{
				DateTime plannedEndDate = _importRule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.Planned_End_Date);
				
				// MinValue means the rule's Planned_End_Date field is empty; the upper bound then
				// stays at MaxValue.
				if (plannedEndDate != DateTime.MinValue)
					parameters.ImportUntilTS = plannedEndDate;
			}
		}

		/// <summary>
		/// Returns true when Source_Filter_2 contains "id:" or the local hour is 9 through 19; at
		/// 8:45 the hour is 8, so only the filter can make it true.
		/// </summary>
		private bool ScanAllOUsInOneQuery()
		{
			//in the past, when we scanned OU by OU, we had to do a lot of filtering of devices bc ordered by lastSync date. It was much slower to roll back in time for each OU.
			bool scanAllOUsInOneQuery=false;

			if (!string.IsNullOrEmpty(_importRule.Source_Filter_2))
					scanAllOUsInOneQuery=_importRule.Source_Filter_2.Contains(QRY_SN);
	   
			//during work times, we also need to scan all at once because there is a high number of queries due to client status that hits a limit of query/min	
			int hours = DateTime.Now.TimeOfDay.Hours;
			//relax from 8 am to 8pm irrespective ov week days vs weekends
			 if (hours>8 && hours < 20)
			   scanAllOUsInOneQuery= true;
			
			return scanAllOUsInOneQuery;
		}


		
		
		
		
		/// <summary>
		/// Root OUs come from Source_Filter_1; after each root the running total, the rate and a
		/// log commit are produced.
		/// </summary>
		private void Import_ChromebooksFromOUs(ImportProcessParameters parameters, GoogleConnector gCon, ImportProcess<ChromeOsDevice,AssetBase,ChromeOsDevices> importProcess)
		{											
			// get first all Chromebooks (chomebook thresholds) for root OUs (usually / and /developer)
			MultiChoiceValues ouRoots = new MultiChoiceValues( _importRule.Source_Filter_1);
			int totalProcessed = 0;
			importProcess.Progress.StartTime=DateTime.Now;
			double assetsPerMinute=0;
			
			string devicesSyncChangedOrNew = "ALL devices changed after the last sync";
			
			if (parameters.QueryNewEntitiesOnly)
				devicesSyncChangedOrNew =  "NEW devices enrolled after the last sync";
			
			_importRule.Logger.LogInformation("\n***************************************\n" +
				importProcess.Progress.StartTime +": Starting to Sync " + devicesSyncChangedOrNew + ". The devices will be synchronized scanning each Org Unit (OU) and down in each child OU.. Top level OUs to scan: " + string.Join(",", ouRoots.Values), MqEventLog.EventLogLevel.InformativeMessage);
			
			foreach (string strOU in ouRoots.Values)
			{
				// The mode is re-checked for every root OU, so a run that crosses an hour boundary
				// can switch between single-query and per-OU scanning partway through.
				if (ScanAllOUsInOneQuery())
				{
					Import_ChromebooksFromOneOU(parameters, gCon, importProcess, strOU, true);
				}
				else
				{
					Import_ChromebooksFromOUAndChildren(parameters, gCon, importProcess, strOU);
				}
				
				
				// The process-wide TotalProcessed already counts the earlier root OUs.
				totalProcessed = importProcess.Progress.TotalProcessed;
				
				// Rate is the cumulative total over elapsed minutes since StartTime, e.g. 300
				// devices after 6 minutes gives 50.
				assetsPerMinute = totalProcessed/(DateTime.Now - importProcess.Progress.StartTime).TotalMinutes;
				
				_importRule.Logger.LogInformation(DateTime.Now +": Imported devices from OU " + strOU +" and child OUs.. Total Processed so far: " + totalProcessed + ". Rate (assets/min): " + assetsPerMinute, MqEventLog.EventLogLevel.InformativeMessage);
				
				// Committing after each root OU writes that root's log entries before the next
				// root starts.
				_importRule.CommitLog(parameters.LogNumber);
			}

			_importRule.Logger.LogInformation(DateTime.Now + ": Finished importing All devices. Total Processed: " + totalProcessed + 
				". Top level OUs to scan: " + ouRoots + "\n***************************************\n. Rate (assets/min): " + assetsPerMinute, MqEventLog.EventLogLevel.InformativeMessage);
		}



		/// <summary>
		/// The parent OU is queried without children, then each descendant from GetAllOUChildren
		/// gets its own query, also without children, so no device is fetched twice.
		/// </summary>
		private void Import_ChromebooksFromOUAndChildren(ImportProcessParameters parameters, GoogleConnector gCon, ImportProcess<ChromeOsDevice,AssetBase,ChromeOsDevices> importProcess, string ou)
		{
			try
			{		
				Import_ChromebooksFromOneOU(parameters, gCon, importProcess, ou, false);
				IEnumerable<string> ou_children=gCon.GetAllOUChildren(ou);

				int i=1;
				foreach (string child in ou_children)
				{
					// The total shown after the slash is recounted from ou_children on each pass.
					_importRule.Logger.LogInformation("\n\tProcessing child OU\t" + child + " (" + i + "/" + ou_children.Count() + ").", MqEventLog.EventLogLevel.InformativeMessage);
					Import_ChromebooksFromOneOU(parameters, gCon, importProcess, child, false);
					i++;
				}
			}
			catch (Exception ex)
			{
				// A failure here skips the remaining children of this root only; the caller moves
				// on to the next root OU.
				MqEventLog.LogError(ex);
			}
		}


		private void Import_ChromebooksFromOneOU(ImportProcessParameters parameters, GoogleConnector gCon, ImportProcess<ChromeOsDevice,AssetBase,ChromeOsDevices> importProcess, string ou, bool includeChildrenOUs)
		{
			try
			{
				// FULL projection asks for every device field; includeChildrenOUs decides whether
				// the query also covers descendant OUs.
				ChromeosdevicesResource.ListRequest list = gCon.GetDevicesRequest(ou, ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL, parameters, includeChildrenOUs);
				
				// Only the first page is fetched here; the request and this page are then given to
				// ImportProcess.Import, with the page passed by ref.
				ChromeOsDevices devices = GoogleConnector.ExecuteRequest<ChromeOsDevices>(list, _importRule, list.PageToken);
									
				int devicesInPage=0;
				if (devices.Chromeosdevices!= null)
					devicesInPage=devices.Chromeosdevices.Count;
							
				_importRule.Logger.LogInformation("Google returned: " + devicesInPage + 
					" devices in the first page for the specified query and OU (not including child OUs): " + ou ,MqEventLog.EventLogLevel.DebugLevel4);
				
				// The OU and the exact query text are recorded as the log header for this OU's
				// import.
				parameters.FirstLogHeader = "OU: " + ou + ", Google Query:" + list.Query;

					
				if (devices != null && devicesInPage>0)
				{
					// The converter gets ImportFromTS so it works against the same lower bound
					// that the request was built from.
					GoogleAssetConverter gcc = new GoogleAssetConverter(_assetProject, _importRule, parameters.ImportFromTS);
			  		importProcess.Import(list,ref devices, gcc);
				}
				else
				{
					// With no devices the log is still committed, so the OU's debug entries are
					// written.
					_importRule.CommitLog(parameters.LogNumber);
				}				
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
		}

		


		/// <summary>
		/// Walks every page of directory devices and compares each matched asset's OU with
		/// Google's; MaxToProcess caps the work, with 0 meaning no limit.
		/// </summary>
		public void UpdateDevicesInGoogle(IExternalEntityActionExecuter googleClient)
		{
			try
			{
				if (_directoryService != null)
				{
					MqEventLog.LogInformation("Getting list for Directory Name:" + _directoryService.Name, MqEventLog.EventLogLevel.DebugLevel4, "UpdateDevicesInGoogle", "V:\\Main\\Dlls\\RecordImporter\\GoogleAssetImporter.cs");
					
					// This progress object counts devices across all pages; its TotalProcessed is
					// what the MaxToProcess check reads.
					ProgressOfItemsProcessed processProgress = new ProgressOfItemsProcessed()
					{CurrentPage = 0, LastItemProcessed = "", PageSize = 100, TotalProcessed = 0};
					
					GoogleConnector gCon= new GoogleConnector(_importRule,_directoryService);
					ChromeosdevicesResource.ListRequest list =  gCon.GetDevicesRequest("", ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL);
					ChromeOsDevices directoryChromeOSDevices = list.Execute();
				
					if (directoryChromeOSDevices != null)
					{
						// The loop ends when a page comes back without a device list, or when the
						// null assignment below is reached.
						while (directoryChromeOSDevices != null && directoryChromeOSDevices.Chromeosdevices !=null)
						{
							processProgress.CurrentPage++;
												
							UpdateDevicesInGoogle(directoryChromeOSDevices.Chromeosdevices, processProgress, googleClient);
							processProgress.OnPageComplete("UpdateDevicesInGoogle", _importRule);
								
							if (!string.IsNullOrEmpty(directoryChromeOSDevices.NextPageToken) )	
							{	
								// Example with MaxToProcess 250 and pages of 100: after page 2 the
								// total is 200, so page 3 is fetched; after page 3 it is 300, so
								// paging stops.
								if (processProgress.TotalProcessed <_importRule.MaxToProcess|| _importRule.MaxToProcess == 0)
								{
									list.PageToken = directoryChromeOSDevices.NextPageToken;
									directoryChromeOSDevices = list.Execute();
									continue;
								}									
							}
						
							MqEventLog.LogInformation("Limit of " +_importRule.MaxToProcess+ " items to process. 0 means no limit.", MqEventLog.EventLogLevel.InformativeMessage, "UpdateDevicesInGoogle", "V:\\Main\\Dlls\\RecordImporter\\GoogleAssetImporter.cs");
							// Reached when there is no next page token or the limit has been hit;
							// setting null ends the while loop.
							directoryChromeOSDevices = null;//break
						}
					}
					MqEventLog.LogInformation("Finished for Tenant:" + _importRule.TenantID + ", total items processed: " + processProgress.TotalProcessed, MqEventLog.EventLogLevel.DebugLevel4, "UpdateDevicesInGoogle", "V:\\Main\\Dlls\\RecordImporter\\GoogleAssetImporter.cs");
				}
				else
				{
					MqEventLog.LogInformation("The Google Directory Service is null", MqEventLog.EventLogLevel.InformativeMessage, "UpdateDevicesInGoogle", "V:\\Main\\Dlls\\RecordImporter\\GoogleAssetImporter.cs");
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
		}

		/// <summary>
		/// Handles one page; the progress counters are updated in place so the caller's limit check
		/// sees them.
		/// </summary>
		private void UpdateDevicesInGoogle(IList<ChromeOsDevice>chromeDevicesPage, ProgressOfItemsProcessed processProgress, IExternalEntityActionExecuter googleClient)
		{
			try
			{
				VNProject vzProj = _session.Projects.Get(VNProject.ProjTemplate.Assets);
				
				foreach (ChromeOsDevice device in chromeDevicesPage)
				{
					string googleOU = device.OrgUnitPath;
					
					// Google's DeviceId is looked up as the asset's external ID; devices without a
					// matching asset are skipped but still counted.
					DtsRecord vzAsset = vzProj.Records.GetRecordWithExternalID(device.DeviceId);
					
					if (vzAsset != null)
					{
						string vzOU=vzAsset.GetFieldValueS(Asset.DtsFields.Organizational_Unit);
						
						if (!DtsField_Text.Equal(googleOU, vzOU))
						{
							MqEventLog.LogInformation("Asset ID:" + vzAsset.ID + " has an OU in VZ:\n" + vzOU + " but the OU in Google is:\n" + googleOU, MqEventLog.EventLogLevel.WarningMessage, "UpdateDevicesInGoogle", "V:\\Main\\Dlls\\RecordImporter\\GoogleAssetImporter.cs");
							
							// The asset's own OU value is passed, not Google's.
							googleClient.UpdateOU(
								vzAsset, 
								vzOU, 
								_importRule);
						}
						else
						{
							MqEventLog.LogInformation("Asset ID:" + vzAsset.ID + " has an OU in VZ:\n" + vzOU + " and it is in sync with the OU in Google.", MqEventLog.EventLogLevel.DebugLevel4, "UpdateDevicesInGoogle", "V:\\Main\\Dlls\\RecordImporter\\GoogleAssetImporter.cs");
						}
					}
					
					// Every device in the page is counted, matched or not, so MaxToProcess limits
					// devices seen rather than updates made.
					processProgress.LastItemProcessed = device.SerialNumber;
					processProgress.TotalProcessed++;
				}

			}
				catch (Exception ex)
				{
					// A failure stops the rest of this page only; the counts keep the devices
					// already handled, and the outer loop goes on to the next page.
					MqEventLog.LogError(ex);
				}
		}


	

		/// <summary>
		/// Keeps the caller's flag only when the import is neither new-devices-only nor narrowed by
		/// Source_Filter_2; either of those forces it off.
		/// </summary>
		private bool UseImportContinuation(ImportProcessParameters parameters)
		{
			bool useContinuation=parameters.UseImportContinuation;
			
			if (parameters.QueryNewEntitiesOnly)
				useContinuation=false;
			else if (!string.IsNullOrEmpty(_importRule.Source_Filter_2))
					useContinuation=false;
											
			
		    return useContinuation;
		}
	}

  //
  // Helperscleasses
  //
  internal class GoogleLocation
	{
		/// <summary>
		/// Country comes from the organization account and the other fields from the Google
		/// location: Area to City, BuildingId to building, FloorName to floor, FloorSection to
		/// room, DeskCode to sub-location.
		/// </summary>
		public static MqUtilsNET.LocationBase ConvertTo(UserLocation glocation,OrganizationAccount organization)
    {	
				MqUtilsNET.LocationBase vZLocation = new MqUtilsNET.LocationBase();
					
			vZLocation.Country= organization.ResolveCountry();	
			vZLocation.City = glocation.Area;	
			
			// An Area of "desk" in any letter case becomes an empty city.
			if (vZLocation.City !=null)
				if (vZLocation.City.ToLower() == "desk")
					vZLocation.City = "";

			vZLocation.Building_School = glocation.BuildingId;
			
			vZLocation.Floor = glocation.FloorName;
			
			vZLocation.Room = glocation.FloorSection ;
			
			vZLocation.RoomSubLocation = glocation.DeskCode;
		
			return vZLocation;
    }
	}
	 

	internal class GoogleUser
	{		
		/// <summary>
		/// Returns "" unless both the OU and the Google ID are given. Google groups are fetched
		/// only when some mapped external group is not an OU; their mapped names come first, then
		/// ";" and the OU-based groups, e.g. "A" and "B" give "A;B". On an exception, whatever was
		/// built so far is returned.
		/// </summary>
		public string GetVZGroups(string userOU, string userGoogleID, ImportRule rule, string googleDomain, DirectoryService directorySvc)
		{
			string strGroups ="";
			try
			{
				if (!string.IsNullOrEmpty(userOU) && !string.IsNullOrEmpty(userGoogleID))
				{
					if (! rule.MappedGroups.AllExternalGroupsAreOUs())
						strGroups = rule.MappedGroups.GetGroupsListFromExtGroups(GetGoogleGroups(userGoogleID, googleDomain, directorySvc));
					
					if (strGroups != "")
						strGroups = strGroups + ";";

					strGroups =strGroups+ rule.MappedGroups.GetGroupsListFromOU(userOU);
					
					MqEventLog.LogInformation("User " + userGoogleID + " should be mapped to the VZ groups [" + strGroups +"] ", MqEventLog.EventLogLevel.DebugLevel4, "GetVZGroups", "V:\\Main\\Dlls\\RecordImporter\\GoogleUser.cs");
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}

			return strGroups;
		}

		/// <summary>
		/// Makes a single Execute call for the user within the domain and collects the group names
		/// from that response. Returns null when the response has no group list or the call throws,
		/// so callers can get null rather than an empty list; the debug message is logged in every
		/// case.
		/// </summary>
		public List<string> GetGoogleGroups(string userGoogleID, string googleDomain, DirectoryService directorySvc)
		{
			 List<string> groups  =null;
			 string debugMsg = "Groups of user: " + userGoogleID;
			 
			try
			{				
				//Listing all group user is member
				GroupsResource.ListRequest list = directorySvc.Groups.List();
				list.Domain =googleDomain;
					list.UserKey = userGoogleID;
					Groups groupsPage = list.Execute();	
					
					IList<Google.Apis.Admin.Directory.directory_v1.Data.Group>  userGroups = groupsPage.GroupsValue;
					
					if (userGroups != null)
					{
						groups = new List<string>();
						
						foreach (Google.Apis.Admin.Directory.directory_v1.Data.Group grp in userGroups)
						{
							groups.Add(grp.Name);
							debugMsg = debugMsg + "\n" + grp.Name;
						}				
					}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			
			MqEventLog.LogInformation(debugMsg, MqEventLog.EventLogLevel.DebugLevel4, "GetGoogleGroups", "V:\\Main\\Dlls\\RecordImporter\\GoogleUser.cs");
			
			return groups;
		}
	}
	
}
