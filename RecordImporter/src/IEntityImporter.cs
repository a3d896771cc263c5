/*
 * Contract for importing lists of entities of type T, with separate initialize and finalize calls.
 */
using MqCenCore;
using MqUtilsNET;
using System.Collections.Generic;

namespace RecordImporter
{
    internal interface IEntityImporter<T>
    {
        void Import(List<T> entitiesToImport);
        bool InitializeImport();
        void FinalizeImport();
    }
}
