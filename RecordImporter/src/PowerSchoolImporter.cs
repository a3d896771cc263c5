/*
 * Pulls district, school, staff and student records from a paged JSON web API and passes them into
 * the session's user import rule. Import resolves or creates the district organization and imports
 * district-level staff. It then pages through schools, resolving each school's location before
 * importing that school's staff and then its students, one page of up to 100 records at a time.
 * Each page is flattened into a DataTable and given default organization, category and location
 * values on the shared rule definition. Student pages may also get extension columns, filled by
 * one extra request per student, before the page is converted and imported.
 * TestPowerSchoolExtensions and GetStudentCount only log sample rows or per-school counts, and
 * each closes the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;

using MqUtilsNET;
using MqCenCore;
using RecordImporter.Entities.PowerSchool;
using CyneZo;
using System.Net;

namespace RecordImporter
{
	class PowerSchoolImporter
	{
		/// <summary>
		/// Used for organization, location and settings lookups, and closed at the end of the two
		/// diagnostic methods.
		/// </summary>
		MqCensusSessionCore _session;
		/// <summary>
		/// Shared by every page and every school. Its definition's default values and mapped fields
		/// drive conversion, and each per-school staff or student import calls Reset on it before
		/// its first page.
		/// </summary>
		UserImportRule _importRule;
		/// <summary>
		/// Sent as a bearer token on every client built by GetHttpClient.
		/// </summary>
		string _authToken = "";
		/// <summary>
		/// Comma-joined extension names cached by GetExtensionsFromMappings. It stays empty when no
		/// mapped external field yields an extension name.
		/// </summary>
		string _extensions = "";

		/// <summary>
		/// Running totals added to at the end of each successful ImportStudents or ImportStaff
		/// call, and logged once when Import finishes.
		/// </summary>
		int _totalStudents;
		int _totalStaff;
		/// <summary>
		/// Once set, later pages reuse _extensions without scanning the mappings again for the rest
		/// of this instance's life.
		/// </summary>
		bool _extensionsRetrieved;
		/// <summary>
		/// Mapped external field names of the form EXT.extension.field mark extension data. For
		/// example, "EXT.u_custom.bus_route" names extension "u_custom" and field "bus_route".
		/// </summary>
		const string EXTENSION_PREFIX = "EXT.";

		/// <summary>
		/// Only stores its arguments. No request is made until one of the public methods runs.
		/// </summary>
		public PowerSchoolImporter(UserImportRule importRule, MqCensusSessionCore session, string authToken)
		{
			_session = session;
			_importRule = importRule;
			_authToken = authToken;
		}

		/// <summary>
		/// Diagnostic run that imports nothing. It fetches the district, the first page of up to
		/// five schools, and for each school the first page of ten active students. Those students
		/// go through the same table conversion, extension fill and data conversion as a real
		/// import, and then their mapped values are logged. Exceptions are logged, and because
		/// CloseSession sits inside the try, an exception skips it.
		/// </summary>
		public async Task TestPowerSchoolExtensions()
		{
			try
			{
				var client = GetHttpClient();
				// Prepares the rule definition before any default values are added to it below.
				_importRule.ImpRuleDefinition.InitializeImport(false);
				PowerSchoolDistrictDetail district = null;
				PowerSchoolDistrictContainer districtContainer = null;
				string strQuery = "ws/v1/district?";
				MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery, MqEventLog.EventLogLevel.EnableAll, "TestPowerSchoolExtensions");
				HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
				if (response.IsSuccessStatusCode)
				{
					var districtString = await response.Content.ReadAsStringAsync();
					MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + districtString);

					// district stays null when the request fails or the body deserializes to null.
					// Only the Organization default is then skipped.
					districtContainer = JsonConvert.DeserializeObject<PowerSchoolDistrictContainer>(districtString);
					if (districtContainer != null)
					{
						district = districtContainer.district;
					}
				}
				strQuery = "ws/v1/district/school?pagesize=5&page=1";
				MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery);
				response = await client.GetAsync(strQuery).ConfigureAwait(false);
				if (response.IsSuccessStatusCode)
				{
					var schoolsString = await response.Content.ReadAsStringAsync();
					MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsString);

					PowerSchoolSchoolContainer schoolContainer = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
					if (schoolContainer != null)
					{
						if (schoolContainer.schools.school == null)
						{
							MqEventLog.LogInformation("PowerSchoolImporter.Import got no schools");
						}
						else
						{
							foreach (PowerSchoolSchoolDetail school in schoolContainer.schools.school)
							{
								// Fixed to page 1 with pagesize 10 and the active-enrollment
								// filter, so at most ten students per school are logged.
								strQuery = "ws/v1/school/" + school.id + "/student?q=school_enrollment.enroll_status==A&pagesize=10&page=1&expansions=demographics,addresses,phones,school_enrollment,contact,contact_info,initial_enrollment,schedule_setup,fees,lunch";
								MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery);
								response = await client.GetAsync(strQuery).ConfigureAwait(false);
								if (response.IsSuccessStatusCode)
								{
									var studentString = await response.Content.ReadAsStringAsync();
									MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + studentString, MqEventLog.EventLogLevel.EnableAll, "TestPowerSchoolExtensions");

									PowerSchoolStudentContainer studentContainer = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentString);
									if (studentContainer != null)
									{
										List<PowerSchoolStudentDetail> students = studentContainer.students.student;
										if (students == null)
										{
											MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got no students");
										}
										else
										{
											MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got " + students.Count + " students");
											var dc = new ImportToDataTableConverter();
											dc.ConvertPropertiesInLowerLevels = true;
											var dataTable = dc.Convert(students, _importRule.ImpRuleDefinition);

											if (district != null)
											{
												// Here the Organization default is the district's
												// name, whereas Import and the per-school methods
												// use the numeric district ID.
												_importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, district.name);
											}
											_importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Student).ToString());

											await AddExtensionData(dataTable, UserAccount.CategoryEnum.Student);

											var pc = new PowerSchoolDataConverter();
											// No school location is passed, so location handling
											// is left to whatever the rule definition already
											// holds.
											pc.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, null);

											// Labels come from the Students project's fields, so
											// mapped IDs that don't exist there are logged as bare
											// numbers.
											LogTestDetails(dataTable, _importRule.ImpRuleDefinition.MappedFields, _session.Projects.Get(VNProject.ProjTemplate.Students));
											dataTable = null;
										}
									}
								}
							}
						}
					}
				}
				_session.CloseSession();
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
		}

		/// <summary>
		/// Logs how many students each school returns, optionally filtered by conditionsQuery, and
		/// the district total. Schools come only from the first page of up to 100. Each school's
		/// students are paged 100 at a time. A failed student request throws, and with no catch
		/// here the exception leaves the method before CloseSession.
		/// </summary>
		public async Task GetStudentCount(string conditionsQuery)
		{
			string logResults = "";
			int districtCount = 0;
			var client = GetHttpClient();
			string strQuery = "ws/v1/district?";
			MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery, MqEventLog.EventLogLevel.EnableAll, "GetStudentCount");
			HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
			if (response.IsSuccessStatusCode)
			{
				var districtString = await response.Content.ReadAsStringAsync();
				MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + districtString, MqEventLog.EventLogLevel.EnableAll, "GetStudentCount");

				PowerSchoolDistrictContainer districtContainer = JsonConvert.DeserializeObject<PowerSchoolDistrictContainer>(districtString);
				// Schools are fetched only if the district request succeeds and its body
				// deserializes to a non-null container. Otherwise nothing is logged beyond the
				// request lines.
				if (districtContainer != null)
				{
					strQuery = "ws/v1/district/school?pagesize=100&page=1";
					MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery, MqEventLog.EventLogLevel.EnableAll, "GetStudentCount");
					response = await client.GetAsync(strQuery).ConfigureAwait(false);
					if (response.IsSuccessStatusCode)
					{
						var schoolsString = await response.Content.ReadAsStringAsync();
						MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsString, MqEventLog.EventLogLevel.EnableAll, "GetStudentCount");

						PowerSchoolSchoolContainer schoolContainer = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
						if (schoolContainer != null)
						{
							if (schoolContainer.schools.school == null)
							{
								MqEventLog.LogInformation("PowerSchoolImporter.Import got no schools");
							}
							else
							{
								int schoolCount = 0;
								foreach (PowerSchoolSchoolDetail school in schoolContainer.schools.school)
								{
									int countPerSchool = 0;
									int intCurrentPage = 0;
									bool boolMoreRecords = true;
									schoolCount = schoolCount + 1;
									MqEventLog.LogInformation("Getting Students for " + school.name);
									// Paging stops at the first page that is null or has no
									// students. So a school with exactly 100 students takes 2
									// requests: page 1 returns 100 and page 2 returns none.
									while (boolMoreRecords)
									{
										intCurrentPage = intCurrentPage + 1;
										strQuery = "ws/v1/school/" + school.id + "/student?pagesize=100&page=" + intCurrentPage;
										// The filter is appended as given after the page number.
										// For example, "school_enrollment.enroll_status==A" gives
										// ...&page=1&q=school_enrollment.enroll_status==A.
										if (!string.IsNullOrEmpty(conditionsQuery))
										{
											strQuery = strQuery + "&q=" + conditionsQuery;
										}
										MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery, MqEventLog.EventLogLevel.EnableAll, "GetStudentCount");
										response = await client.GetAsync(strQuery).ConfigureAwait(false);
										if (response.IsSuccessStatusCode)
										{
											var studentString = await response.Content.ReadAsStringAsync();
											MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + studentString, MqEventLog.EventLogLevel.EnableAll, "GetStudentCount");

											PowerSchoolStudentContainer studentContainer = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentString);
											if (studentContainer == null)
											{
											    boolMoreRecords = false;
											}
											else
											{
												List<PowerSchoolStudentDetail> students = studentContainer.students.student;
												if (students == null || students.Count == 0)
												{
													boolMoreRecords = false;
												}
												else
												{
													countPerSchool += students.Count;
												}
											}
										}
										else
										{
											// The status code name becomes the exception message,
											// so one failing school stops the count for all later
											// schools.
											throw new Exception(response.StatusCode.ToString());
										}
									}
									// Schools are numbered from 1 in request order. For example,
									// the third school with 250 students adds the line "3) Central
									// High = 250".
									logResults = logResults + schoolCount + ") " + school.name + " = " + countPerSchool + "\r\n";
									districtCount += countPerSchool;
								}
							}
						}
						// Written once, after all schools, as a warning. It carries the filter
						// used, the per-school lines and the sum of their counts.
						MqEventLog.LogWarning("\r\nUsing query " + conditionsQuery + "\r\n\r\n" + logResults + "\r\nDistrict total = " + districtCount);
					}
				}
			}
			_session.CloseSession();
		}

		/// <summary>
		/// Writes one log entry per row, numbered from 1. The entry holds only the columns whose
		/// name matches a mapped external field, ignoring case under the current culture. Each
		/// value is labelled with the field's caption and ID when the project has that field,
		/// otherwise with the ID alone. With null mappedFields every entry has an empty body.
		/// </summary>
		private void LogTestDetails(System.Data.DataTable dataTable, List<MappedField> mappedFields, VNProject usersProject)
		{
			int rowCount = 1;
			foreach (System.Data.DataRow row in dataTable.Rows)
			{
				string logMessage = "";
				foreach (System.Data.DataColumn col in row.Table.Columns)
				{
					string colName = col.ColumnName;
					if (mappedFields != null)
					{
						// If two mappings share an external name, only the first in list order is
						// used for the label.
						MappedField mf = mappedFields.FirstOrDefault(f => f.ExternalFieldName.Equals(colName, StringComparison.CurrentCultureIgnoreCase));
						if (mf != null)
						{
							string fieldName = mf.FieldID.ToString();
							if(usersProject.Fields.Exists(mf.FieldID))
							{
								fieldName = usersProject.Fields.GetField(mf.FieldID).Caption + "-" + mf.FieldID;
							}
							logMessage += colName + " (" + fieldName + ") = " + VNDataRow.Get(row, colName) + "\r\n";
						}
					}
				}
				MqEventLog.LogInformation("student " + rowCount + "\r\n" + logMessage);
				rowCount++;
			}
		}
		/// <summary>
		/// Order matters here. The rule definition is initialized, then the district ID is resolved
		/// and set as the rule's organization. District-level staff is imported next, and then
		/// schools are paged 100 at a time until a page is null or empty. A failed school request
		/// throws into the catch below, which skips FinalizeImport and the totals log.
		/// </summary>
		public async Task Import()
		{
			try
			{
				MqEventLog.LogInformation("PowerSchoolImporter.Import: Getting schools, students and staff", MqEventLog.EventLogLevel.EnableAll, "Import");
				var client = GetHttpClient();
				_importRule.ImpRuleDefinition.InitializeImport(false);

				PowerSchoolDistrictDetail district = null;
				PowerSchoolDistrictContainer districtContainer = null;
				string strQuery = "ws/v1/district?";
				MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery, MqEventLog.EventLogLevel.EnableAll, "Import");
				HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
				if (response.IsSuccessStatusCode)
				{
					var districtString = await response.Content.ReadAsStringAsync();
					MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + districtString, MqEventLog.EventLogLevel.EnableAll, "Import");

					districtContainer = JsonConvert.DeserializeObject<PowerSchoolDistrictContainer>(districtString);
					if (districtContainer != null)
					{
						district = districtContainer.district;
					}
				}

				// AddDistrict returns 0 when district is null or its lookup fails. The
				// organization account is still built with that ID.
				int districtID = AddDistrict(district);
				_importRule.ImpRuleDefinition.Organization = new OrganizationAccount(_session, districtID);

				// District staff is gated by the Staff category and school staff by Teacher, but
				// ShouldImport maps both categories to the same "Staff" choice.
				if (ShouldImport(UserAccount.CategoryEnum.Staff))
				{
					await ImportStaff(null, _importRule.ImpRuleDefinition, districtID, null);
				}
				else
				{
					MqEventLog.LogWarning("Not importing district staff because the setting for what to import says not to", MqEventLog.EventLogLevel.EnableAll);
				}

				int intCurrentPage = 0;
				bool boolMoreRecords = true;
				while (boolMoreRecords)
				{
					intCurrentPage = intCurrentPage + 1;
					// Page numbers start at 1. For example, 230 schools take four requests: 100,
					// 100, 30, and then an empty page that ends the loop.
					strQuery = "ws/v1/district/school?pagesize=100&page=" + intCurrentPage;
					MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery, MqEventLog.EventLogLevel.EnableAll, "Import");
					response = await client.GetAsync(strQuery).ConfigureAwait(false);
					if (response.IsSuccessStatusCode)
					{
						var schoolsString = await response.Content.ReadAsStringAsync();
						MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsString, MqEventLog.EventLogLevel.EnableAll, "Import");

						PowerSchoolSchoolContainer schoolContainer = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
						if (schoolContainer == null)
						{
						    boolMoreRecords = false;
						}
						else
						{
							if (schoolContainer.schools.school == null || schoolContainer.schools.school.Count == 0)
							{
								boolMoreRecords = false;
							}
							else
							{
								MqEventLog.LogInformation("PowerSchoolImporter.Import got" + schoolContainer.schools.school.Count + "schools", MqEventLog.EventLogLevel.EnableAll, "Import");
								foreach (PowerSchoolSchoolDetail school in schoolContainer.schools.school)
								{
									// AddLocation may return null. Staff then get no Location
									// default, and students get a null location in their
									// conversion.
									var schoolLocation = AddLocation(school);

									if (ShouldImport(UserAccount.CategoryEnum.Teacher))
									{
										await ImportStaff(school, _importRule.ImpRuleDefinition, districtID, schoolLocation);
									}
									else
									{
										MqEventLog.LogWarning("Not importing staff from " + school.name + " because the setting for what to import says not to", MqEventLog.EventLogLevel.EnableAll);
									}
									if (ShouldImport(UserAccount.CategoryEnum.Student))
									{
										await ImportStudents(school, _importRule.ImpRuleDefinition, districtID, schoolLocation);
									}
									else
									{
										MqEventLog.LogWarning("Not importing students from " + school.name + " because the setting for what to import says not to", MqEventLog.EventLogLevel.EnableAll);
									}
								}
							}
						}
					}
					else
					{
						throw new Exception(response.StatusCode.ToString());
					}
				}
				_importRule.ImpRuleDefinition.FinalizeImport(1);
				MqEventLog.LogInformation("PowerSchool Importer - Total students found=" + _totalStudents + " and staff=" + _totalStaff, MqEventLog.EventLogLevel.EnableAll, "Import");
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}

		}

		/// <summary>
		/// Resolution order: a match on the external uuid, then a match on the district name, then
		/// the organization stored in the settings record, and finally a newly created
		/// organization. For example, an unmatched uuid with an existing name returns that name's
		/// ID, and the settings record is never read. Returns 0 for a null district or when an
		/// exception is caught.
		/// </summary>
		int AddDistrict(PowerSchoolDistrictDetail district)
		{
			int districtID = 0;
			try
			{
				if (district != null)
				{
					OrganizationCollection districts = new OrganizationCollection(_session);
					if (!string.IsNullOrEmpty(district.uuid))
					{
						//try to match on PS_ID
						OrganizationAccount org = districts.FindWithExternalID_Powerschool(district.uuid);
						if (org != null)
						{
							districtID = org.ID;
						}
					}
					if (districtID <= 0)
					{
						if (districts.Exists(district.name))
						{
							districtID = districts.Get(district.name).ID;
						}
						else
						{
							//see if the district has already been set, in which case we'll use it to pick up sub-districts from powerschool
							int districtTemplate = (int)ConfigurationItem.RecordIDs.PowerSchoolSettings;
							ConfigurationItem districtSettings = new ConfigurationItem(_session) { ID = districtTemplate };
							int configDistrict = districtSettings.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Organization);
							if (configDistrict > 0)
							{
								districtID = configDistrict;
							}
						}

						// Creation also runs when the settings record holds no organization, that
						// is, when its value is 0 or less.
						if (districtID <= 0)
						{
							//create the district
							UserAccountBase newDistrict = new UserAccountBase();
							newDistrict.ExternalID_PowerSchool = district.uuid;
							newDistrict.Name = district.name;
							districtID = districts.Create(newDistrict);
						}
					}
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return districtID;
		}

		/// <summary>
		/// Looks up a location by school name at the level of the users project's Location field.
		/// If none comes back and the school has a physical address, it adds a country, a city and
		/// a school location, each one the child of the previous. Returns null when nothing is
		/// found and there is no physical address, when the school's Add returns 0 or less, or when
		/// an exception is caught.
		/// </summary>
		VNLocation AddLocation(PowerSchoolSchoolDetail school)
		{
			VNLocation retLocation = null;
			try
			{
				Field fldLevel2 = _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);
				MqEventLog.LogInformation("looking for location " + school.name, MqEventLog.EventLogLevel.EnableAll, "AddLocation");
				VNLocation location = _session.Locations.FindMatchOrCreateInLevel(school.name, null, fldLevel2, false);
				if (location == null)
				{
					MqEventLog.LogInformation("location not found, so create one", MqEventLog.EventLogLevel.EnableAll, "AddLocation");
					if (school.addresses != null && school.addresses.physical != null)
					{
						string country = DefaultCountry();
						VNLocation countryLocation = new VNLocation(_session, 0)
						{
							ShortName = country,
							Level = VNLocation.LevelEnum.Country,
							Status = Role.Status.Active
						};
						// The country is added at the top, with parent 0.
						countryLocation.SetParentID(0);
						int countryID = countryLocation.Add();

						VNLocation cityLocation = new VNLocation(_session, 0)
						{
							ShortName = school.addresses.physical.city,
							Level = VNLocation.LevelEnum.City,
							Country = country,
							Status = Role.Status.Active
						};
						// The ID returned by each Add becomes the next record's parent: the city
						// hangs under the country and the school under the city.
						cityLocation.SetParentID(countryID);
						int cityID = cityLocation.Add();

						VNLocation newLocation = new VNLocation(_session, 0)
						{
							ShortName = school.name,
							Level = VNLocation.LevelEnum.School,
							Country = country,
							City = school.addresses.physical.city,
							Status = Role.Status.Active
						};
						newLocation.SetParentID(cityID);
						int newLocationID = newLocation.Add();
						if (newLocationID > 0)
						{
							// The returned object is fetched again by ID from the session's
							// location collection, not the newLocation instance built above.
							retLocation = _session.Locations.Get(newLocationID);
						}
					}
				}
				else
				{
					MqEventLog.LogInformation("Found location " + location.ID, MqEventLog.EventLogLevel.EnableAll, "AddLocation");
					retLocation = location;
				}

			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return retLocation;
		}

		/// <summary>
		/// The country name given to every country, city and school location that AddLocation
		/// creates.
		/// </summary>
		public static string DefaultCountry()
		{
			return "USA";
		}

		/// <summary>
		/// Pages one school's active students 100 at a time, with expansions, until a page is null
		/// or empty. Each page is converted to a table, given defaults, filled with extension data,
		/// converted with the school location, and imported into the Students group. A failed
		/// request throws into the catch. That stops this school's remaining pages and skips the
		/// completion status and total, but Import goes on with the next school.
		/// </summary>
		async Task ImportStudents(PowerSchoolSchoolDetail school, ImportRule importRule, int districtID, VNLocation schoolLocation)
		{
			try
			{
				MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents: Getting Students", MqEventLog.EventLogLevel.EnableAll, "ImportStudents");
				
				// Called once per school, before the first page, on the rule shared with
				// ImportStaff.
				_importRule.Reset();
				var client = GetHttpClient();
				int studentCount = 0;

				int intCurrentPage = 0;
				bool boolMoreRecords = true;
				MqEventLog.LogInformation("Getting Students for " + school.name, MqEventLog.EventLogLevel.EnableAll, "ImportStudents");
				while (boolMoreRecords)
				{
					intCurrentPage = intCurrentPage + 1;
					string strQuery = "ws/v1/school/" + school.id + "/student?q=school_enrollment.enroll_status==A&pagesize=100&page=" + intCurrentPage + "&expansions=demographics,addresses,phones,school_enrollment,contact,contact_info,initial_enrollment,schedule_setup,fees,lunch";
					MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery, MqEventLog.EventLogLevel.EnableAll, "ImportStudents");
					var response = await client.GetAsync(strQuery).ConfigureAwait(false);
					if (response.IsSuccessStatusCode)
					{
						var studentString = await response.Content.ReadAsStringAsync();
						MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + studentString, MqEventLog.EventLogLevel.EnableAll, "ImportStudents");

						PowerSchoolStudentContainer studentContainer = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentString);
						if (studentContainer == null)
						{
						    boolMoreRecords = false;
						}
						else
						{
							List<PowerSchoolStudentDetail> students = studentContainer.students.student;
							if (students == null || students.Count == 0)
							{
								boolMoreRecords = false;
							}
							else
							{
								MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got" + students.Count + "students", MqEventLog.EventLogLevel.EnableAll, "ImportStudents");
								// Set to this page's count, not a running total. For example, 250
								// students set it to 100, then 100, then 50.
								_importRule.ImpRuleDefinition.TotalProcessed = students.Count;
								var dc = new ImportToDataTableConverter();
								dc.ConvertPropertiesInLowerLevels = true;
								var dataTable = dc.Convert(students, _importRule.ImpRuleDefinition);

								// An ID of 0 means no district was resolved, so no Organization
								// default is added.
								if (districtID > 0)
								{
									_importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, districtID.ToString());
								}
								_importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Student).ToString());

								// Must follow Convert, which creates the table, and precede
								// ConvertAll and Import, so the extension columns are converted
								// and imported with the rest of the row.
								await AddExtensionData(dataTable, UserAccount.CategoryEnum.Student);

								var pc = new PowerSchoolDataConverter();
								pc.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, schoolLocation);

								// Each page is imported through the _importRule field, while the
								// completion status below is set on the importRule parameter,
								// which Import passes as _importRule.ImpRuleDefinition.
								_importRule.Import(dataTable, new string[] { UserGroup.BuiltinGroups.Students.Name });
								studentCount += students.Count;
							}
						}
					}
					else
					{
						throw new Exception(response.StatusCode.ToString());
					}
				}
				// Reached only after the last page ends without an exception.
				importRule.SetLastRunData((int)MqCenUtils.OverallStatus.Complete);
				_totalStudents = _totalStudents + studentCount;
				MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents found " + studentCount
					+ " students at " + school.name, MqEventLog.EventLogLevel.EnableAll, "ImportStudents");
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
		}

		/// <summary>
		/// Same paging pattern as ImportStudents, without any enrollment filter or extension data.
		/// A null school means district level. It then requests school ID "0", logs "district
		/// office" as the name, and receives no location. Staff are imported into the Teachers
		/// group.
		/// </summary>
		async Task ImportStaff(PowerSchoolSchoolDetail school, ImportRule importRule, int districtID, VNLocation schoolLocation)
		{
			try
			{
				MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff: Getting Staff", MqEventLog.EventLogLevel.EnableAll, "ImportStaff");
				
				_importRule.Reset();
				var client = GetHttpClient();
				int staffCount = 0;

				int intCurrentPage = 0;
				bool boolMoreRecords = true;
				string schoolID = "0";
				string schoolName = "district office";
				if (school != null) //if school is null that means we're at the district level
				{
					schoolID = school.id;
					schoolName = school.name;
				}
				MqEventLog.LogInformation("Getting Staff for " + schoolName, MqEventLog.EventLogLevel.EnableAll, "ImportStaff");
				while (boolMoreRecords)
				{
					intCurrentPage = intCurrentPage + 1;
					// Page 1 at 100 per page. For example, 120 staff take three requests: 100, 20,
					// and then an empty page.
					string strQuery = "ws/v1/school/" + schoolID + "/staff?pagesize=100&page=" + intCurrentPage + "&expansions=addresses,emails,phones,school_affiliations";
					MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff strQuery=" + strQuery, MqEventLog.EventLogLevel.EnableAll, "ImportStaff");
					var response = await client.GetAsync(strQuery).ConfigureAwait(false);
					if (response.IsSuccessStatusCode)
					{
						var staffString = await response.Content.ReadAsStringAsync();
						MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff staffString=" + staffString, MqEventLog.EventLogLevel.EnableAll, "ImportStaff");

						PowerSchoolStaffContainer staffContainer = JsonConvert.DeserializeObject<PowerSchoolStaffContainer>(staffString);
						if (staffContainer == null)
						{
						    boolMoreRecords = false;
						}
						else
						{
							List<PowerSchoolStaffDetail> staffs = staffContainer.staffs.staff;
							if (staffs == null || staffs.Count == 0)
							{
								boolMoreRecords = false;
							}
							else
							{
								MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff got" + staffs.Count + "staffs", MqEventLog.EventLogLevel.EnableAll, "ImportStaff");
								_importRule.ImpRuleDefinition.TotalProcessed = staffs.Count;
								var dc = new ImportToDataTableConverter();
								dc.ConvertPropertiesInLowerLevels = true;
								var dataTable = dc.Convert(staffs, _importRule.ImpRuleDefinition);

								if (districtID > 0)
								{
									_importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, districtID.ToString());
								}
								// The location reaches staff as a default value holding the
								// location's full name, and ConvertAll below gets null instead.
								if(schoolLocation != null)
								{
									_importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Location, GetSchoolFullName(schoolLocation));
								}
								_importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Staff).ToString());

								var pc = new PowerSchoolDataConverter();
								pc.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, null);

								_importRule.Import(dataTable, new string[] { UserGroup.BuiltinGroups.Teachers.Name });
								staffCount += staffs.Count;
							}
						}
					}
					else
					{
						throw new Exception(response.StatusCode.ToString());
					}
				}
				// Like in ImportStudents, a failed page throws past this line, so neither the
				// status nor _totalStaff is updated for this school.
				importRule.SetLastRunData((int)MqCenUtils.OverallStatus.Complete);
				_totalStaff = _totalStaff + staffCount;
				MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff found " + staffCount
					+ " staff at " + schoolName, MqEventLog.EventLogLevel.EnableAll, "ImportStaff");
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
		}

		/// <summary>
		/// Only student tables get extension data. It needs the extension list to be non-empty and
		/// a mapping for the external ID field. Each row whose ID value is non-empty and numeric
		/// then triggers its own request, awaited one after another. For example, a page of 100
		/// students can cost 100 extra requests.
		/// </summary>
		async Task AddExtensionData(DataTable dataTable, UserAccount.CategoryEnum type)
		{
			try
			{
				if (type == UserAccount.CategoryEnum.Student)
				{
					string extensions = GetExtensionsFromMappings();
					MqEventLog.LogInformation("AddExtensionData extensions=" + extensions, MqEventLog.EventLogLevel.EnableAll, "AddExtensionData");
					if (!string.IsNullOrEmpty(extensions))
					{
						// Columns are added before filling so FillStudentExtensions has a column
						// to write into. Rows that are skipped or get no match keep DBNull in
						// these columns.
						AddExtensionMappingColumnsToTable(dataTable);
						List<MappedField> mappedFields = _importRule.ImpRuleDefinition.MappedFields;
						MappedField idMapping = mappedFields.Where(f => f.FieldID == UserAccount.DtsFields.ExternalID_PowerSchool.ID).FirstOrDefault();
						if (idMapping != null)
						{
							foreach (DataRow row in dataTable.Rows)
							{
								string idString = MqCenUtils.IfNull(row[idMapping.ExternalFieldName]);
								// Rows whose ID is empty or not numeric are left without extension
								// values.
								if (idString != "" && MqCenUtils.IsNumeric(idString)) //we only support integer id''s in powerschool, the hr id might be put here as well, they're usually integers as well
								{
									await FillStudentExtensions(MqCenUtils.IfNullL(idString), row, extensions);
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

		/// <summary>
		/// Collects the distinct second segments of mapped names that start with "EXT." and joins
		/// them with commas. For example, EXT.a.x, EXT.a.y and EXT.b.z give "a,b". A bare "EXT."
		/// splits into "EXT" and an empty name, and the empty name is skipped. The result is cached
		/// after the first call. After an exception the cached value is returned unchanged, which
		/// is empty if nothing was cached yet.
		/// </summary>
		string GetExtensionsFromMappings()
		{
			string extensions = "";
			try
			{
				if (_extensionsRetrieved == false) // only retrieve once for performance
				{

					var exts = new List<string>();
					foreach (var mapping in _importRule.ImpRuleDefinition.MappedFields)
					{
						if (mapping.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
						{
							string extName = "";
							string[] extNameParts = mapping.ExternalFieldName.Split('.');
							if (extNameParts.Length >= 2) // EXT.ext_name.col
							{
								extName = extNameParts[1];

								// The duplicate check is case-sensitive, so "a" and "A" would both
								// be listed.
								if (!string.IsNullOrEmpty(extName)
									&& !exts.Exists(x => x == extName))
								{
									MqEventLog.LogInformation("Adding extension " + extName, MqEventLog.EventLogLevel.EnableAll, "GetExtensionsFromMappings");
									exts.Add(extName);
								}
							}
						}
					}

					if (exts.Count > 0)
					{
						extensions = string.Join(",", exts);
					}
					_extensions = extensions;
					_extensionsRetrieved = true;
				}

				MqEventLog.LogInformation("GetExtensionsFromMappings returning " + _extensions, MqEventLog.EventLogLevel.EnableAll, "GetExtensionsFromMappings");
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return _extensions;
		}

		/// <summary>
		/// Adds a string column for each "EXT." mapping name that the table doesn't already have,
		/// so that every mapped extension field can be set and imported. Existing columns keep
		/// their type and data. Exceptions are logged and the table is left as far as it got.
		/// </summary>
		void AddExtensionMappingColumnsToTable(DataTable dataTable)
		{
			try
			{
				// add any columns that may not exist from extension mappings
				foreach (var mapping in _importRule.ImpRuleDefinition.MappedFields)
				{
					if (mapping.ExternalFieldName.StartsWith(EXTENSION_PREFIX)
						&& !dataTable.Columns.Contains(mapping.ExternalFieldName))
					{
						MqEventLog.LogInformation("Adding extension column " + mapping.ExternalFieldName, MqEventLog.EventLogLevel.EnableAll, "AddExtensionMappingColumnsToTable");
						var newcol = new DataColumn(mapping.ExternalFieldName);
						newcol.DataType = typeof(String);
						dataTable.Columns.Add(newcol);
					}
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
		}

		/// <summary>
		/// Requests one student with the given extensions and copies matching values into the row.
		/// The response carries a single table extension. A mapping matches when its second segment
		/// equals that table's name and its third segment equals a field name; both comparisons are
		/// case-sensitive. For example, mapping EXT.u_x.bus with field "bus" = "12" in table u_x
		/// sets row["EXT.u_x.bus"] to "12". A failed request or missing parts leave the row
		/// unchanged.
		/// </summary>
		async Task FillStudentExtensions(int studentID, DataRow row, string extensions)
		{
			try
			{
				var client = GetHttpClient();
				string strQuery = "ws/v1/student/" + studentID + "?extensions=" + extensions;
				MqEventLog.LogInformation("PowerSchoolImporter.GetStudentExtensions strQuery=" + strQuery, MqEventLog.EventLogLevel.EnableAll, "FillStudentExtensions");
				var response = await client.GetAsync(strQuery).ConfigureAwait(false);
				// GetAsync buffers the response body by default, so the content is still readable
				// after the client is disposed.
				client.Dispose();
				if (response.IsSuccessStatusCode)
				{
					var studentStringWithExtensions = await response.Content.ReadAsStringAsync();
					MqEventLog.LogInformation("studentStringWithExtensions=" + studentStringWithExtensions, MqEventLog.EventLogLevel.EnableAll, "FillStudentExtensions");
					PowerSchoolStudentExt studentContainer = JsonConvert.DeserializeObject<PowerSchoolStudentExt>(studentStringWithExtensions);

					if (studentContainer != null &&
						studentContainer.student._extension_data != null &&
						studentContainer.student._extension_data._table_extension != null &&
						studentContainer.student._extension_data._table_extension._field != null)
					{
						foreach (var mapping in _importRule.ImpRuleDefinition.MappedFields)
						{
							if (mapping.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
							{
								string[] extNameParts = mapping.ExternalFieldName.Split('.');
								// Mappings with only two segments are skipped here, though they
								// still produced an extension name and a column.
								if (extNameParts.Length >= 3 && string.Compare(extNameParts[1], studentContainer.student._extension_data._table_extension.name) == 0)
								{
									foreach (PowerSchoolExtensionField psField in studentContainer.student._extension_data._table_extension._field)
									{
										if (string.Compare(extNameParts[2], psField.name) == 0)
										{
											row[mapping.ExternalFieldName] = psField.value;
											MqEventLog.LogInformation("Setting field " + mapping.ExternalFieldName + " to " + psField.value + " for student " + studentID, MqEventLog.EventLogLevel.EnableAll, "FillStudentExtensions");
										}
									}
								}
							}
						}
						return;
					}
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
		}

		/// <summary>
		/// Reads the multi-choice TypesToImport value from the settings record. Student needs the
		/// "Students" choice, and Teacher or Staff needs the "Staff" choice; the match is exact and
		/// case-sensitive. Any other category, a missing value or a caught exception gives false,
		/// so nothing of that kind is imported.
		/// </summary>
		bool ShouldImport(UserAccount.CategoryEnum type)
		{
			bool import = false;
			try
			{
				ConfigurationItem.RecordIDs powerSchoolTemplate = ConfigurationItem.RecordIDs.PowerSchoolSettings;
				ConfigurationItem settings = _session.Settings.GetRecord(powerSchoolTemplate);
				MultiChoiceValues typesToImport = settings.GetFieldValueMC(ConfigurationItem.DtsFields.TypesToImport_PowerSchool);
				if (typesToImport != null)
				{
					if (type == UserAccount.CategoryEnum.Student)
					{
						if (typesToImport.Values.Contains("Students"))
						{
							import = true;
						}
					}
					else if ((type == UserAccount.CategoryEnum.Teacher) || (type == UserAccount.CategoryEnum.Staff))
					{
						if (typesToImport.Values.Contains("Staff"))
						{
							import = true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return import;
		}

		/// <summary>
		/// Builds a new client on every call, with JSON as the only accepted type and the bearer
		/// token attached. Relative query strings such as "ws/v1/district?" resolve against
		/// ServiceURL under standard Uri rules. A base path without a trailing slash therefore
		/// loses its last segment.
		/// </summary>
		HttpClient GetHttpClient()
		{
			var client = new HttpClient()
			{
				BaseAddress = new Uri(_importRule.ImpRuleDefinition.ServiceURL)
			};
			client.DefaultRequestHeaders.Accept.Clear();
			client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			// TryAddWithoutValidation adds the header without format checks, so an empty token
			// still sends "Bearer ".
			client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", string.Format("Bearer {0}", _authToken));

			return client;
		}

		/// <summary>
		/// Returns "" for a null location. Otherwise it returns the name the location resolves at
		/// the School level, which ImportStaff uses as the Location default.
		/// </summary>
		public static string GetSchoolFullName(VNLocation schoolLoc)
		{
			string schoolFullName = "";
			if (schoolLoc != null)
			{
				schoolFullName = schoolLoc.ResolveFullName((int)VNLocation.LevelEnum.School);
			}
			return schoolFullName;
		}
	}
}
