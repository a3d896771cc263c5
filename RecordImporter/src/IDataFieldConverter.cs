/*
 * Contract for converting one source property at a time: Convert returns the value as text, may
 * rename the target field through ref and may name a second target field through out.
 */
using MqCenCore;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace RecordImporter
{
    public interface IDataFieldConverter
    {
        bool IsException(PropertyInfo sourcePropInfo);
        string Convert<T>(T sourceObj, Object sourceValue, PropertyInfo sourcePropInfo, Object targetConvertedValues, ref string targetFieldName, out string additionalTargetFieldName);
        bool ValidateAdd<T>(T sourceObj);
        List<MappedField> RequiredMappedFields { get; }
    
    }
}
