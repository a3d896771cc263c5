using System.Data;

namespace CyneZo
{
    /// <summary>
    /// A field of a project: the definition DtsFieldDef holds (a DtsFieldDef can be made as a
    /// copy of one) and the choice list of a choice field, found in the project's stores.
    /// </summary>
    public class Field : DtsFieldDef
    {
        private ChoiceTable _choiceValues;

        public Field()
        {
        }

        /// <summary>A field loaded from its row of the project's field definitions (tblDtsFields).</summary>
        public Field(DataRow row, VNDataStoreCollection dataStores)
        {
            LoadFromDatarow(row);
            DataStores = dataStores;
        }

        public VNDataStoreCollection DataStores { get; set; }

        public ChoiceTable ChoiceValues
        {
            get
            {
                if (_choiceValues == null)
                {
                    _choiceValues = new ChoiceTable(this, DataStores);
                }
                return _choiceValues;
            }
        }
    }
}
