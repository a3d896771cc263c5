using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using ExcelDataReader;
using MqCenCore;
using MqUtilsNET;
using CyneZo;

namespace RecordImporter
{
    /// <summary>
    /// Handles the importing of Excel, and CSV files in BRAVOVIO
    /// </summary>
    public class ExcelImporter
    {
        // The .xls, .xlsx, and .csv file extensions 
        private const string EXT_XLSX = ".xlsx";
        private const string EXT_XLS = ".xls";
        private const string EXT_CSV = ".csv";
        private readonly MqCensusSessionCore _session;

        /// <summary>
        /// Class Constructor
        /// </summary>
        /// <param name="session">An instance of a Census Session</param>
        public ExcelImporter(MqCensusSessionCore session)
        {
            _session = session;

        }

        /// <summary>
        /// Main Entry point to import a User Excel File
        /// </summary>
        /// <param name="filePath">The full path of the file being imported</param>
        public async void ImportUsers(string filePath = "")
        {
            // Each enabled Excel users rule imports the file given, or else every file in its
            // folders: the rows are converted (locations, organizations, roles, choice aliases),
            // then written as people. The rule's counters and log are saved at the end.
            foreach (ImportRule rule in ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.Excel, _session))
            {
                try
                {
                    rule.InitializeImport();
                    foreach (string file in GetRuleFiles(rule, filePath))
                    {
                        DataTable src = GetRuleSrcData(rule, file);
                        if (src != null)
                        {
                            new ExcelUsersDataConverter().ConvertAll(src, _session, rule);
                            new UserImportRule(_session, rule).Import(src, new string[0]);
                        }
                    }
                    rule.FinalizeImport(1);
                }
                catch (Exception e)
                {
                    MqEventLog.LogError(e);
                }
            }
        }

        /// <summary>
        /// Each enabled Excel assets rule imports the file given, or else every file in its
        /// folders, through the import process: at most the rule's maximum per run. A run that
        /// stops there saves the last asset it imported, and the next run resumes after it
        /// (with restart, from the start of the files).
        /// </summary>
        public void ImportAssets(bool restart, string filePath)
        {
            VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.cenData_StdAssetsProject);
            foreach (ImportRule rule in ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.Asset, ImportRule.SourceSystemType.Excel, _session))
            {
                try
                {
                    rule.InitializeImport();
                    var continuation = new ImportContinuation(rule, assets);
                    string resumeAfter = restart ? "" : continuation.LastImportedItemInDB;
                    bool firstFile = true;
                    foreach (string file in GetRuleFiles(rule, filePath))
                    {
                        DataTable src = GetRuleSrcData(rule, file);
                        if (src == null)
                        {
                            continue;
                        }
                        var converter = new ExcelAssetsDataConverter(_session, rule);
                        converter.LoadAdditionalMappings(src, assets, rule);
                        List<DataRow> rows = src.Rows.Cast<DataRow>().ToList();
                        int resumeRow = resumeAfter == "" ? -1 : rows.FindIndex(r => converter.GetCommonID(r) == resumeAfter);
                        if (resumeRow >= 0)
                        {
                            rule.Logger.LogInformation("Resuming " + file + " after " + resumeAfter, MqEventLog.EventLogLevel.ErrorsOnly);
                            rows = rows.Skip(resumeRow + 1).ToList();
                            resumeAfter = "";
                        }
                        int processedBefore = rule.TotalProcessed;
                        var process = new ImportProcess<DataRow, AssetBase, List<DataRow>>(assets, rule, new ImportProcessParameters
                        {
                            FirstLogHeader = "Excel file " + Path.GetFileName(file),
                            ResetCountersOnStart = firstFile
                        });
                        process.Import(file, ref rows, converter, null);
                        firstFile = false;
                        FieldValueCollection resume = rule.DtsRecord.FieldValuesToSave();
                        bool stopped = rule.TotalProcessed - processedBefore < rows.Count;
                        if (stopped)
                        {
                            continuation.SetResumePoint(process.Progress.LastItemProcessed, resume);
                        }
                        else
                        {
                            continuation.ClearResumePoint(resume);
                        }
                        rule.DtsRecord.Update(resume);
                        if (stopped)
                        {
                            break;
                        }
                    }
                    rule.FinalizeImport(1);
                }
                catch (Exception e)
                {
                    MqEventLog.LogError(e);
                }
            }
        }

        /// <summary>The file given, or else the files in the rule's attachments folder and in its external imports folder.</summary>
        private List<string> GetRuleFiles(ImportRule rule, string filePath)
        {
            if (!string.IsNullOrEmpty(filePath))
            {
                return new List<string> { filePath };
            }
            VNProject configProject = rule.DtsRecord.Project;
            return new[] { GetFolderFiles(configProject, rule), GetExternalImportFolderFiles(configProject, rule) }
                .Where(files => files != null).SelectMany(files => files.Items).Select(f => f.Name).Distinct().OrderBy(f => f).ToList();
        }

        /// <summary>
        /// The rows of a rule's file; null, with a note in the rule's log, for a file that cannot
        /// be read, has no rows, or lacks the rule's unique column.
        /// </summary>
        private DataTable GetRuleSrcData(ImportRule rule, string filePath)
        {
            DataTable src = GetSrcData(filePath, true);
            string problem = src == null ? "cannot be read" : src.Rows.Count == 0 ? "has no rows"
                : rule.UniqueFields != "" && !src.Columns.Contains(rule.UniqueFields) ? "has no column " + rule.UniqueFields : "";
            if (problem != "")
            {
                rule.TotalErrors++;
                rule.Logger.LogInformation("Skipped the file " + filePath + ": it " + problem + ".", MqEventLog.EventLogLevel.ErrorsOnly);
                return null;
            }
            return src;
        }

        /// <summary>
        /// Gets the source data from a file using the defined import rules
        /// </summary>
        /// <param name="filePath">Full path of the import file</param>
        /// <param name="trimValues">Boolean which indicates if leading and trailing whitespaces should be trimmed.</param>
        /// <returns></returns>
        private DataTable GetSrcData(string filePath, bool trimValues)
        {
            DataTable src = null;

            try
            {

                // Determine file type 
                switch (filePath)
                {
                    // Extension tests are ordinal and case-sensitive, so a file named "A.XLSX"
                    // matches no case and returns null. ".xlsx" is tested before ".xls", although
                    // neither suffix can match the other.
                    case string _ when filePath.EndsWith(EXT_XLSX):
                        // Get XLSX
                        src = GetSrcData_xlsx(filePath);
                        break;
                    case string _ when filePath.EndsWith(EXT_XLS):
                        // Get XLS
                        src = GetSrcData_xls(filePath);
                        break;
                    case string _ when filePath.EndsWith(EXT_CSV):
                        // Get CSV
                        src = GetSrcData_csv(filePath);
                        break;
                }

                // Trimming is applied only to a table that loaded, so a failed read still returns
                // null.
                if (src != null && trimValues)
                {
                    // Remove leading and trailing whitespace from all values
                    VNDataTable.TrimAllValues(src);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return src;
        }
        /// <summary>
        /// Gets the source data for an XLSX file
        /// </summary>
        /// <param name="filePath">Full path of the file being imported</param>
        /// <returns></returns>
        private DataTable GetSrcData_xlsx(string filePath)
        {
            DataTable src = null;
            try
            {
                FileStream fs = File.OpenRead(filePath);
                if (fs != null)
                {
                    // ExcelDataReader detects the workbook format from the stream contents, not
                    // from the file extension.
                    IExcelDataReader excelReader = ExcelReaderFactory.CreateReader(fs);
                    ExcelDataSetConfiguration excelConfig = new ExcelDataSetConfiguration
                    {
                        ConfigureDataTable = (_) => new ExcelDataTableConfiguration
                        {
                            UseHeaderRow = true
                        }
                    };
                    // This call moves the reader past the first row before AsDataSet; how that
                    // affects the header row depends on the library.
                    excelReader.Read();
                    DataSet result = excelReader.AsDataSet(excelConfig);
                    if (result != null)
                    {
                        // Only the first worksheet is imported; any other sheets are ignored.
                        src = result.Tables[0];
                    }
                    // The stream is closed only on the success path; if reading throws, it stays
                    // open until finalized.
                    fs.Close();
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return src;
        }

        /// <summary>
        /// Gets the source data for an XLS file
        /// </summary>
        /// <param name="filePath">Full path of the file being imported</param>
        /// <returns></returns>
        private DataTable GetSrcData_xls(string filePath)
        {
            DataTable src;
            try
            {

                // New OLE connection
                OleDbConnectionStringBuilder connectionBuilder = new OleDbConnectionStringBuilder
                {
                    Provider = "Microsoft.Jet.OLEDB.4.0",
                    DataSource = filePath
                };
                // HDR=Yes makes the first row the column names. IMEX=0 leaves the mixed-type
                // column inference to the Jet driver.
                connectionBuilder["Extended Properties"] = "Excel 8.0;IMEX=0;HDR=Yes";
                OleDbConnection excelConnection = new OleDbConnection(connectionBuilder.ConnectionString);

                // Open Connection
                excelConnection.Open();

                // Get Sheet name
                string worksheet = @"Sheet1$";
                DataTable worksheetSchema =
                    excelConnection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
                if (worksheetSchema != null)
                {
                    // The count is never negative, so this always holds; with zero rows, the
                    // Rows[0] access throws and the method returns null.
                    if (worksheetSchema.Rows.Count >= 0)
                    {
                        // The schema lists sheets and named ranges in driver order, so the first
                        // table name may not be the first visible sheet.
                        worksheet = worksheetSchema
                            .Rows[0]["TABLE_NAME"].ToString();
                    }
                }

                // Define the Command to retrieve the Excel Data
                OleDbCommand myCommand = new OleDbCommand { Connection = excelConnection };
                // Brackets let sheet names that contain spaces or "$" work in the SELECT.
                string excelSheetName = "[" + worksheet + "]";

                // Select from the Worksheet
                myCommand.CommandText = "SELECT * FROM " + excelSheetName;
                OleDbDataAdapter dataAdapter = new OleDbDataAdapter(myCommand);

                // Fill the DataSet
                src = new DataTable()
                {
                    Locale = CultureInfo.CurrentCulture
                };
                dataAdapter.Fill(src);

                // Close Connection
                excelConnection.Close();
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                src = null;
            }

            return src;
        }

        /// <summary>
        /// Gets the source data from a CSV file
        /// </summary>
        /// <param name="filePath">Full path of the file being imported</param>
        /// <returns></returns>
        private DataTable GetSrcData_csv(string filePath)
        {
            DataTable src = null;

            try
            {
                // The true argument presumably treats the first line as headers, matching the
                // spreadsheet readers.
                src = CSV.CSVFileToDataSetAlt(filePath, true);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return src;
        }
        private DataTable GetSrcData_json(string filepath) { return null; }
        /// <summary>
        /// Gets the files we should include to the files that are coming from screen
        /// </summary>
        /// <param name="project">An instance of a Census Project</param>
        /// <param name="rule">An instance of a Census Import Rule</param>
        /// <returns></returns>
        private VNAttachmentCollection GetFolderFiles(VNProject project, ImportRule rule)
        {
            VNAttachmentCollection importFolderFiles = null;

            try
            {
                // Instantiate the attachment class (using ConfigID) to obtain the file attachment folder
                VNAttachment attachmentReference = new VNAttachment(project)
                {
                    ID = rule.ID
                };
                var importFolder = attachmentReference.BasePath(ConfigurationItem.DtsFields.ImportFiles.GID);

                importFolderFiles = GetFolderFiles(project, rule, importFolder);
            }

            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return importFolderFiles;
        }

        /// <summary>
        /// Method used to extract the Import Folders for the External imports
        /// </summary>
        /// <param name="project"></param>
        /// <param name="rule"></param>
        /// <returns></returns>
        private VNAttachmentCollection GetExternalImportFolderFiles(VNProject project, ImportRule rule)
        {
            VNAttachmentCollection importFolderFiles = null;
            try
            {
                // External imports live in a per-rule subfolder named after the rule ID.
                string importFolder = Path.Combine(VIZORInstallationPaths.ExternalImportsFolder(), rule.ID.ToString());
                importFolderFiles = GetFolderFiles(project, rule, importFolder);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return importFolderFiles;
        }

        /// <summary>
        /// Gets specified the files within the specified import folder
        /// </summary>
        /// <param name="project">An instance of a Census Project</param>
        /// <param name="rule">An instance of a Census Import Rule</param>
        /// <param name="importFolder">The path for the import folder</param>
        /// <returns></returns>
        private VNAttachmentCollection GetFolderFiles(VNProject project, ImportRule rule, string importFolder)
        {
            VNAttachmentCollection importFolderFiles = null;

            try
            {
                string[] fileTypes = new[]
                {
                    EXT_XLSX,
                    EXT_XLS,
                    EXT_CSV
                };


                if (Directory.Exists(importFolder))
                {
                    MqEventLog.LogInformation($"GetFolderFiles looking for files in {importFolder}", MqEventLog.EventLogLevel.LOG_HIGH);
                    foreach (string fileType in fileTypes)
                    {
                        // Under Windows wildcard rules, "*.xls" also matches ".xlsx" files: only the
                        // files of this very extension are taken, so each is listed once.
                        var tmpFileLst = Directory.GetFiles(importFolder, $"*{fileType}").Where(f => Path.GetExtension(f).Equals(fileType, StringComparison.OrdinalIgnoreCase));
                        foreach (string filePath in tmpFileLst)
                        {
                            VNAttachment file = new VNAttachment(project)
                            {
                                Name = filePath,
                                Source = AttachmentSource.FILE_SYSTEM
                            };

                            MqEventLog.LogInformation($"Found {filePath}", MqEventLog.EventLogLevel.LOG_HIGH);
                            if (importFolderFiles == null)
                            {
                                importFolderFiles = new VNAttachmentCollection(project);

                            }

                            importFolderFiles.Add(file);
                        }
                    }


                }


            }

            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return importFolderFiles;
        }
    }
}
