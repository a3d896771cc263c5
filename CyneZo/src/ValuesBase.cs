/*
 * Wraps a raw value with typed read-only views that MqCenUtils converts on each read;
 * FieldValueMapping adds the column name and DataType the value belongs to.
 */
using MqUtilsNET;
using System;

namespace CyneZo
{
    public class ValueBase
    {
        public object Value { get; set; }
        /// <summary>
        /// Each getter converts Value again on every call; nothing is cached.
        /// </summary>
        public string ValueS { get { return MqCenUtils.IfNull(Value); } }
        public int ValueL { get { return MqCenUtils.IfNullL(Value); } }
        public bool ValueB { get { return MqCenUtils.IfNullBoolean(Value); } }
        public DateTime ValueD { get { return MqCenUtils.IfNullDate(Value); } }
        public decimal ValueC { get { return MqCenUtils.IfNullCurrency(Value); } }
    }

    public class FieldValueMapping : ValueBase
    {
        public string FieldName { get; set; }

        public DataType DataType { get; set; }

        public FieldValueMapping(string fieldName, object value, DataType dataType)
        {
            FieldName = fieldName;
            Value = value;
            DataType = dataType;
        }
    }
}
