/*
 * ListGrid turns a project's records into XML for a list grid. GetXMLList fetches a DataTable for
 * a DataListInfo and passes it to GetXMLData, together with the header that GetColumnsSchema
 * builds from the same DataListInfo. The header and each row follow one column order: the record
 * ID, then the layout columns, then the link column only when AddRecordURL is set. Exceptions are
 * logged and not rethrown, so callers get partial or empty XML instead.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace ServiceCensusCore
{
    public class ListGrid
    {
        /// <summary>
        /// The ID field caption is read once here and used in GetXMLData to pull each row's record
        /// ID.
        /// </summary>
        public ListGrid(VNProject project)
        {
            _project = project;
            _fieldIDCaption = project.GetIDField().Caption;
        }

        const string COL_ID_REC_ID = "RECID";
        const string COL_ID_URL_LINK = "LINK";
        string _fieldIDCaption;
        VNProject _project;

        public string GetXMLList(DataListInfo listInfo)
        {
            // Stays empty when fetching or formatting throws, because the exception is only
            // logged.
            string list = "";
            try
            {
                DataTable tb = _project.Records.Get(listInfo);
                list = GetXMLData(tb, GetColumnsSchema(listInfo), listInfo);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return list;
        }// GetXMLList

        /// <summary>
        /// Cells are written in schema order: record ID first, then layout columns, then the
        /// optional link.
        /// </summary>
        public string GetXMLData(DataTable table, string columnsSchema, DataListInfo listInfo)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<rows>");
            if (!string.IsNullOrEmpty(columnsSchema))
                sb.AppendLine(columnsSchema);
            try
            {
                foreach (DataRow row in table.Rows)
                {
                    // The record ID is both the row's id attribute and its first cell.
                    int recID = CyneZo.VNDataRow.GetL(row, _fieldIDCaption);
                    // Reset for each row so one record's link never carries an earlier record's
                    // asset class; it stays 0 when no nonzero value is found or the project is not
                    // a Chrome OS asset list.
                    int assetClassID = 0;
                    sb.AppendFormat("<row id='{0}'>\n", recID);
                    //Add the record ID first...
                    int cIdx = 0;
                    sb.AppendFormat("<cell>{0}</cell>\n", recID);
                    //...now the rest of the columns
                    foreach (DataColumn column in row.Table.Columns)
                    {
                        sb.AppendFormat("<cell>{0}</cell>\n", MqUtilsNET.VNString.EncodeXMLValueForDataGrid(CyneZo.VNDataRow.Get(row, column.ColumnName)));
                        // Only Chrome OS asset lists take the first nonzero asset class, which the
                        // record link then uses.
                        if (assetClassID == 0 && _project.TemplateID == VNProject.ProjTemplate.ChromeOSAssets && listInfo.Layout.Columns[cIdx].FieldID == Asset.DtsFields.Asset_Class_ID.ID)
                            assetClassID = CyneZo.VNDataRow.GetL(row, column.ColumnName);
                        // cIdx treats the table's columns as lined up in order with
                        // listInfo.Layout.Columns, since it indexes the layout by table column
                        // position.
                        cIdx++;
                    }
                    if (listInfo.AddRecordURL)
                    {
                        // The link is built from the project, the record ID and the asset class
                        // found above, which may be 0.
                        sb.AppendFormat("<cell>{0}</cell>\n", WebViewURL.GetBaseURLForDtsRecord(_project, recID, assetClassID));
                    }
                    sb.AppendLine("</row>");
                }
            }
            catch (Exception ex)
            {
                // An exception ends the row loop; it is logged and the closing rows tag is still
                // appended.
                MqEventLog.LogError(ex);
            }
            sb.AppendLine("</rows>");
            // Logged at debug level, with the row count taken from the table even if the loop
            // stopped early.
            MqEventLog.LogInformation("List created has " + table.Rows.Count + " rows. Table:" + table.TableName, MqEventLog.EventLogLevel.Debug);
            return sb.ToString();
        }// GetXMLData

        public string GetColumnsSchema(DataListInfo listInfo)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.AppendLine("<head>");
                //Add RECID in the first column always.
                sb.AppendFormat("<column id='{4}' width='{2}' type='ro' align='{1}' sort='{3}'>{0}</column> ", COL_ID_REC_ID, ListLayoutColumn.AlignEnum.left, 0, SortTypes.INT, COL_ID_REC_ID);
                //Columns defined for the column layout
                foreach (ListLayoutColumn col in listInfo.Layout.Columns)
                {
                    // Layout columns use their FieldID as the column id and take their sort type
                    // from the field's data type.
                    sb.AppendFormat("<column id='{4}' width='{2}' type='ro' align='{1}' sort='{3}'>{0}</column> ", col.Title, col.Align, col.Width, GetColumnSort(col), col.FieldID);
                }
                if (listInfo.AddRecordURL)
                {
                    sb.AppendFormat("<column id='{4}' width='{2}' type='ro' align='{1}' sort='{3}'>{0}</column> ", COL_ID_URL_LINK, ListLayoutColumn.AlignEnum.left, 0, SortTypes.STRING, COL_ID_URL_LINK);
                }
                // Column widths are treated as percentages.
                sb.AppendLine("<settings><colwidth>%</colwidth></settings>");
                sb.AppendLine("</head>");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return sb.ToString();
        }// GetColumnsSchema

        private string GetColumnSort(ListLayoutColumn col)
        {
            // Fields not found or of other types sort as strings.
            string retVal = SortTypes.STRING;
            // GetField yields null when the project has no such field, and then the string default
            // stands.
            var field = _project.Fields.GetField(col.FieldID);
            if (field != null)
            {
                switch (field.DataType)
                {
                    // For example, a tmSerial field maps to "int" and a tmTimestamp field maps to
                    // "date".
                    case CyneZo.DataType.Number:
                    case CyneZo.DataType.tmLongInteger:
                    case CyneZo.DataType.tmSerial:
                        retVal = SortTypes.INT;
                        break;
                    case CyneZo.DataType.DateTime:
                    case CyneZo.DataType.tmLongDateTime:
                    case CyneZo.DataType.tmTimestamp:
                        retVal = SortTypes.DATE;
                        break;
                    default:
                        break;
                }//switch
            }//if
            return retVal;
        }//GetColumnSort

        /// <summary>
        /// These strings are written into each column's sort attribute in the header.
        /// </summary>
        private class SortTypes
        {
            public const string STRING = "str";
            public const string INT = "int";
            public const string DATE = "date";
            public const string NA = "na";
        }// class SortTypes
    }// class ListGrid
}// namespace
