using System;
using System.Linq;

namespace CyneZo
{
    /// <summary>
    /// Defines a DTS field created in code.
    /// </summary>
    public class DeclaredDtsField
    {
        /// <summary>
        /// When passed as tabID, places the field on the same tab as the task summary.
        /// </summary>
        public const int ResolveToFirstTab = -1;

        /// <summary>
        /// The ID of the field in the DTS.
        /// </summary>
        public int ID { get; private set; }
        /// <summary>
        /// The name of the field in the data source.
        /// </summary>
        public string Name { get; private set; } = "";
        /// <summary>
        /// The GID of the field in the DTS.
        /// </summary>
        public string GID { get; private set; } = "";
        /// <summary>
        /// The caption used by the DTS designer for the field.
        /// </summary>
        public string Caption { get; private set; } = "";
        /// <summary>
        /// The caption used for the field label (on a tab).
        /// </summary>
        public string LabelCaption { get; private set; } = "";

        /// <summary>
        /// Set only by the full constructor; the shorter constructors leave the CLR defaults (the
        /// first enum value, false, 0).
        /// </summary>
        public DataType DataType { get; private set; }
        public bool Enabled { get; private set; }
        public bool Visible { get; private set; }
        /// <summary>
        /// Tab index starting at 0, or ResolveToFirstTab.
        /// </summary>
        public int Tab { get; private set; }
        /// <summary>
        /// Whether to keep history of the field's values in the DTS.
        /// </summary>
        public bool KeepHistory { get; private set; }


        /// <summary>
        /// Defines a new DTS field in code.
        /// </summary>
        /// <param name="id">The ID of the field in the DTS.</param>
        /// <param name="name">The name of the field in the data source.</param>
        public DeclaredDtsField(int id, string name)
        {
            Name = name;
            ID = id;
        }

        /// <summary>
        ///  Defines a new DTS field in code.
        ///  </summary >
        /// <param name = "id" > The ID of the field in the DTS.</param>
        /// <param name="name">The name of the field in the data source.</param>
        /// <param name="gID">The GID of the field.</param>
        public DeclaredDtsField(int id, string name, string gID) 
        {
            Name = name;
            ID = id;
            GID = gID;
        }

        /// <summary>
        /// Defines a new DTS field in code.
        /// </summary >
        /// <param name = "id" > The ID of the field in the DTS.</param>
        /// <param name="name">The name of the field in the data source.</param>
        /// <param name="gID">The GID of the field.</param>
        /// <param name="caption">The caption to use in the DTS designer for the field.</param>
        public DeclaredDtsField(int id, string name, string gID, string caption)
        {
            Name = name;
            ID = id;
            GID = gID;
            Caption = caption;
        }

        /// <summary>
        /// Defines a new DTS field in code.
        /// </summary >
        /// <param name = "id" > The ID of the field in the DTS.</param>
        /// <param name="name">The name of the field in the data source.</param>
        /// <param name="gID">The GID of the field.</param>
        /// <param name="caption">The caption to use in the DTS designer for the field.</param>
        /// <param name="labelCaption">The caption to use for the field label (on a tab).</param>
        public DeclaredDtsField(int id, string name, string gID, string caption, string labelCaption)
        {
            Name = name;
            ID = id;
            GID = gID;
            Caption = caption;
            LabelCaption = labelCaption;
        }

        /// <summary>
        /// Defines a new DTS field in code.
        /// Can be used to overwrite the settings of a field in the DTS.
        /// </summary >
        /// <param name = "id" > The ID of the field in the DTS.</param>
        /// <param name="name">The name of the field in the data source.</param>
        /// <param name="gID">The GID of the field.</param>
        /// <param name="caption">The caption to use in the DTS designer for the field.</param>
        /// <param name="labelCaption">The caption to use for the field label (on a tab).</param>
        /// <param name="dataType">The data type for the field.</param>
        /// <param name="visible">Whether the field should be shown on data entry forms.</param>
        /// <param name="tabID">The ID of the tab on which the field should be shown on data entry forms. The first tab on the form is 0.
        /// <see cref="DeclaredDtsField.ResolveToFirstTab"/> can be used to place the field on the same tab as the task summary.</param>
        /// <param name="enabled">Whether the field is enabled in the DTS, in some instances the value is determined by agent and not updateable by the user!</param>
        /// <param name="keepHistory">Whether to keep history of the field's values in the DTS.</param>
        public DeclaredDtsField(int id, string name, string gID, string caption, string labelCaption, DataType dataType,
            bool visible, int tabID, bool enabled = true, bool keepHistory = true)
        {
            Name = name;
            ID = id;
            GID = gID;
            Caption = caption;
            LabelCaption = labelCaption;
            DataType = dataType;
            Enabled = enabled;
            Visible = visible;
            Tab = tabID;
            KeepHistory = keepHistory;
        }
    }

    /// <summary>
    /// A collection of <see cref="DeclaredDtsField"/>s.
    /// </summary>
    public class DeclaredDtsFieldCollection
    {
        private DeclaredDtsField[] _dtsFields;
        
        /// <summary>
        /// Initializes a new collection containing the specified fields.
        /// </summary>
        public DeclaredDtsFieldCollection(params DeclaredDtsField[] dtsFields)
        {
            _dtsFields = dtsFields;
        }
        /// <summary>
        /// The fields in the collection.
        /// </summary>
        public DeclaredDtsField[] Fields
        {
            get { return _dtsFields; }
        }
        /// <summary>
        /// Get the names of all the fields in the collection.
        /// </summary>
        /// <returns></returns>
        public string[] GetFieldNames()
        {
            string[] array = null;
            // Returns null, not an empty array, when the collection has no fields.
            if (_dtsFields != null && _dtsFields.Count() > 0)
            {
                array = new string[_dtsFields.Count()];
                for (int k = 0; k < _dtsFields.Count(); k++)
                {
                    array[k] = _dtsFields[k].Name;
                }
            }

            return array;
        }

        /// <summary>
        /// Get the IDs of all the given fields.
        /// </summary>
        /// <returns></returns>
        public static int[] GetFieldIDs(params DeclaredDtsField[] fields)
        {
            // Returns null for an empty or null argument; the IDs keep the order of the arguments.
            int[] array = null;
            if (fields != null && fields.Length > 0)
            {
                array = new int[fields.Length];
                int i = 0;
                foreach (var fld in fields)
                {
                    array[i] = fld.ID;
                    i++;
                }
            }

            return array;
        }
    }
}
