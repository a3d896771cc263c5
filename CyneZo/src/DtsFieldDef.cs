/*
 * Describes one field of a data table: its column, captions, data type, bound control, choice
 * table and how its table joins a main table. A definition is filled by copying a Field or
 * DeclaredDtsField, or by reading a DataRow whose columns are named in FieldNames. ToString writes
 * it out as a query string keyed by the FLD_ID_* numbers. Several setters also fill related
 * values: ID fills the bound control name, Caption fills the label caption, and SingleChoice sets
 * the size. Because of this, the order in which properties are assigned changes the result.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using MqUtilsNET; //VNString

namespace CyneZo
{
	public class DtsFieldDef
	{
        #region Consts

        /// <summary>
        /// Numeric keys used by ToString for each property; a value appears in the output under its
        /// number, such as 4 for Name.
        /// </summary>
        public const int FLD_ID_ID = 1;
		public const int FLD_ID_TABLE_NAME = 2;
		public const int FLD_ID_TABLE_DS_TYPE = 3;
		public const int FLD_ID_NAME = 4;
		public const int FLD_ID_CAPTION = 8;

        public const int FLD_ID_DATA_VIEW_ID = 5;
		public const int FLD_ID_DATA_TYPE = 6;
		public const int FLD_ID_DATA_SIZE = 7;
		public const int FLD_ID_CHOICE_ORDER = 9;
		public const int FLD_ID_REQUIRED = 10;
		public const int FLD_ID_VALUE_TABLE = 11;
		public const int FLD_ID_VALUE_TABLE_DS_TYPE = 12;
		public const int FLD_ID_ENABLED = 13;
		public const int FLD_ID_KEEP_HISTORY = 14;
		public const int FLD_ID_CAN_QUERY_BY = 15;
		public const int FLD_ID_EDITABLE = 17;
		public const int FLD_ID_VISIBLE = 18;
		public const int FLD_ID_RELATED_FIELD = 19;
		public const int FLD_ID_LABEL_CAPTION = 20;
		public const int FLD_ID_ALIAS_SOURCE_TABLE = 21;
		public const int FLD_ID_BOUND_CTRL = 22;
		public const int FLD_ID_TAB_ID = 23;
		public const int FLD_ID_WHERE = 24;
		public const int FLD_ID_INC_IN_DEF_RPTS = 25;
		public const int FLD_ID_REL_TYPE = 26;
		public const int FLD_ID_CONTAINER_TYPE = 27;
		public const int FLD_ID_CONTROL_TYPE = 28;
		public const int FLD_ID_VALUE_TABLE_ID_FIELD = 29;
		public const int FLD_ID_VALUE_TABLE_NAME_FIELD = 30;
		public const int FLD_ID_GID = 31;
		public const int FLD_ID_MASK = 32;
		public const int FLD_ID_TOOLTIP = 33;

		/// <summary>
		/// Separates the main-table field from the field of this field's own table inside
		/// AliasSourceTable, as read by GetJoinWithMainTable.
		/// </summary>
		public const char JOIN_FIELDS_DELIMITER = ';';

		public const string FIELD_DELIMITER = "&";
		public const string VALUE_DELIMITER = "=";

        #endregion Consts

		/// <summary>
		/// Column names of the field definition rows read by LoadFromDatarow. FLD_ID and FLD_NAME
		/// also serve as the default ID and name columns of a choice table and as the default join
		/// field.
		/// </summary>
		public class FieldNames
        {
			#region FieldNames
			public const string FLD_ID = "nID";
			public const string FLD_TABLE_NAME = "tTableName";
			public const string FLD_TABLE_DS_TYPE = "nTableDSType";
			public const string FLD_NAME = "tName";
			public const string FLD_DATA_VIEW_ID = "nDataViewID";
			public const string FLD_DATA_TYPE = "nDataType";
			public const string FLD_DATA_SIZE = "nDataSize";
			public const string FLD_CAPTION = "tCaption";
			public const string FLD_CHOICE_ORDER = "fChoiceOrder";
			public const string FLD_REQUIRED = "fRequired";
			public const string FLD_VALUE_TABLE = "tFieldValuesTable";
			public const string FLD_VALUE_TABLE_DS_TYPE = "nValueTableDSType";
			public const string FLD_ENABLED = "fEnabled";
			public const string FLD_KEEP_HISTORY = "fKeepHistory";
			public const string FLD_CAN_QUERY_BY = "fCanQueryBy";
			public const string FLD_EDITABLE = "fEditable";
			public const string FLD_VISIBLE = "fVisible";
			public const string FLD_RELATED_FIELD = "nRelatedField";
			public const string FLD_LABEL_CAPTION = "tLabelCaption";
			public const string FLD_ALIAS_SOURCE_TABLE = "tAliasSourceTable";
			public const string FLD_BOUND_CTRL = "tBoundControlName";
			public const string FLD_TAB_ID = "nDestinationTabID";
			public const string FLD_WHERE = "tWhere";
			public const string FLD_INC_IN_DEF_RPTS = "fIncludeInDefaultReports";
			public const string FLD_REL_TYPE = "nRelationshipType";
			public const string FLD_CONTAINER_TYPE = "nContainerType";
			public const string FLD_CONTROL_TYPE = "nControlType";
			public const string FLD_VALUE_TABLE_ID_FIELD = "tValueTableIDFld";
			public const string FLD_VALUE_TABLE_NAME_FIELD = "tValueTableNameFld";
			/// <summary>
			/// GID is read from this column; when its value is empty, LoadFromDatarow uses the
			/// caption instead.
			/// </summary>
			public const string FLD_GID = "tOrigCaption";
			#endregion
		}

		public enum JSONPropertyMapping
		{
			/// <summary>The field's column name.</summary>
			PropName = 4,
			ID = 1,
			GID = 2,
			Caption = 3

		}
		public enum ControlTypeEnum
		{
			Number = 1,
			Text = 2,
			YesNo = 3,
			ReadOnlyDiv = 5
		}

		private string _boundControlName;
		private string _caption;
		private int _dataSize;
		private DataType _dataType;
		private int _ID;

		public string AliasSourceTable;
		public bool CanQueryBy;
		public int ContainerType;
		public int ControlType;
		/// <summary>
		/// Starts at 1 for a new definition; CopyFrom(Field) and LoadFromDatarow overwrite it,
		/// CopyFrom(DeclaredDtsField) leaves it as it is.
		/// </summary>
		public int DataViewID = 1;
		public bool EditableInFieldEditor;
		public bool Enabled;
		public string Name;

		/// <summary>
		/// ChoiceTable and the ChoiceTable_* fields describe the table whose rows supply a field's
		/// allowed values: its name, data store, ID and name columns, a where condition and whether
		/// it uses a custom order.
		/// </summary>
		public string ChoiceTable;
		public VNDataStore.DataStoreType ChoiceTable_DSType;
		public string ChoiceTable_IDField;
		public string ChoiceTable_NameField;
		public string ChoiceTable_Where;
		public bool ChoiceTable_ChoiceOrder;

		public bool KeepHistory;
		private string _labelCaption;
		public string GID;
		/// <summary>
		/// GID_DB keeps the raw column value, while GID may hold the caption fallback.
		/// </summary>
		public string GID_DB;
		public int RelatedField;
		public TableRelationshipType RelationshipType;
		public bool Required;
		public VNDataStore.DataStoreType TableDSType;
		public string Table;
		public int TabID;
		public bool Visible;

		public string BoundControlName
		{
			get
			{
				return _boundControlName;
			}
			set
			{
				_boundControlName = value;
			}
		}
		public int DataSize
		{
			get
			{
				return _dataSize;
			}
			set
			{
				_dataSize = value;
			}
		}
		public DataType DataType
		{
			get
			{
				return _dataType;
			}
			set
			{
				_dataType = value;
				// Choosing SingleChoice overwrites the size with 3, but a DataSize assigned
				// afterwards still replaces it. LoadFromDatarow sets the size after the type and
				// so keeps the stored size; CopyFrom(Field) sets it before and ends with 3.
				if (_dataType == DataType.SingleChoice)
				{
					_dataSize = 3;
				}
			}
		}
		public int ID
		{
			get
			{
				return _ID;
			}
			set
			{
				_ID = value;
				// Only an empty bound control name is replaced, with the ID as text (ID 42 gives
				// "42"), so a name set earlier survives a later ID change.
				if (string.IsNullOrEmpty(_boundControlName))
				{
					_boundControlName = GetDefaultBoundControlName(_ID);
				}
			}
		}
		public string LabelCaption
		{
			get
			{
				return _labelCaption;
			}
			set
			{
				_labelCaption = value;
			}
		}
		public string Caption
		{
			get
			{
				return _caption;
			}
			set
			{
				_caption = value;
				// The label follows the caption only while the label is still empty; once it is
				// set, later captions leave it alone.
				if (string.IsNullOrEmpty(_labelCaption))
				{
					_labelCaption = _caption;
				}
			}
		}


		public DtsFieldDef() { }

		public DtsFieldDef(Field copyFromField)
		{
			CopyFrom(copyFromField);
		}

		public DtsFieldDef(DeclaredDtsField copyFromField)
		{
			CopyFrom(copyFromField);
		}

        /// <summary>
        /// Copies the basic parts of a declared field; choice table, relationship and query options
        /// keep their previous values.
        /// </summary>
        public void CopyFrom(DeclaredDtsField copyFromField)
        {
            ID = copyFromField.ID;
            Name = copyFromField.Name;

            // Overrides whatever the ID setter or an earlier call left, so after this copy the
            // bound control name is the ID text.
            BoundControlName = copyFromField.ID.ToString(); //Default

            // Captions and GID are copied only when a GID is present; otherwise they keep their
            // previous values. Example: Caption and LabelCaption empty with GID "Cost" give
            // Caption "Cost" and LabelCaption "Cost".
            if (!string.IsNullOrEmpty(copyFromField.GID))
            {
                if (!string.IsNullOrEmpty(copyFromField.Caption))
                {
                    Caption = copyFromField.Caption;
                }
                else
                {
                    Caption = copyFromField.GID;
                }

                if (!string.IsNullOrEmpty(copyFromField.LabelCaption))
                {
                    LabelCaption = copyFromField.LabelCaption;
                }
                else
                {
                    if (!string.IsNullOrEmpty(copyFromField.Caption))
                    {
                        LabelCaption = copyFromField.Caption;
                    }
                    else
                    {
                        LabelCaption = copyFromField.GID;
                    }
                }

                GID = copyFromField.GID;
            }

            // Assigned through the property, so a SingleChoice type sets the size to 3.
            this.DataType = copyFromField.DataType;
            Enabled = copyFromField.Enabled;
            KeepHistory = copyFromField.KeepHistory;
            TabID = copyFromField.Tab;
            Visible = copyFromField.Visible;
        }

        /// <summary>
        /// Copies the settings of a Field one by one. Caption is set before LabelCaption, so the
        /// label the setter derives is replaced by the source's own LabelCaption. DataType is set
        /// after DataSize, so a SingleChoice field ends with size 3.
        /// </summary>
        public void CopyFrom(Field copyFromField)
		{
			AliasSourceTable = copyFromField.AliasSourceTable;
			BoundControlName = copyFromField.BoundControlName;
			CanQueryBy = copyFromField.CanQueryBy;
			Caption = copyFromField.Caption;
			ChoiceTable = copyFromField.ChoiceTable;
			ChoiceTable_Where = copyFromField.ChoiceTable_Where;
			ChoiceTable_ChoiceOrder = copyFromField.ChoiceTable_ChoiceOrder;
			ChoiceTable_DSType = copyFromField.ChoiceTable_DSType;
			ChoiceTable_IDField = copyFromField.ChoiceTable_IDField;
			ChoiceTable_NameField = copyFromField.ChoiceTable_NameField;
			ControlType = copyFromField.ControlType;
			ContainerType = copyFromField.ContainerType;
			DataViewID = copyFromField.DataViewID;
			DataSize = copyFromField.DataSize;
			DataType = copyFromField.DataType;
			EditableInFieldEditor = copyFromField.EditableInFieldEditor;
			Enabled = copyFromField.Enabled;
			GID = copyFromField.GID;
			GID_DB = copyFromField.GID_DB;
			// BoundControlName was already copied above, so the ID setter here fills it only when
			// the source's name was empty.
			ID = copyFromField.ID;
			LabelCaption = copyFromField.LabelCaption;
			KeepHistory = copyFromField.KeepHistory;
			Name = copyFromField.Name;
			RelatedField = copyFromField.RelatedField;
			RelationshipType = copyFromField.RelationshipType;
			Required = copyFromField.Required;
			TabID = copyFromField.TabID;
			Table = copyFromField.Table;
			TableDSType = copyFromField.TableDSType;
			Visible = copyFromField.Visible;
		}

		/// <summary>
		/// Loads the definition from one row of field definition data, converting database nulls
		/// through MqCenUtils. A null row leaves the object unchanged. Any exception is logged and
		/// swallowed: properties read before the failing column keep their new values, and the rest
		/// keep their old ones.
		/// </summary>
		internal void LoadFromDatarow(System.Data.DataRow row)
		{
			try
			{
				if (row != null)
				{
					Name = MqCenUtils.IfNull(row[FieldNames.FLD_NAME]);
					// Setting ID may fill an empty bound control name; the row's own bound control
					// value is assigned further down and replaces it.
					ID = MqCenUtils.IfNullL(row[FieldNames.FLD_ID]);
					Caption = MqCenUtils.IfNull(row[FieldNames.FLD_CAPTION]);
					Table = MqCenUtils.IfNull(row[FieldNames.FLD_TABLE_NAME]);
					RelationshipType = (TableRelationshipType)MqCenUtils.IfNullL(row[FieldNames.FLD_REL_TYPE]);
					TableDSType = (VNDataStore.DataStoreType)MqCenUtils.IfNullL(row[FieldNames.FLD_TABLE_DS_TYPE]);

					DataType = (DataType)MqCenUtils.IfNullL(row[FieldNames.FLD_DATA_TYPE]);
					ChoiceTable_Where = MqCenUtils.IfNull(row[FieldNames.FLD_WHERE]);
					ChoiceTable = MqCenUtils.IfNull(row[FieldNames.FLD_VALUE_TABLE]);
					ChoiceTable_DSType = (VNDataStore.DataStoreType)MqCenUtils.IfNullL(row[FieldNames.FLD_VALUE_TABLE_DS_TYPE]);
					TabID = MqCenUtils.IfNullL(row[FieldNames.FLD_TAB_ID]);
					ControlType = MqCenUtils.IfNullL(row[FieldNames.FLD_CONTROL_TYPE]);
					ContainerType = MqCenUtils.IfNullL(row[FieldNames.FLD_CONTAINER_TYPE]);
					DataViewID = MqCenUtils.IfNullL(row[FieldNames.FLD_DATA_VIEW_ID]);
					// Read after DataType, so the stored size wins over the 3 that SingleChoice
					// sets.
					DataSize = MqCenUtils.IfNullL(row[FieldNames.FLD_DATA_SIZE]);

					ChoiceTable_ChoiceOrder = MqCenUtils.IfNullBoolean(row[FieldNames.FLD_CHOICE_ORDER]);
					Required = MqCenUtils.IfNullBoolean(row[FieldNames.FLD_REQUIRED]);
					Enabled = MqCenUtils.IfNullBoolean(row[FieldNames.FLD_ENABLED]);
					KeepHistory = MqCenUtils.IfNullBoolean(row[FieldNames.FLD_KEEP_HISTORY]);
					CanQueryBy = MqCenUtils.IfNullBoolean(row[FieldNames.FLD_CAN_QUERY_BY]);
					EditableInFieldEditor = MqCenUtils.IfNullBoolean(row[FieldNames.FLD_EDITABLE]);
					Visible = MqCenUtils.IfNullBoolean(row[FieldNames.FLD_VISIBLE]);
					RelatedField = MqCenUtils.IfNullL(row[FieldNames.FLD_RELATED_FIELD]);
					LabelCaption = MqCenUtils.IfNull(row[FieldNames.FLD_LABEL_CAPTION]);
					AliasSourceTable = MqCenUtils.IfNull(row[FieldNames.FLD_ALIAS_SOURCE_TABLE]);
					BoundControlName = MqCenUtils.IfNull(row[FieldNames.FLD_BOUND_CTRL]);
					ChoiceTable_IDField = MqCenUtils.IfNull(row[FieldNames.FLD_VALUE_TABLE_ID_FIELD]);

					// An empty ID column name for the choice table falls back to nID, and an empty
					// name column falls back to tName below.
					if (string.IsNullOrEmpty(ChoiceTable_IDField))
					{
						ChoiceTable_IDField = FieldNames.FLD_ID;
					}

					ChoiceTable_NameField = MqCenUtils.IfNull(row[FieldNames.FLD_VALUE_TABLE_NAME_FIELD]);

					if (string.IsNullOrEmpty(ChoiceTable_NameField))
					{
						ChoiceTable_NameField = FieldNames.FLD_NAME;
					}

                    VNDataRow vnRow = new VNDataRow(row);
                    GID_DB = vnRow.Get(FieldNames.FLD_GID);

					// Example: an empty tOrigCaption with Caption "Total" gives GID "Total" and
					// GID_DB "".
					if (GID_DB == "")
					{
						GID = Caption;
					}
					else
					{
						GID = GID_DB;
					}
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
		}

		/// <summary>
		/// Turns a name into one made only of alphanumeric characters and the object-name
		/// underscore. Each bad character reported by VNString.IsAlphaNum is first replaced by a
		/// random four-digit marker, which is made of digits, so the loop ends once no bad
		/// characters remain. The marker is then replaced by MqCenUtils.OBJECT_NAME_UNDERSCORE.
		/// Example: "Unit Price" with marker 4821 becomes "Unit4821Price", then "Unit_Price" if
		/// that constant is "_". On an exception, such as a null name, the name is returned as
		/// given.
		/// </summary>
		public static string EscapeFieldName(string name)
		{
			try
			{
				var rand = new Random();
				string junk = rand.Next(1000, 9999).ToString();

				// A new marker is drawn while the current one already occurs in the name, so that
				// digits already in the name are not turned into underscores at the end.
				while (name.IndexOf(junk) > 0)
				{
					junk = rand.Next(1000, 9999).ToString();
				}

				string cleanedStr = name;
				char badChar = ' ';

				while (!VNString.IsAlphaNum(cleanedStr, ref badChar))
				{
					cleanedStr = cleanedStr.Replace(badChar.ToString(), junk);
				}

				cleanedStr = cleanedStr.Replace(junk, MqCenUtils.OBJECT_NAME_UNDERSCORE);

				return cleanedStr;
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Debug);
				return name;
			}
		}

		/// <summary>
		/// Used by the ID setter; the default bound control name is simply the ID in decimal.
		/// </summary>
		public static string GetDefaultBoundControlName(int fieldID)
		{
			return fieldID.ToString();
		}

		/// <summary>
		/// Builds a URL-encoded query string of the chosen properties, keyed by their FLD_ID_*
		/// number. Passing no arguments or an empty array includes every property written below.
		/// Example: ID 7 and Name "Amount" with ToString(1, 4) give "1=7&amp;4=Amount". Booleans
		/// appear as "True" or "False" and enums as their integer values.
		/// </summary>
		public string ToString(params int[] fieldIDsToInclude)
		{
			// ParseQueryString on an empty string returns a collection whose ToString joins the
			// pairs with & and = and URL-encodes them, which a plain NameValueCollection does not
			// do.
			NameValueCollection fieldInfo = HttpUtility.ParseQueryString(string.Empty);

			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_ID, ID);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_TABLE_NAME, Table);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_TABLE_DS_TYPE, (int)TableDSType);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_NAME, Name);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_DATA_VIEW_ID, DataViewID);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_DATA_TYPE, (int)DataType);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_DATA_SIZE, DataSize);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CAN_QUERY_BY, CanQueryBy);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CAPTION, Caption);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CHOICE_ORDER, ChoiceTable_ChoiceOrder);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_REQUIRED, Required);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VALUE_TABLE, ChoiceTable);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VALUE_TABLE_DS_TYPE, (int)ChoiceTable_DSType);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_ENABLED, Enabled);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_KEEP_HISTORY, KeepHistory);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_EDITABLE, EditableInFieldEditor);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VISIBLE, Visible);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_RELATED_FIELD, RelatedField);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_LABEL_CAPTION, LabelCaption);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_ALIAS_SOURCE_TABLE, AliasSourceTable);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_BOUND_CTRL, BoundControlName);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_TAB_ID, TabID);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_WHERE, ChoiceTable_Where);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_REL_TYPE, (int)RelationshipType);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CONTAINER_TYPE, ContainerType);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CONTROL_TYPE, ControlType);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VALUE_TABLE_ID_FIELD, ChoiceTable_IDField);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VALUE_TABLE_NAME_FIELD, ChoiceTable_NameField);
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_GID, GID);

			return fieldInfo.ToString();
		}

		/// <summary>
		/// Writes one value when the filter is null, empty or contains fieldID. The indexer
		/// replaces rather than appends, so a repeated ID keeps the last value.
		/// </summary>
		private void AddFieldToQueryString(NameValueCollection fieldInfo, int[] fieldIDsToInclude, int fieldID, string fieldValue)
		{
			var include = false;

			if (fieldIDsToInclude == null || fieldIDsToInclude.Length == 0)
			{
				include = true;
			}
			else if (fieldIDsToInclude.Contains(fieldID))
			{
				include = true;
			}

			if (include)
			{
				fieldInfo[fieldID.ToString()] = fieldValue;
			}
		}
		private void AddFieldToQueryString(NameValueCollection fieldInfo, int[] fieldIDsToInclude, int fieldID, int fieldValue)
		{
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, fieldID, fieldValue.ToString());
		}
		private void AddFieldToQueryString(NameValueCollection fieldInfo, int[] fieldIDsToInclude, int fieldID, bool fieldValue)
		{
			AddFieldToQueryString(fieldInfo, fieldIDsToInclude, fieldID, fieldValue.ToString());
		}

		/// <summary>
		/// Describes how this field's table joins the main table. For a main-table field the join
		/// is returned empty. Otherwise AliasSourceTable holds "mainField;ownField", and each
		/// missing or empty part becomes nID. Example: "nOwnerID" alone joins mainTable.nOwnerID to
		/// Table.nID.
		/// </summary>
		public SQLTableJoin GetJoinWithMainTable(string mainTable)
		{
			var tableJoin = new SQLTableJoin();

			if (RelationshipType != TableRelationshipType.RelationshipTypeMainTable)
			{
				var aliasSourceTableParts = AliasSourceTable.Split(JOIN_FIELDS_DELIMITER);
				tableJoin.Field1 = aliasSourceTableParts[0];

				if (string.IsNullOrEmpty(tableJoin.Field1))
				{
					tableJoin.Field1 = FieldNames.FLD_ID;
				}
				tableJoin.Table1 = mainTable;

				if (aliasSourceTableParts.Count() > 1)
				{
					tableJoin.Field2 = aliasSourceTableParts[1];
				}

				if (string.IsNullOrEmpty(tableJoin.Field2))
				{
					tableJoin.Field2 = FieldNames.FLD_ID;
				}
				tableJoin.Table2 = Table;
			}

			return tableJoin;
		}

		/// <summary>
		/// Copies a choice table definition's name and ordering. An undefined data store type is
		/// first set to cenUsers on the passed definition itself, then copied.
		/// </summary>
		public void SetChoiceTable(ChoiceTableDef tableDef)
		{
			ChoiceTable = tableDef.SourceTableName;
			ChoiceTable_ChoiceOrder = tableDef.CustomOrder;
			if (tableDef.DSType == VNDataStore.DataStoreType.NotDefined)
			{
				tableDef.DSType = VNDataStore.DataStoreType.cenUsers;
			}
			ChoiceTable_DSType = tableDef.DSType;
		}
	}

	public class DtsFieldDef_MultiChoice
	{
		public enum ContainerType
		{
			Default_NoResolveMacros = 1,
			Default_ResolveMacros = 2
		}
	}
}
