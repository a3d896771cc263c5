/*
 * Holds settings for an external data conversion: extra field names plus the output folder and
 * file name.
 */
using System.Collections.Generic;

namespace RecordImporter
{
    public class ExtDataConversionParams
    {
        public IList<string> AdditionalFields { get; set; }
        public string OutputFolderPath { get; set; }
        public string OutputFileName { get; set; }
    }
}
