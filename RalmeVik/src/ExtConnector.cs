/*
 * Holds two string constants: an executable file name and a configuration field name.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using CyneZo;

namespace RalmeVik
{
    class ExtConnector
    {
        #region Public members
        public const String EXPORTER_EXE = "VNExtConnector.exe";
        public const string FLD_USE_LOCAL_CONNECTOR = "UseLocalConnector";
        #endregion

    }
}
