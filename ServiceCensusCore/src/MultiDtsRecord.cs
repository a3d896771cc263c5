/*
 * Builds field-value collections for records that share one set of common values and differ only
 * in a list of unique fields. The common values are parsed once from an '&'-separated string, with
 * the unique fields removed, and cached as an ID string. Each GetFieldValues call turns one
 * comma-separated input line into "ID=value;" pairs for the unique fields. It then loads the
 * cached common part followed by those pairs into a new collection. Errors are logged, and the
 * caller gets an empty or partly filled collection.
 */
using MqCenCore;
using ServiceCensusCore.RequestEntities;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ServiceCensusCore {
    public class MultiDtsRecord
    {
        private const char DELIM = ';';
        private VNProject _project;
        private string _sCommonFieldVals = "";
        private List<FieldSimple> _uniqueFields;
        private string _commonFieldValsStringIDs = "";
        private FieldValueCollection _commonFieldVals;

        public MultiDtsRecord(VNProject project, string sCommonFieldVals, List<FieldSimple> uniqueFields)
        {
            _project = project;
            _sCommonFieldVals = sCommonFieldVals;
            _uniqueFields = uniqueFields;
            _commonFieldVals = new FieldValueCollection(_project);
        }

        public FieldValueCollection GetFieldValues(string uniqueVals)
        {
            FieldValueCollection ret = new FieldValueCollection(_project);
            try
            {
                string uniqueFldVals = GetUniqueFieldValues(uniqueVals);
                // An empty ID string means the common part is not yet built. If the common values
                // themselves give an empty string, they are rebuilt on every call.
                if (_commonFieldValsStringIDs == "")
                {
                    LoadCommonFieldValues();
                    _commonFieldValsStringIDs = _commonFieldVals.ToStringIDs(false);
                }
                // The common part comes first and the unique pairs each end in ';'. If the common
                // part is empty, the string starts with the delimiter.
                string strVals = _commonFieldValsStringIDs + DELIM + uniqueFldVals;
                ret.Load(strVals, DELIM);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }

        private void LoadCommonFieldValues()
        {
            int ix = 0;
            try
            {
                _commonFieldVals = new FieldValueCollection(_project);
                _commonFieldVals.Load(_sCommonFieldVals, '&');
                //Finally, remove any fields that exist in the unique filter from the common filter
                foreach (FieldSimple fld in _uniqueFields)
                {
                    // Removing these means each unique field's value comes only from the
                    // per-record line.
                    if (_commonFieldVals.Exists(fld.ID, ref ix))
                        _commonFieldVals.Remove(fld.ID);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private string GetUniqueFieldValues(string uniqueValues)
        {
            string ret = "";
            try
            {
                //Data pattern:
                //Gmail:          "301,staff22","PRI01,Faculty",...
                //Solutions Feed:  300,staff22,PRI01,Faculty,...

                string[] strVals = Regex.Split(uniqueValues, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");
                // strVals comes from splitting only at commas followed by an even number of
                // quotes, that is, commas outside quoted pairs. For example, "301,staff22",PRI01
                // splits into "301,staff22" and PRI01. j walks strVals in step with the unique
                // fields.
                int j = 0;
                foreach (FieldSimple fld in _uniqueFields)
                {
                    // A line with fewer values than unique fields gives no pair for the trailing
                    // fields, instead of setting them empty.
                    if (strVals.Length > j)
                    {
                        string val = strVals[j];
                        // Outer quotes are stripped only when the value contains a comma.
                        // "301,staff22" becomes 301,staff22, while "abc" keeps its quotes.
                        if (val.StartsWith("\"") && val.EndsWith("\"") && val.IndexOf(',') >= 0)
                        {
                            val = val.Substring(1, val.Length - 2);
                        }
                        ret += fld.ID + "=" + val + DELIM;
                        j++;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }
    }
}
