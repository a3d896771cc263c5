/*
 * Generic contract for converting source objects S into targets T while paging through a source
 * cursor U. GetPageToImport takes the cursor by ref so an implementation can advance it, and
 * GetCommonID is overloaded to give a key for both S and T.
 */
using MqCenCore;
using System;
using System.Collections.Generic;

namespace RecordImporter
{
    public interface  IExternalEntityConverter<S,T,U>
    {
        bool FillSpecificData(S sourceObj, T targetObject);
        bool ValidateAdd(S sourceObj, ImportProcess<S, T,U> importProcess);
        int GetExternalIDField();
        bool BeforeStartImport(ImportProcess<S, T,U> importProcess);
        int PageSize { get; set; }
        FieldValueCollection AdditionalFieldValues { get; set; }
        T ImportOne(S assetSrc, ImportProcess<S, T,U> importProcess);
        bool GetPageToImport(Object param1, ref U param2, ref IList<S> nextPageToImport);
        bool AfterPageImport(Object param1, ref U param2);
        string GetCommonID(T targetEntity);
        string GetCommonID(S sourceEntity);
    }
}
