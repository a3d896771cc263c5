/*
 * Builds HTML for a row of slider toggles, one per field, by filling in a template file from the
 * web templates folder. GetHTML joins one filled template per field and marks a field as on when
 * its ID, as a string, is in the selected list.
 */
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestEntities;
using System;
using System.Collections.Generic;
using System.IO;

namespace ServiceCensusCore {
    public class MultiChoiceUI {
        private string _sliderTemplate = "";

        public string GetHTML(List<FieldSimple> allValues, List<string> selectedValueIDs, string type) {
            string ret = "";
            foreach (FieldSimple fld in allValues) {
                bool isOn = selectedValueIDs.Exists(x => x == fld.ID.ToString());
                ret += GetSliderHTML(fld, type, isOn);
            }
            return ret;
        }

        private string GetSliderHTML(FieldSimple fld, string type, bool isOn) {
            // The template is read on the first call and reused by this instance afterwards. An
            // empty template file is read again on every call.
            if (_sliderTemplate == "") {
                string fName = Path.Combine(VIZORInstallationPaths.WebTemplatesFolder(), @"View\Misc\SliderFld.htmpl");
                _sliderTemplate = File.ReadAllText(fName);
            }
            string ret = _sliderTemplate;
            string checkSt = "";
            if (isOn)
                checkSt = " checked";
            // %1 takes the type, %2 the field ID, %3 the caption, and %4 becomes " checked" only
            // when the field is on.
            ret = ret.Replace("%1", type);
            ret = ret.Replace("%2", fld.ID.ToString());
            ret = ret.Replace("%3", fld.Caption);
            ret = ret.Replace("%4", checkSt);
            return ret;
        }
    }
}
