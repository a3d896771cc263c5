using CyneZo;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MqCenCore
{
    /// <summary>A column of a list layout: the field it shows, its title, width (%) and alignment.</summary>
    public class ListLayoutColumn
    {
        public enum AlignEnum
        {
            left = 0,
            center = 1,
            right = 2
        }

        public int FieldID { get; set; }
        public string Title { get; set; } = "";
        public int Width { get; set; }
        public AlignEnum Align { get; set; }
    }

    /// <summary>A list layout of a project: the rows of tblListLayoutColumns of its definitions store, by nOrder.</summary>
    public class ListLayout
    {
        public ListLayout(VNProject project, int layoutID)
        {
            var sql = new SQLStatementBuilder();
            sql.SelectAll("tblListLayoutColumns");
            sql.AddEqualCondition("nLayoutID", layoutID);
            sql.Sort("nOrder");
            foreach (DataRow row in project.DataStore(VNDataStore.DataStoreType.cenDef).ExecuteQuery(sql).Tables[0].Rows)
            {
                Columns.Add(new ListLayoutColumn
                {
                    FieldID = VNDataRow.GetL(row, "nFieldID"),
                    Title = VNDataRow.Get(row, "tTitle"),
                    Width = VNDataRow.GetL(row, "nWidth"),
                    Align = (ListLayoutColumn.AlignEnum)VNDataRow.GetL(row, "nAlign")
                });
            }
        }

        public List<ListLayoutColumn> Columns { get; } = new List<ListLayoutColumn>();

        /// <summary>The fields of its columns, in their order.</summary>
        public int[] GetFieldIDs()
        {
            return Columns.Select(c => c.FieldID).ToArray();
        }
    }

    /// <summary>The records that a list field of a record holds (its sub-records).</summary>
    public class SubRecordCollection
    {
        public SubRecordCollection(DtsRecord record, DeclaredDtsField field)
        {
            Record = record;
            Field = field;
        }

        public DtsRecord Record { get; private set; }
        public DeclaredDtsField Field { get; private set; }

        /// <summary>Adds the record to the list: its ID joins the IDs the field keeps (";" between them).</summary>
        public void Add(DtsRecord subRecord)
        {
            var ids = new MultiChoiceValues(Record.GetFieldValueS(Field));
            ids.Values.Add(subRecord.ID.ToString());
            Record.UpdateField(Field.ID, ids.GetValue());
        }
    }

    /// <summary>The list layouts of a project.</summary>
    public class ListLayoutCollection
    {
        private readonly VNProject _project;

        public ListLayoutCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>The layout of that ID (null when it has no columns).</summary>
        public ListLayout Get(int layoutID)
        {
            var layout = new ListLayout(_project, layoutID);
            return layout.Columns.Count > 0 ? layout : null;
        }
    }

    /// <summary>What a list of a project's records shows: which records, which columns, in what order.</summary>
    public class DataListInfo
    {
        /// <summary>The records of the saved query (all for 0) in the layout, sorted by the field sortID (the ID for 0).</summary>
        public DataListInfo(VNProject project, int queryID, int layoutID, int sortID)
        {
            Project = project;
            Conditions = queryID > 0 ? project.Queries.Get(queryID).ConditionExpressions.Clone() : new ConditionExpressionCollection();
            Layout = new ListLayout(project, layoutID);
            SortID = sortID;
        }

        public VNProject Project { get; private set; }
        public ConditionExpressionCollection Conditions { get; private set; }
        public ListLayout Layout { get; private set; }
        public int SortID { get; private set; }
        /// <summary>Whether each row of the list links to its record.</summary>
        public bool AddRecordURL { get; set; }
        /// <summary>What names the columns of the list's JSON.</summary>
        public MqQueryEngine.FieldAliasTemplateEnum FieldColumnsTemplate { get; set; }
        /// <summary>At most this many records (0: all).</summary>
        public int TopN { get; set; }
    }

    /// <summary>
    /// A field that lists records of another project, those meeting its condition on the record
    /// that holds it (%1 stands for that record's ID): its row of tblDtsRecordLists.
    /// </summary>
    public class DtsField_DtsRecordList
    {
        private readonly int _layoutID;
        private readonly string _where;

        public DtsField_DtsRecordList(DtsRecord record, Field field)
        {
            var sql = new SQLStatementBuilder();
            sql.SelectAll("tblDtsRecordLists");
            sql.AddEqualCondition("nFieldID", field.ID);
            DataRow row = record.Project.DataStore(VNDataStore.DataStoreType.cenDef).GetRow(sql)?.DataRow;
            DataSourceProject = record.Session.Projects.Get(VNDataRow.GetL(row, "nSourceProjectID"));
            _layoutID = VNDataRow.GetL(row, "nLayoutID");
            _where = VNDataRow.Get(row, "tWhere");
        }

        public VNProject DataSourceProject { get; private set; }

        public DataListInfo GetDataListInfo()
        {
            var info = new DataListInfo(DataSourceProject, 0, _layoutID, 0);
            if (_where.Length > 0)
            {
                info.Conditions.Append(new ConditionExpression(_where));
            }
            return info;
        }
    }
}
