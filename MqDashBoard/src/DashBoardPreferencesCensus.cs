/*
 * Keeps dashboard preferences in the census system. The widget catalogue comes from the dashboard
 * template project, narrowed by security rules and by the views the user can see. The layout
 * string is saved per user through MqUserOptions. GetInstalledWidgets joins the two, emitting only
 * the catalogue widgets that also appear in the saved layout, with the layout's column and
 * position added. Errors while reading or saving the layout are logged and swallowed, so a failed
 * read behaves like an empty dashboard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using System.Data;
using MqCenCore;
using MqUtilsNET;

namespace MqDashBoard
{
	public class DashBoardPreferencesCensus : IDashBoardPreferences
	{
		/// <summary>
		/// Session from the factory. It opens the template project and supplies the current user's
		/// ID.
		/// </summary>
		MqCensusSessionCore _session;

		public DashBoardPreferencesCensus(MqCensusSessionCore session)
		{
			_session = session;
		}

		public XElement GetAvailableWidgets()
		{
            // Maps the data columns to the element names used by the XML catalogue, for example
            // nID to ID and bOptional to Optional.
            DataSet dsWidget = GetAvailableWidgetsDataSet();

            XElement XUserWidgets = new XElement("UserWidgets");
            foreach (DataRow row in dsWidget.Tables[0].Rows)
            {
                XElement XUserWidget = new XElement("UserWidget",
                                                        new XElement("ID", row["nID"]),
                                                        new XElement("Title", row["tTitle"]),
                                                        new XElement("Height", row["nHeight"]),
                                                        new XElement("Path", row["tPath"]),
                                                        new XElement("LibraryImage", row["tLibraryImage"]),
                                                        new XElement("Description", row["tDescription"]),                                                        
                                                        new XElement("Optional", row["bOptional"]));
                XUserWidgets.Add(XUserWidget);
            }
            return XUserWidgets;
		}

		private DataSet GetAvailableWidgetsDataSet()
		{
			VNProject project = _session.OpenProject(VNProject.ProjTemplate.TmpMQDashBoard);
			// The SQL comes from the security manager for the MqDashBoard feature and is run
			// against the same template project.
			string allowedWidgetsSQL = new MqSecurityManager(project).GetAvailableObjectsSQL(MqSecurityManager.SecurityFeature.MqDashBoard);


			DataSet dsResult = project.ExecuteQuery(allowedWidgetsSQL);

            
            //take only related views
            List<int> iArrVIewIDs = new WebViewsManager(_session).GetAvailableViewIDs();
            // View ID 0 is added so that rows whose nViewID is 0 also pass the filter. For
            // example, available views 4 and 7 give "nViewID IN (4, 7, 0)".
            iArrVIewIDs.Add(0);
            
            string sViewIDs = string.Join(", ", iArrVIewIDs.ToArray());
            string dashViewsFilter = string.Format("nViewID IN ({0})", sViewIDs);




			// RowFilter works on a DataView. ToTable copies the matching rows into a new table, so
			// callers get a plain DataSet holding one table.
			DataView dvResult = new DataView(dsResult.Tables[0]);
			dvResult.RowFilter = dashViewsFilter;
            MqEventLog.LogInformation("Widget RowFilter view string - " + dashViewsFilter, MqEventLog.EventLogLevel.Low, "GetAvailableWidgetsDataSet"); 
            
			DataSet dsReturn = new DataSet();
			dsReturn.Tables.Add(dvResult.ToTable());

			return dsReturn;
		}

		public XElement GetInstalledWidgets()
		{
			DataSet allowedWidgetsDataSet = GetAvailableWidgetsDataSet();

			XElement XInstalledWidgets = new XElement("UserWidgets");
			// The layout is rebuilt from the saved string on every call. Catalogue rows decide the
			// output order; the layout supplies only Column and Position.
			DashBoardLayout layout = new DashBoardLayout(GetSettingsString());

			foreach (DataRow w in allowedWidgetsDataSet.Tables[0].Rows)
			{
				// The first column of the filtered result must hold the widget ID, since it is
				// read by index rather than by name.
				int widgetID = Int32.Parse(w[0].ToString());
				var userWidget = layout.InstalledWidgets.FirstOrDefault(n => n.WidgetID == widgetID);
				if (userWidget != null)
				{
					XElement XInstalledWidget = new XElement("UserWidget",
													new XElement("ID", w["nID"]),
													new XElement("Title", w["tTitle"]),
													new XElement("Height", w["nHeight"]),
													new XElement("Path", w["tPath"]),
													new XElement("LibraryImage", w["tLibraryImage"]),
													new XElement("Column", userWidget.Column),
                                                    new XElement("Position", userWidget.Position),
                                                     new XElement("TemplateWidget", w["bTemplateWidget"]),
                                                     new XElement("SubTitle", w["tSubTitle"]),
                                                     new XElement("QueryID", w["nQueryID"]),
                                                     new XElement("SecondaryQueryID", w["nSecondaryQueryID"] == DBNull.Value ? 0 : w["nSecondaryQueryID"]),
                                                     new XElement("FieldID", w["nFieldID"]),
                                                     new XElement("ViewID", w["nViewID"]));

					XInstalledWidgets.Add(XInstalledWidget);
				}
			}
			return XInstalledWidgets;
		}

		/// <summary>
		/// Settings key under which each user's layout string is stored.
		/// </summary>
		private const int _DashBoardSettingsID = 115;

		public void SetSettingsString(string dashSettingsString)
		{
			try
			{
				// Saves under the current user's ID. A failure is only logged, so the caller gets
				// no sign that the save failed.
				new MqUserOptions(_session).SaveSettingValue(_DashBoardSettingsID, _session.GetUserID(), dashSettingsString);
			}
			catch (Exception ex)
			{
				StackTrace stackTrace = new StackTrace();
				MqEventLog.LogError(ex + "\nStack:" + stackTrace);
			}
		}

		public string GetSettingsString()
		{
			string settingsValue = "";
			try
			{
				// Trim drops surrounding whitespace before the string is parsed. On any error ""
				// is returned, which parses to an empty layout.
				settingsValue = new MqUserOptions(_session).GetSettingValue(_DashBoardSettingsID, _session.GetUserID()).Trim();
			}
			catch (Exception ex)
			{
				StackTrace stackTrace = new StackTrace();
				MqEventLog.LogError(ex + "\nStack:" + stackTrace);
			}
			return settingsValue;
		}
	}
}
