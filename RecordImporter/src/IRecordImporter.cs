/*
 * Contract for importing a DataTable of records together with group names.
 */
using MqCenCore;
using MqUtilsNET;
using System.Data;

namespace RecordImporter
{
    public interface IRecordImporter
    {
        void Import(DataTable records, string[] addToGroups);
    }
}
