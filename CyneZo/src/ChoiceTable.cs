/*
 * Represents a lookup table of ID/name choice rows that lives in a database table and is
 * identified by its source table name plus data-store type. A definition row for it is kept in
 * tblDtsFieldValueTables. Every constructor except the parameterless one stores the shared store
 * collection in _dsColl and then funnels into Load, which resets the column names and binds
 * _choicesDS for DSType. Lookups by ID or name query the source table one row at a time and keep
 * each hit in the _choiceValues cache. Add, update and remove calls write through ChoicesDataStore
 * and the cached Table helper. CreateInDB, RegisterInDB and CreateAndRegister build the physical
 * table and insert or update its definition row, and many methods log exceptions through
 * MqEventLog and return null, false or ID_NotFound instead of throwing.
 */
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CyneZo
{
    /// <summary>
    /// The ChoiceTable defines the Choice Value list associated with some interface field or other entity (i.e. report, method, etc)
    /// The unique ID of the ChoiceTable is specified by a SourceTableName + DSType combination which resides in tblDtsFieldValueTables in the CENDef database. 
    /// Depending on whether the CustomOrder and NameField properties are set, the Choice Renderer will dynamically query the table to produce a proper list of ChoiceValues.
    /// If the Where clause isn't specified, configuration functions in the Utility classes set these up dynamically based on
    /// values that are passed in like ProjectID and StateID.
    /// ChoiceTables and their definitions are stored as database records in tblDts* tables in database CENDef.
    /// Their records values are stored in actual tables which are defined by the SourceTableName and DSType in the definition records. 
    /// *See Also: ChoiceValue, ChoiceTableDef.*
    /// </summary>
        public class ChoiceTable : ChoiceTableDef
        {
            /// <summary>
            /// Store that holds the choice rows. GetChoice, GetAnyValueFromName,
            /// FindBestMatchCustomID and GetFromCustomID read this field directly rather than the
            /// property, so they depend on Load, the property setter or an earlier getter call
            /// having filled it.
            /// </summary>
            private VNDataStore _choicesDS;
            public VNDataStore ChoicesDataStore
            {
                get
                {
                    // The store is resolved lazily from _dsColl by DSType. When _dsColl is null a
                    // warning is logged and null is returned, and the field stays null, so each
                    // later access tries again.
                    if (_choicesDS == null)
                    {
                        if (_dsColl != null)
                        {
                            _choicesDS = _dsColl.Get(DSType);
                        }
                        else
                        {
                            MqEventLog.LogWarning("ChoiceTable.ChoicesDataStore - _dsColl is null");
                        }
                    }
                    return _choicesDS;
                }
                set
                {
                    _choicesDS = value;
                }
            }
            /// <summary>
            /// Cache of choices found by GetChoice(int) or GetChoice(string); only those two
            /// methods add to it and only RemoveChoice takes entries out. Entries are never
            /// refreshed from the database, and lookups that miss are not remembered, so every miss
            /// queries again.
            /// </summary>
            private List<ChoiceValue> _choiceValues = new List<ChoiceValue>();
            /// <summary>
            /// Column prefix handed to Table.FirstMatchInFields when FirstNameFromAlias searches
            /// alias columns.
            /// </summary>
            public const string FLD_ALIAS_PREFIX = "Alias_";

            private const string TBL_SLA = "tblSLA";
            private DBTable _dbTable;
            /// <summary>
            /// Sentinel returned by GetID, both GetDependentValueID overloads and
            /// GetAnyValueFromName (for blank input) when nothing matches; callers compare against
            /// it rather than against 0.
            /// </summary>
            public const int ID_NotFound = -5555;
            /// <summary>
            /// Passing this as a choice ID asks AddChoiceToDB to allocate the next nID (current
            /// maximum plus one) instead of using a caller-supplied ID.
            /// </summary>
            public const int Take_Next_ID = -5554;

            /// <summary>
            /// The pair of columns below, source table name plus nDSType stored as an int, forms
            /// the key used to find, insert and update a definition row in this table.
            /// </summary>
            public const string TBL_DTS_FIELD_VALUE_TABLES = "tblDtsFieldValueTables";
            public const string FLD_SRC_TBL_NAME = "tSourceTableName";
            public const string FLD_DS_TYPE = "nDSType";

                /// <summary>
                /// These numbers are persisted: RegisterInDB writes (int)ListType to nType and
                /// LoadFromDataRow casts nType back, so renumbering a member changes the meaning of
                /// rows that are already stored.
                /// </summary>
                public enum Type
                {
                    Unknown = 0,
                    Short_Static_1Col = 1,          //uses tID & tName or import choice helper and standard process
                    Short_Dynamic_1Col = 2,         //uses nID & tName
                    Long_Dynamic_1Col = 3,          //uses nID & tName
                    Long_Dynamic_MCol = 4,          //uses nID, tName and Col for displaying i.e. tblDtsFields
                    Short_Static_MCol = 5,          //uses ID, Name and Col for displaying
                    Short_Dynamic_MCol = 6,         //uses nID, tName and Col for displaying i.e. tblVOCs
                };

            /// <summary>
            /// Default key and display columns; Load resets IDField and NameField to these.
            /// GetChoice, GetAnyValueFromName and AddChoiceToDB always filter or insert on these
            /// constants, whatever IDField or NameField hold.
            /// </summary>
            public const string FLD_ID = "nID";
            public const string FLD_NAME = "tName";
            private const string FLD_CAPTION = "tCaption";
            private const string FLD_CUSTOM_ORDER = "fChoiceOrder";
            private const string FLD_EDITABLE = "fEditable";
            private const string FLD_FILTER_CONTEXT = "fFilterContext";
            private const string FLD_FILTER_PROJECT = "nFilterProject";

            public const string FLD_TYPE = "nType";
            public const string FLD_LAYOUT_ID = "nLayout";
            /// <summary>
            /// Written only by RegisterDependentTable, and only into an existing definition row.
            /// </summary>
            public const string FLD_DEPENDENT_TABLE = "tDependentTable";

            /// <summary>
            /// Load resets this to nID; the Field constructor may override it afterwards.
            /// FirstNameFromAlias passes it to FirstMatchInFields as the column whose value it
            /// returns.
            /// </summary>
            public string IDField { get; set; }
            /// <summary>
            /// Load resets this to tName; GetChoices sorts by it when CustomOrder is false.
            /// </summary>
            public string NameField { get; set; }
            /// <summary>
            /// Load resets this to an empty string; the Field constructor copies a non-empty
            /// ChoiceTable_Where from the field.
            /// </summary>
            public string Where { get; set; }

            private int _layout;
            /// <summary>
            /// Stored in the nLayout column by RegisterInDB, but only when that column exists, and
            /// on updates only when the value is above 0.
            /// </summary>
            public int Layout { get; set; }

            /// <summary>
            /// Collection used to resolve stores by type. The two-argument constructors set it
            /// before calling Load, because Load and RegisterDependentTable dereference it.
            /// </summary>
            private VNDataStoreCollection _dsColl;

            /// <summary>
            /// Leaves _dsColl unset, so a store can only arrive through the ChoicesDataStore setter
            /// or CreateInDB, which is what CreateAndRegister relies on.
            /// </summary>
            public ChoiceTable()
            {

            }

            /// <summary>
            /// Constructor sets properties from all params
            /// </summary>
            /// <param name="tblDef">
            /// DAO Structure containing property definition values
            /// </param>
            public ChoiceTable(ChoiceTableDef tblDef, VNDataStoreCollection dsColl)
            {
                // Takes the filter, order and list-type settings from tblDef but always uses
                // layout 0, and does not copy ID, Caption or Editable (CopyFrom does). If Load
                // throws, the error is only logged and the object stays partly initialised.
                try
                {
                    // Must be assigned before Load, because Load reads _dsColl to bind _choicesDS.
                    _dsColl = dsColl;
                    Load(tblDef.SourceTableName, tblDef.DSType, tblDef.FilterContext, tblDef.FilterProject, tblDef.CustomOrder, tblDef.ListType, 0);
                }
                catch (System.Exception ex)
                {
                    MqEventLog.LogError(ex);
                }
            }

            public ChoiceTable(string tableName, VNDataStore.DataStoreType dsType, VNDataStoreCollection dsColl)
            {
                try
                {
                    _dsColl = dsColl;
                    // Defaults for a bare name/type pair: no context filter, FilterProject -1,
                    // natural name order, list type Unknown and layout 0.
                    Load(tableName, dsType, false, -1, false, ChoiceTable.Type.Unknown, 0);
                }
                catch (System.Exception ex)
                {
                    MqEventLog.LogError(ex);
                }
            }

            /// <summary>
            /// Constructor sets properties from all params
            /// </summary>
            /// <param name="fld">
            /// DAO Structure containing property definition values
            /// </param>
            public ChoiceTable(Field fld, VNDataStoreCollection dsColl)
            {
                try
                {
                    // Needs both a choice table name and a type ranked above NotDefined; when
                    // either is missing, the constructor does nothing and every property keeps its
                    // default.
                    if (!string.IsNullOrEmpty(fld.ChoiceTable) && fld.ChoiceTable_DSType > VNDataStore.DataStoreType.NotDefined)
                    {
                        DataSet result;
                        bool TableLoaded = false;
                        _dsColl = dsColl;
                        // Binds the store from the field's type up front; Load later rebinds it
                        // from the DSType read out of the definition row.
                        ChoicesDataStore = dsColl.Get(fld.ChoiceTable_DSType);

                        //Perform a query into ChoiceTables to retrieve all the properties of the control
                        SQLStatementBuilder builder = new SQLStatementBuilder();
                        // Builds the query for the definition row: tSourceTableName equal to the
                        // field's table and nDSType equal to the numeric store type.
                        builder.SelectAll(ChoiceTable.TBL_DTS_FIELD_VALUE_TABLES);
                        builder.AddEqualCondition(ChoiceTable.FLD_SRC_TBL_NAME, fld.ChoiceTable);
                        builder.AddEqualCondition(ChoiceTable.FLD_DS_TYPE, ((int)fld.ChoiceTable_DSType));

                        // Definitions are searched in cenDef first and then in cenUsers. A
                        // cenUsers-typed table skips cenDef and goes straight to cenUsers, and in
                        // either database only the first matching row is used.
                        if (fld.ChoiceTable_DSType != VNDataStore.DataStoreType.cenUsers)
                        {
                            result = dsColl.Get(VNDataStore.DataStoreType.cenDef).ExecuteQuery(builder);
                            if (result.Tables[0].Rows.Count > 0)
                            {
                                LoadFromDataRow(result.Tables[0].Rows[0]);
                                TableLoaded = true;
                            }
                        }

                        // Reached when cenDef had no row or was skipped. If cenUsers has no row
                        // either, LoadSpecial covers two hard-coded tables, and any other table
                        // only produces an information log entry.
                        if (!TableLoaded)
                        {
                            result = dsColl.Get(VNDataStore.DataStoreType.cenUsers).ExecuteQuery(builder);
                            if (result.Tables[0].Rows.Count > 0)
                            {
                                LoadFromDataRow(result.Tables[0].Rows[0]);
                            }
                            else
                            {
                                if (!LoadSpecial(fld))
                                {
                                    MqEventLog.LogInformation("ChoiceTable not loaded with SQL " + builder + " in " + dsColl.Get(VNDataStore.DataStoreType.cenDef).DatabaseName +" or " + dsColl.Get(VNDataStore.DataStoreType.cenUsers).DatabaseName);
                                }
                            }
                        }

                        //Assign ID field, name field and where clause
                        if (this.SourceTableName != "")
                        {
                            // This has to run after LoadFromDataRow or LoadSpecial, because Load
                            // resets IDField, NameField and Where to their defaults. Only
                            // non-empty overrides from the field replace those defaults.
                            if (fld.ChoiceTable_IDField != "")
                            {
                                IDField = fld.ChoiceTable_IDField;
                            }

                            if (fld.ChoiceTable_NameField != "")
                            {
                                NameField = fld.ChoiceTable_NameField;
                            }

                            if (fld.ChoiceTable_Where != "")
                            {
                                Where = fld.ChoiceTable_Where;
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
            /// Load the choice table definition from a definition record.
            /// </summary>
            /// <param name="row"></param>
            internal void LoadFromDataRow(DataRow row)
            {
                // Maps one definition row onto Load. nType is cast straight to ChoiceTable.Type
                // and nLayout becomes Layout; a failure in any read is logged and the remaining
                // properties keep whatever they held.
                try
                {
                    Load(
                        MqCenUtils.IfNull(row[ChoiceTable.FLD_SRC_TBL_NAME]),
                        (VNDataStore.DataStoreType)MqCenUtils.IfNullL(row[ChoiceTable.FLD_DS_TYPE]),
                        VNDataRow.GetB(row, ChoiceTable.FLD_FILTER_CONTEXT),
                        VNDataRow.GetL(row, ChoiceTable.FLD_FILTER_PROJECT),
                        VNDataRow.GetB(row, ChoiceTable.FLD_CUSTOM_ORDER), (ChoiceTable.Type)VNDataRow.GetL(row, ChoiceTable.FLD_TYPE), VNDataRow.GetL(row, ChoiceTable.FLD_LAYOUT_ID));
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }
            }

            /// <summary>
            /// Definitions that are not stored in any database: tblDtsFields loads as
            /// Long_Dynamic_MCol and tblSLA as Short_Dynamic_1Col, both with FilterProject 0.
            /// Returns true only when the name matched one of the two.
            /// </summary>
            internal bool LoadSpecial(Field fld)
            {
                bool Loaded = false;

                if (fld.ChoiceTable == "tblDtsFields")
                {
                    Load(fld.ChoiceTable, fld.ChoiceTable_DSType, false, 0, false, Type.Long_Dynamic_MCol, 0);
                    Loaded = true;
                }

                if (fld.ChoiceTable == TBL_SLA)
                {
                    Load(fld.ChoiceTable, fld.ChoiceTable_DSType, false, 0, false, Type.Short_Dynamic_1Col, 0);
                    Loaded = true;
                }

                return Loaded;
            }

            /// <summary>
            /// Sets properties from all params
            /// </summary>
            /// <param name="sourceTableName">
            /// Source table name
            /// </param>
            /// <param name="dsType">
            /// DS type
            /// </param>
            /// <param name="filterContext">
            /// Filter context?
            /// </param>
            /// <param name="filterProject">
            /// Filter project ID
            /// </param>
            /// <param name="customOrder">
            /// Custom order?
            /// </param>
            internal void Load(string sourceTableName, VNDataStore.DataStoreType dsType, bool filterContext, int filterProject, bool customOrder, ChoiceTable.Type type, int layout)
            {
                // Every call resets IDField, NameField and Where, so callers that override them
                // must do so afterwards. If _dsColl is null, the Get call throws and is logged;
                // the properties assigned before it keep their new values but the store is left
                // unbound.
                try
                {
                    SourceTableName = sourceTableName;
                    DSType = dsType;
                    IDField = ChoiceTable.FLD_ID;
                    NameField = ChoiceTable.FLD_NAME;
                    Where = "";
                    FilterContext = filterContext;
                    FilterProject = filterProject;
                    CustomOrder = customOrder;
                    ListType = type;
                    Layout = layout;
                    _choicesDS = _dsColl.Get(DSType);
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }
            }

            /// <summary>
            /// Returns the name of the choice value with the given ID.
            /// </summary>
            /// <param name="valueID"></param>
            /// <returns></returns>
            public string GetName(int valueID)
            {
                // Returns an empty string when no choice has this ID. ValueExists(int) relies on
                // that, so a stored row whose name is empty also counts as missing.
                string name = "";
                ChoiceValue choice = GetChoice(valueID);
                if (choice != null)
                {
                    name = choice.Name;
                }
                return name;
            }

            /// <summary>
            /// Checks the cache by ID first; otherwise it selects the row with nID equal to valueID
            /// through _choicesDS, loads it into a new ChoiceValue and caches it. For example, a
            /// first call with 7 queries the database, and a second call with 7 is served from
            /// _choiceValues.
            /// </summary>
            public ChoiceValue GetChoice(int valueID)
            {
                ChoiceValue ret = null, tmp;
                if (!_choiceValues.Exists(c => c.ID == valueID))
                {
                    tmp = null;
                    SQLStatementBuilder builder = new SQLStatementBuilder();
                    builder.SelectAll(SourceTableName);
                    builder.AddEqualCondition(ChoiceTable.FLD_ID, valueID);
                    VNDataRow row = _choicesDS.GetRow(builder.GetSQL());
                    if (row != null)
                    {
                        tmp = new ChoiceValue();
                        tmp.Load(row);
                        _choiceValues.Add(tmp);
                    }
                    ret = tmp;
                }
                else
                {
                    ret = _choiceValues.First(c => c.ID == valueID);
                }
                return ret;
            }

            /// <summary>
            /// True when GetName returns a non-empty name for this ID.
            /// </summary>
            public bool ValueExists(int choiceID)
            {
                string name = GetName(choiceID);
                return name != "";
            }

            /// <summary>
            /// Ok, what we want to do on a Validate is make sure the
            /// value exists in our list. I mean it might be an id OR
            /// a display string. Let's see if we find one either way.
            /// </summary>
            /// <param name="valIDorName"></param>
            /// <param name="valueIsID"></param>
            /// <returns></returns>
            public bool IsValidValue(object valIDorName, out bool valueIsID)
            {
                // Null or empty input counts as valid, with valueIsID left false. A numeric string
                // is first tried as an ID, and if no row has that ID it is then tried as a name.
                // For example, "42" with no row whose nID is 42 but a row named "42" gives valid =
                // true and valueIsID = false.
                bool valueIsValid = true;
                valueIsID = false;
                if (!MqCenUtils.IsNullOrEmpty(valIDorName))
                {
                    // The value is turned into a string with MqCenUtils.IfNull, so int.TryParse
                    // and the name lookup below both work on that text.
                    string valName = MqCenUtils.IfNull(valIDorName);
                    int valID;
                    //Check if it is an ID
                    if (int.TryParse(valName, out valID))
                    {
                        if (!ValueExists(valID))
                        {
                            valueIsValid = false;
                        }
                        else
                        {
                            valueIsID = true;
                        }
                    }

                    //Check if it is a name
                    if (!valueIsID)
                    {
                        if (!ValueExists(valName))
                        {
                            valueIsValid = false;
                        }
                        else
                        {
                            valueIsValid = true;
                        }
                    }
                }
                return valueIsValid;
            }

            /// <summary>
            /// True when GetID finds a row whose tName equals the given name exactly.
            /// </summary>
            public bool ValueExists(string choiceName)
            {
                int value = GetID(choiceName);
                return value != ID_NotFound;
            }

            /// <summary>
            /// Returns ID_NotFound when the name is blank, has no row, or the lookup throws. Blank
            /// names never reach the database, because GetChoice(string) returns null for them.
            /// </summary>
            public int GetID(string sChoiceName)
            {
                int value = ID_NotFound;
                try
                {
                    ChoiceValue ch = GetChoice(sChoiceName);
                    if (ch != null)
                    {
                        value = ch.ID;
                    }
                }
                catch (System.Exception ex)
                {
                    // The stack is captured here in the catch block, so the log shows which caller
                    // asked for the missing name.
                    System.Diagnostics.StackTrace s = new System.Diagnostics.StackTrace();
                    MqEventLog.LogError("ChoiceTable.GetID, choice: " + sChoiceName + ", Table: " + SourceTableName + ", DB:" + this._choicesDS.DatabaseFullName + "\nStack:" + s);
                    MqEventLog.LogError(ex);
                }

                return value;
            }

            /// <summary>
            /// Returns ID_NotFound both when there is no choice and when its DependentValue is 0.
            /// </summary>
            public int GetDependentValueID(int valueID)
            {
                int value = ID_NotFound;
                ChoiceValue ch = GetChoice(valueID);
                if (ch != null && ch.DependentValue != 0)
                {
                    value = ch.DependentValue;
                }
                return value;
            }

            /// <summary>
            /// Unlike the int overload, this one returns DependentValue even when it is 0;
            /// ID_NotFound comes back only when no choice has this name. Every call also writes an
            /// information log entry.
            /// </summary>
            public int GetDependentValueID(string name)
            {
                int value = ID_NotFound;
                ChoiceValue ch = GetChoice(name);
                if (ch != null)
                {
                    value = ch.DependentValue;
                }
                MqEventLog.LogInformation("Value Name:" + name + ", found dependent value:" + value + ", for choice table: " + this.Caption);
                return value;
            }

            /// <summary>
            /// Reads one column, named by the caller, from the row whose tName matches, and
            /// Execute_GetID turns the result into an int. Blank arguments return ID_NotFound
            /// without any query.
            /// </summary>
            public int GetAnyValueFromName(string nameToMatch, string getTheValueFromFieldName)
            {
                int value = ID_NotFound;
                if (!string.IsNullOrWhiteSpace(nameToMatch) && !string.IsNullOrWhiteSpace(getTheValueFromFieldName))
                {
                    SQLStatementBuilder builder = new SQLStatementBuilder();
                    builder.Select(getTheValueFromFieldName, SourceTableName);
                    builder.AddEqualCondition(ChoiceTable.FLD_NAME, nameToMatch);
                    value = _choicesDS.Execute_GetID(builder.GetSQL());
                }
                return value;
            }

            /// <summary>
            /// Add a list of names to the choice table that don't yet exist
            /// </summary>
            /// <param name="newChoiceNames"></param>
            public void AddChoicesToDB(IEnumerable<string> newChoiceNames, bool timeStampUpdates = false)
            {
                // Each name is looked up with GetChoice(string), which caches any hit. Names that
                // are missing are inserted with an allocated ID; names that exist only get their
                // import timestamp set when timeStampUpdates is true.
                foreach (string ch in newChoiceNames)
                {
                    ChoiceValue val = GetChoice(ch);
                    if (val == null)
                    {
                        AddChoiceToDB(ch);
                    }
                    else if (timeStampUpdates)
                    {
                        val.SetImportedTS(this);
                    }
                }
            }

            /// <summary>
            /// Returns the ID after the insert attempt. For a new name with a highest nID of 10,
            /// this returns 11. If the name already exists or the store is null, the value stays
            /// Take_Next_ID, because the existing row's ID is never read back.
            /// </summary>
            public int AddChoiceToDB(string newChoiceName)
            {
                ChoiceValue newChoice = new ChoiceValue();
                newChoice.ID = Take_Next_ID;
                newChoice.Name = newChoiceName;
                AddChoiceToDB(newChoice);
                return newChoice.ID;
            }

            public bool AddChoiceToDB(ChoiceValue newChoice)
            {
                return AddChoiceToDB(newChoice, null);
            }

            /// <summary>
            /// Inserts one row unless its name (for allocated IDs) or its explicit ID is already
            /// present. Returns true whenever the store is available and no exception occurs,
            /// including when the insert is skipped because the row exists.
            /// </summary>
            public bool AddChoiceToDB(ChoiceValue newChoice, SQLStatementBuilder additionalInsertFields)
            {
                bool ret = false;
                try
                {
                    if (ChoicesDataStore == null)
                    {
                        MqEventLog.LogWarning("AddChoiceToDB " + newChoice.Name + " to " + SourceTableName + " - DataStore is null");
                    }
                    else
                    {
                        MqEventLog.LogInformation("ChoiceTable.AddToDB, Adding a new choice record ID:" + newChoice.ID + ", Name:" + newChoice.Name + ", to table: " + this.SourceTableName + " in db:" + ChoicesDataStore.DatabaseName, MqEventLog.EventLogLevel.HighlightInfo);
                        // Trimming changes the caller's object, so both the duplicate check and
                        // the stored name use the trimmed text.
                        newChoice.Name = newChoice.Name.Trim();
                        bool nameAlreadyExists = false;

                        // An ID of 0 is treated like Take_Next_ID. An existing row with the same
                        // name prevents the insert; otherwise the new ID becomes the highest nID
                        // plus one, so with nIDs 1 to 10 the choice gets 11.
                        if (newChoice.ID == Take_Next_ID || newChoice.ID == 0)
                        {
                            if (Table.RecordExists(FLD_NAME, newChoice.Name))
                            {
                                //We have a match with the name. The existing record is kept.
                                nameAlreadyExists = true;

                            }
                            else
                            {
                                nameAlreadyExists = false;
                                newChoice.ID = Table.GetMax(ChoiceTable.FLD_ID) + 1;
                            }
                        }

                        // Callers that supply an explicit ID get only an ID check here, so a row
                        // with the same name but a different ID can still be inserted.
                        if (!nameAlreadyExists && !Table.RecordExists(newChoice.ID, ChoiceTable.FLD_ID))
                        {
                            SQLStatementBuilder builder;
                            // A builder passed in by the caller becomes the insert builder itself;
                            // Start_Insert and the fields below are then applied to it.
                            if (additionalInsertFields == null)
                            {
                                builder = new SQLStatementBuilder();
                            }
                            else
                            {
                                builder = additionalInsertFields;
                            }

                            builder.Start_Insert(SourceTableName);
                            builder.AddInsertField(ChoiceTable.FLD_ID, newChoice.ID);
                            builder.AddInsertField(ChoiceTable.FLD_NAME, newChoice.Name);

                            // nChoiceID is filled only on tables that have that column. A CustomID
                            // of 0 gets the highest nChoiceID plus one (highest 20 gives 21), and
                            // this is written back into the caller's object.
                            if (Table.FieldExists("nChoiceID"))
                            {
                                //Fill in custom ID automatically, if it needs to be programatically taken. Only UI admin pages and imports should advance the user selected ID.
                                if (newChoice.CustomID == 0)
                                {
                                    newChoice.CustomID = Table.GetMax("nChoiceID") + 1;
                                }
                                builder.AddInsertField("nChoiceID", newChoice.CustomID);
                            }

                            // The dependent link is stored only when it is set, is not the
                            // ID_NotFound sentinel, and the column has been created, for example
                            // by CreateDependentValueColumnInTable.
                            if (newChoice.DependentValue != 0 && newChoice.DependentValue != ID_NotFound && Table.FieldExists("nDependentFieldID"))
                            {
                                builder.AddInsertField("nDependentFieldID", newChoice.DependentValue);
                            }

                            builder.FinishInsert();
                            ChoicesDataStore.ExecuteScalar(builder);
                        }
                        else
                        {
                            MqEventLog.LogInformation("ChoiceTable.AddToDB, The choice record ID:" + newChoice.ID + " already exists in table: " + this.SourceTableName + ", db:" + ChoicesDataStore.DatabaseName, MqEventLog.EventLogLevel.HighlightInfo);
                        }
                        // Also reached when the insert was skipped, so a true result does not mean
                        // a new row was written.
                        ret = true;
                    }
                }
                catch (System.Exception ex)
                {
                    MqEventLog.LogError(ex);
                }

                return ret;
            }

            /// <summary>
            /// Loads the target through GetChoice (cache first) and hands the change to
            /// ChoiceValue.Update with this table. The method returns true even when no choice has
            /// that ID.
            /// </summary>
            public bool UpdateChoice(int choiceIDToUpdate, ChoiceValue newChoice)
            {
                ChoiceValue valueToUpdate = GetChoice(choiceIDToUpdate);
                if (valueToUpdate != null)
                {
                    valueToUpdate.Update(newChoice, this);
                }

                return true;
            }

            /// <summary>
            /// Builds a ChoiceValue that carries only the new name and passes it to the overload
            /// above.
            /// </summary>
            public bool UpdateChoice(int choiceIDToUpdate, string newChoiceName)
            {
                ChoiceValue newChoice = new ChoiceValue();
                newChoice.Name = newChoiceName;
                return UpdateChoice(choiceIDToUpdate, newChoice);
            }

            /// <summary>
            /// Rows are deleted by nID only; cached entries for the removed ID go too.
            /// </summary>
            public void RemoveChoice(int choiceIDToRemove)
            {
                SQLStatementBuilder builder = new SQLStatementBuilder();
                builder.Start_Delete(SourceTableName);
                builder.AddEqualCondition(ChoiceTable.FLD_ID, choiceIDToRemove);
                // The delete goes through the lazily resolved ChoicesDataStore before the cache is
                // pruned.
                ChoicesDataStore.ExecuteNonQuery(builder);
                _choiceValues.RemoveAll(c => c.ID == choiceIDToRemove);
            }

            /// <summary>
            /// When the definition table exists in defDatastore, this inserts a full definition row
            /// if the name/type key is absent and otherwise updates the row in place. nType and
            /// nLayout are written only where those columns exist.
            /// </summary>
            public void RegisterInDB(VNDataStore defDatastore)
            {
                try
                {
                    DBTable dts_tables = new DBTable(defDatastore, ChoiceTable.TBL_DTS_FIELD_VALUE_TABLES);
                    if (dts_tables.Exists())
                    {
                        if (!VNSystemRelationshipObject.ExistsInDB(TBL_DTS_FIELD_VALUE_TABLES, FLD_DS_TYPE, ((int)DSType), FLD_SRC_TBL_NAME, this.SourceTableName, defDatastore))
                        {
                            //Add this ChoiceTable to DB
                            SQLStatementBuilder builder = new SQLStatementBuilder();
                            builder.Start_Insert(ChoiceTable.TBL_DTS_FIELD_VALUE_TABLES);
                            builder.AddInsertField(FLD_SRC_TBL_NAME, this.SourceTableName);
                            builder.AddInsertField(FLD_DS_TYPE, ((int)DSType));
                            // The definition row's nID comes from the ID inherited from
                            // ChoiceTableDef, and tName repeats the source table name.
                            builder.AddInsertField(FLD_ID, this.ID);
                            builder.AddInsertField(FLD_NAME, this.SourceTableName);
                            builder.AddInsertField(FLD_CAPTION, this.Caption);
                            builder.AddInsertField(FLD_CUSTOM_ORDER, this.CustomOrder);
                            builder.AddInsertField(FLD_EDITABLE, this.Editable);
                            builder.AddInsertField(FLD_FILTER_CONTEXT, this.FilterContext);
                            builder.AddInsertField(FLD_FILTER_PROJECT, this.FilterProject);
                            if (dts_tables.FieldExists(ChoiceTable.FLD_TYPE))
                            {
                                builder.AddInsertField(ChoiceTable.FLD_TYPE, ((int)this.ListType));
                            }
                            if (dts_tables.FieldExists(ChoiceTable.FLD_LAYOUT_ID))
                            {
                                builder.AddInsertField(FLD_LAYOUT_ID, this.Layout);
                            }
                            builder.FinishInsert();
                            MqEventLog.LogInformation("ChoiceTable.AddToDB, Adding definition of choice table. SQL:" + builder + " in " + defDatastore.DatabaseName, MqEventLog.EventLogLevel.DetailedInfo);
                            defDatastore.ExecuteNonQuery(builder);
                        }
                        else
                        {
                            //NOTE: you cannot update PRIMARY keys, so you must delete them and reinsert the record
                            SQLStatementBuilder builder = new SQLStatementBuilder();
                            builder.Start_Update(ChoiceTable.TBL_DTS_FIELD_VALUE_TABLES);
                            bool somethingToUpdate = false;
                            // Each setting is written on update only when it is set: Caption
                            // non-empty, FilterContext true, FilterProject above 0, ListType above
                            // Unknown, Layout above 0. So for example a stored FilterContext of
                            // true is never set back to false by this path.
                            if (!string.IsNullOrEmpty(SourceTableName))
                            {
                                builder.AddUpdateSet(FLD_NAME, SourceTableName);
                                somethingToUpdate = true;
                            }

                            if (!string.IsNullOrEmpty(Caption))
                            {
                                builder.AddUpdateSet(FLD_CAPTION, Caption);
                                somethingToUpdate = true;
                            }
                            if (FilterContext == true)
                            {
                                builder.AddUpdateSet(FLD_FILTER_CONTEXT, FilterContext);
                                somethingToUpdate = true;
                            }
                            if (FilterProject > 0)
                            {
                                builder.AddUpdateSet(FLD_FILTER_PROJECT, FilterProject);
                                somethingToUpdate = true;
                            }
                            if (this.ListType > ChoiceTable.Type.Unknown && dts_tables.FieldExists(ChoiceTable.FLD_TYPE))
                            {
                                builder.AddUpdateSet(ChoiceTable.FLD_TYPE, ((int)this.ListType));
                                somethingToUpdate = true;
                            }
                            if (this.Layout > 0 && dts_tables.FieldExists(ChoiceTable.FLD_LAYOUT_ID))
                            {
                                builder.AddUpdateSet(ChoiceTable.FLD_LAYOUT_ID, this.Layout);
                                somethingToUpdate = true;
                            }

                            // The key conditions are added only when at least one SET exists, so
                            // when there is nothing to change, no UPDATE statement is run.
                            if (somethingToUpdate)
                            {
                                builder.AddEqualCondition(FLD_SRC_TBL_NAME, this.SourceTableName);
                                builder.AddEqualCondition(FLD_DS_TYPE, ((int)DSType));
                                MqEventLog.LogInformation("ChoiceTable.AddToDB, Updating definition of choice table. SQL:" + builder + " in " + defDatastore.DatabaseName, MqEventLog.EventLogLevel.DetailedInfo);
                                defDatastore.ExecuteNonQuery(builder);
                            }
                        }
                    }
                    else
                    {
                        // A missing definition table is only logged at DetailedInfo level, and the
                        // table stays unregistered.
                        MqEventLog.LogWarning("ChoiceTable.RegisterInDB, Table " + ChoiceTable.TBL_DTS_FIELD_VALUE_TABLES + " doesn't exist in " + defDatastore.DatabaseName + " when registering " + this.SourceTableName + " (" + this.DSType + ")", MqEventLog.EventLogLevel.DetailedInfo);
                    }
                }
                catch (System.Exception ex)
                {
                    MqEventLog.LogError(ex);

                }
            }

            /// <summary>
            /// Creates the source table with nID as a clustered primary key, nullable nChoiceID and
            /// a varchar(255) tName when the table is absent. The store is then adopted as
            /// ChoicesDataStore in every case, including when it is null.
            /// </summary>
            public void CreateInDB(VNDataStore dsToCreateIn)
            {
                try
                {
                    if (dsToCreateIn != null)
                    {
                        if (!(dsToCreateIn.GetTable(SourceTableName)).Exists())
                        {
                            // Doubling each ] keeps the name inside the T-SQL [ ] identifier
                            // quoting, for example a]b becomes [a]]b]. A null name becomes empty.
                            string safeTableName = (SourceTableName ?? "").Replace("]", "]]");
                            string sql = "CREATE TABLE [" + safeTableName + "](" +
                                              " [nID][int] NOT NULL, " +
                                              " [nChoiceID] [int] NULL," +
                                              " [tName] [varchar] (255) NULL," +
                                              " CONSTRAINT[PK_" + safeTableName + "] PRIMARY KEY CLUSTERED ([nID] ASC)" +
                                              " )";
                            dsToCreateIn.ExecuteNonQuery(sql, 0);
                            MqEventLog.LogInformation("ChoiceTable.CreateInDB, Created a new choice table:" + SourceTableName + " in " + dsToCreateIn.DatabaseFullName);
                        }
                        else
                        {
                            MqEventLog.LogInformation("ChoiceTable.CreateInDB, The choice table:" + SourceTableName + " already exists");
                        }
                    }
                    // The assignment sits outside the null check, so a null argument clears the
                    // store. It also does not reset the cached Table helper, which keeps whichever
                    // store it was built with.
                    ChoicesDataStore = dsToCreateIn;
                }
                catch (System.Exception ex)
                {
                    MqEventLog.LogError(ex);
                }
            }

            /// <summary>
            /// Queries the source table directly every time, and maxResults is passed straight to
            /// SelectAll. Rows are sorted by nChoiceID when CustomOrder is set and by NameField
            /// otherwise. The results are fresh objects and are not added to the cache.
            /// </summary>
            public List<ChoiceValue> GetChoices(int maxResults = 0)
            {
                List<ChoiceValue> list = new List<ChoiceValue>();
                SQLStatementBuilder builder = new SQLStatementBuilder();
                builder.SelectAll(SourceTableName, maxResults);

                if (CustomOrder)
                {
                    builder.Sort("nChoiceID");
                }
                else
                {
                    builder.Sort(NameField);
                }
                DataSet results = ChoicesDataStore.ExecuteQuery(builder);

                foreach (DataRow row in results.Tables[0].Rows)
                {
                    VNDataRow vrow = new VNDataRow(row);
                    ChoiceValue choice = new ChoiceValue();
                    choice.Load(vrow);

                    // When several rows share an ID, only the first in sort order is kept.
                    if (!list.Exists(x => x.ID == choice.ID))
                    {
                        list.Add(choice);
                    }
                }

                return list;
            }

            public void SetListType(Type listType)
            {
                SetListType(listType, 0, 0);
            }

            /// <summary>
            /// Does nothing but log when _dsColl is unset, which is the case for tables made by
            /// CreateAndRegister. Layout and FilterProject change only when layoutID is above 0.
            /// Because RegisterInDB writes ListType only when it is above Unknown, setting Unknown
            /// does not change a stored value.
            /// </summary>
            public void SetListType(Type listType, int layoutID, int layoutProjID)
            {
                if (_dsColl != null)
                {
                    this.ListType = listType;
                    if (layoutID > 0)
                    {
                        this.Layout = layoutID;
                        this.FilterProject = layoutProjID;
                    }
                    // The choice store is passed in as the definition store, so the definition row
                    // is read from and written to the same store that holds the choices.
                    this.RegisterInDB(this.ChoicesDataStore);
                }
                else
                {
                    MqEventLog.LogWarning("ChoiceTable.SetListType _dsColl isn't set");
                }
            }

            /// <summary>
            /// Each enum member becomes a row whose nID is its numeric value and whose name has
            /// underscores turned into spaces. Rows whose ID already exists are skipped. A member
            /// with value 0 goes through allocation instead, so, for example, Unknown = 0 is
            /// skipped if the name exists and otherwise stored under the highest nID plus one.
            /// </summary>
            public void UpdateFromEnum(System.Type type)
            {
                foreach (int i in Enum.GetValues(type))
                {
                    ChoiceValue c = new ChoiceValue();
                    c.ID = i;
                    c.Name = ConvertEnumToName(type, i);
                    AddChoiceToDB(c);
                }
            }

            /// <summary>
            /// Tries an exact name first. If that fails, it searches columns prefixed Alias_ and
            /// then columns prefixed Import_Alias_, where 0 and ID_NotFound both mean no match, and
            /// maps a hit back to its stored name. The result is an empty string when nothing
            /// matches. The out ID is GetID's result, or the last alias search result, which can be
            /// 0.
            /// </summary>
            public string FirstNameFromAlias(string nameOrAliasToSearch, out int validFoundChoiceID)
            {
                string validName = "";
                validFoundChoiceID = GetID(nameOrAliasToSearch);
                if (!string.IsNullOrWhiteSpace(nameOrAliasToSearch))
                {
                    if (validFoundChoiceID == ID_NotFound)
                    {
                        validFoundChoiceID = this.Table.FirstMatchInFields(nameOrAliasToSearch, ChoiceTable.FLD_ALIAS_PREFIX, this.IDField, false);
                        if (validFoundChoiceID == 0 || validFoundChoiceID == ID_NotFound)
                        {
                            validFoundChoiceID = this.Table.FirstMatchInFields(nameOrAliasToSearch, "Import_Alias_", this.IDField, false);
                        }

                        if (validFoundChoiceID != 0 && validFoundChoiceID != ID_NotFound)
                        {
                            validName = this.GetName(validFoundChoiceID);
                        }
                    }
                    else
                    {
                        validName = nameOrAliasToSearch;
                    }
                }

                // Logged on every call, including when the input was blank.
                MqEventLog.LogInformation("Checked if the name [" + nameOrAliasToSearch + "] is an alias of a choice value.\nResult: " + validName);
                return validName;
            }

            /// <summary>
            /// The DBTable is built once, from ChoicesDataStore and SourceTableName as they are on
            /// first access, and is not rebuilt if either changes later.
            /// </summary>
            public DBTable Table
            {
                get
                {
                    
                    if (_dbTable == null)
                    {
                        _dbTable = new DBTable(ChoicesDataStore, SourceTableName);
                    }

                    return _dbTable;
                }
            }

            /// <summary>
            /// Note this function doesn't return a name. It returns a choice value where there is one with a nID of closest user ID.
            /// For example, if IDs are 1,3 and 4.. and you pass in 2, we will give you back the ID 1 choice, which seems most reasonable.
            /// </summary>
            /// <param name="customIDToSearch"></param>
            /// <returns></returns>
            public ChoiceValue FindBestMatchCustomID(int customIDToSearch)
            {
                // Works on nChoiceID (CustomID), not nID. The checks run in this order: an exact
                // match, a cached choice whose CustomID is one less, the largest nChoiceID below
                // the target, then the smallest above it. With nChoiceIDs 1, 3 and 4, searching 10
                // gives 4 and searching 0 gives 1. Rows found here are not cached.
                ChoiceValue ret = null;
                try
                {
                    ret = GetFromCustomID(customIDToSearch);

                    if (ret == null)
                    {
                        // This cache shortcut only looks for exactly one below the target; wider
                        // gaps are handled by the queries that follow.
                        if (_choiceValues.Exists(c => c.CustomID == customIDToSearch - 1))
                        {
                            ret = _choiceValues.First(c => c.CustomID == customIDToSearch - 1);
                        }
                    }

                    if (ret == null)
                    {
                        ChoiceValue tmp = null;
                        SQLStatementBuilder builder = new SQLStatementBuilder();
                        // Limited to one row and sorted descending, so the row with the nearest
                        // lower nChoiceID is returned.
                        builder.SelectAll(SourceTableName, 1);
                        builder.AddLTCondition("nChoiceID", customIDToSearch);
                        builder.Sort("nChoiceID", OrderDirection.Descending);
                        VNDataRow row = _choicesDS.GetRow(builder.GetSQL());
                        if (row != null)
                        {
                            tmp = new ChoiceValue();
                            tmp.Load(row);
                        }
                        ret = tmp;
                    }

                    if (ret == null)
                    {
                        ChoiceValue tmp = null;
                        SQLStatementBuilder builder = new SQLStatementBuilder();
                        // Reached only when nothing lies below the target; sorted ascending, the
                        // single row is the nearest higher nChoiceID.
                        builder.SelectAll(SourceTableName, 1);
                        builder.AddGTCondition("nChoiceID", customIDToSearch);
                        builder.Sort("nChoiceID");
                        VNDataRow row = _choicesDS.GetRow(builder.GetSQL());
                        if (row != null)
                        {
                            tmp = new ChoiceValue();
                            tmp.Load(row);
                        }
                        ret = tmp;
                    }

                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }

                return ret;
            }

            public ChoiceValue GetFromCustomID(int customIDToSearch)
            {
                // Checks the cache by CustomID, otherwise selects the row whose nChoiceID matches.
                // Unlike GetChoice, a row found here is not added to the cache, and a failure is
                // logged and returns null.
                ChoiceValue ret = null;
                try
                {
                    if (!_choiceValues.Exists(c => c.CustomID == customIDToSearch))
                    {
                        ChoiceValue tmp = null;
                        SQLStatementBuilder builder = new SQLStatementBuilder();
                        builder.SelectAll(SourceTableName);
                        builder.AddEqualCondition("nChoiceID", customIDToSearch);
                        VNDataRow row = _choicesDS.GetRow(builder.GetSQL());
                        if (row != null)
                        {
                            tmp = new ChoiceValue();
                            tmp.Load(row);
                        }
                        ret = tmp;
                    }
                    else
                    {
                        ret = _choiceValues.First(c => c.CustomID == customIDToSearch);
                    }

                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }

                return ret;
            }

            public ChoiceValue GetChoice(string name)
            {
                // Blank or whitespace names return null without a query. The cache check uses
                // exact, case-sensitive C# string equality, and a row found in the database is
                // cached for later name and ID lookups.
                ChoiceValue ret = null;
                try
                {
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        if (!_choiceValues.Exists(c => c.Name == name))
                        {
                            ChoiceValue tmp = null;
                            SQLStatementBuilder builder = new SQLStatementBuilder();
                            builder.SelectAll(SourceTableName);
                            builder.AddEqualCondition(ChoiceTable.FLD_NAME, name);
                            VNDataRow row = _choicesDS.GetRow(builder.GetSQL());
                            if (row != null)
                            {
                                tmp = new ChoiceValue();
                                tmp.Load(row);
                                _choiceValues.Add(tmp);
                            }
                            ret = tmp;
                        }
                        else
                        {
                            ret = _choiceValues.First(c => c.Name == name);
                        }
                    }

                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }

                return ret;
            }

            /// <summary>
            /// Copies the definition properties but not Layout, the default choices, IDField,
            /// NameField or the store, which is why CreateAndRegister sets the column names itself.
            /// </summary>
            public void CopyFrom(ChoiceTableDef tableDef)
            {
                ID = tableDef.ID;
                SourceTableName = tableDef.SourceTableName;
                DSType = tableDef.DSType;
                Caption = tableDef.Caption;
                CustomOrder = tableDef.CustomOrder;
                Editable = tableDef.Editable;
                FilterContext = tableDef.FilterContext;
                FilterProject = tableDef.FilterProject;
                ListType = tableDef.ListType;
            }

            public static ChoiceTable CreateAndRegister(ChoiceTableDef tblDef, VNDataStoreCollection dataStores)
            {
                // The order matters. CreateInDB must run before RegisterInDB and AddChoicesToDB,
                // because it is what sets ChoicesDataStore; this instance has no _dsColl, so the
                // getter could not resolve a store on its own. Defaults from names are added
                // before defaults from the enum.
                ChoiceTable tbl = new ChoiceTable();
                try
                {
                    tbl.CopyFrom(tblDef);
                    tbl.IDField = ChoiceTable.FLD_ID;
                    tbl.NameField = ChoiceTable.FLD_NAME;
                    tbl.CreateInDB(dataStores.Get(tblDef.DSType));
                    tbl.RegisterInDB(dataStores.Get(tblDef.DSType));

                    //Any default choice values?
                    if (tblDef.DefaultChoices != null)
                    {
                        tbl.AddChoicesToDB(tblDef.DefaultChoices, false);
                    }

                    if (tblDef.DefaultChoicesEnum != null)
                    {
                        tbl.UpdateFromEnum(tblDef.DefaultChoicesEnum);
                    }
                }
                catch (System.Exception ex)
                {
                    MqEventLog.LogError(ex);
                }

                return tbl;
            }

            /// <summary>
            /// Creates the dependent value column and registers the dependent table if necessary as a dependent of this choice table.
            /// Note that the dependent value gets set by the defined choice values (allowing for different per choice).
            /// </summary>
            /// <param name="dependentTable"></param>
            public void CreateDependentValueColumnInTable(string dependentTable)
            {
                // Adds a numeric nDependentFieldID column with Table.AddField; AddChoiceToDB
                // writes a dependent value only once this column exists.
                Table.AddField("nDependentFieldID", DataType.Number, 0, "");
                this.RegisterDependentTable(dependentTable);
            }

            private void RegisterDependentTable(string dependentTable)
            {
                try
                {
                    // The store for DSType is used as the definition store. Only an existing
                    // definition row is updated; if none exists, nothing is inserted and nothing
                    // is logged.
                    VNDataStore defDS = _dsColl.Get(DSType);
                    DBTable dts_tables = new DBTable(defDS, ChoiceTable.TBL_DTS_FIELD_VALUE_TABLES);
                    if (dts_tables.Exists())
                    {
                        if (VNSystemRelationshipObject.ExistsInDB(TBL_DTS_FIELD_VALUE_TABLES, FLD_DS_TYPE, ((int)DSType), FLD_SRC_TBL_NAME, this.SourceTableName, defDS))
                        {
                            //NOTE: you cannot update PRIMARY keys, so you must delete them and reinsert the record
                            SQLStatementBuilder builder = new SQLStatementBuilder();
                            builder.Start_Update(ChoiceTable.TBL_DTS_FIELD_VALUE_TABLES);
                            builder.AddUpdateSet(FLD_DEPENDENT_TABLE, dependentTable);
                            builder.AddEqualCondition(FLD_SRC_TBL_NAME, this.SourceTableName);
                            builder.AddEqualCondition(FLD_DS_TYPE, ((int)DSType));
                            MqEventLog.LogInformation("ChoiceTable.AddToDB, Updating definition of choice table. SQL:" + builder + " in " + defDS.DatabaseName, MqEventLog.EventLogLevel.DetailedInfo);
                            defDS.ExecuteNonQuery(builder);
                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning("ChoiceTable.RegisterInDB, Table " + ChoiceTable.TBL_DTS_FIELD_VALUE_TABLES + " doesn't exist in " + defDS.DatabaseName + " when registering " + this.SourceTableName + " (" + this.DSType + ")", MqEventLog.EventLogLevel.DetailedInfo);
                    }
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }
            }

            public static string ConvertEnumToName(object enumObject)
            {
                System.Type type = enumObject.GetType();
                // Unboxes the enum to int and defers to the overload below.
                return ConvertEnumToName(type, (int)enumObject);
            }

            public static string ConvertEnumToName(System.Type enumType, int enumValue)
            {
                // Underscores become spaces, so Short_Static_1Col gives "Short Static 1Col". For a
                // value not defined in the enum, Enum.GetName returns null and the Replace call
                // throws.
                return Enum.GetName(enumType, enumValue).Replace('_', ' ');
            }

            public DateTime GetLatestImportedTS()
            {
                // Reads the single newest Last_Imported_Date from the source table, so that column
                // must exist. The scalar result goes through MqCenUtils.IfNullDate, whose result
                // replaces the starting MinValue.
                DateTime latestTS = DateTime.MinValue;
                SQLStatementBuilder builder = new SQLStatementBuilder();
                builder.Select("Last_Imported_Date", SourceTableName, 1);
                builder.Sort("Last_Imported_Date", OrderDirection.Descending);
                latestTS = MqCenUtils.IfNullDate(ChoicesDataStore.ExecuteScalar(builder));
                return latestTS;
            }
        }

    }
