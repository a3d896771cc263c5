using CyneZo;
using System.Collections.Generic;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// A configuration item of the installation: a record of the Configuration project, whose
    /// fields (DtsFields) hold the settings of an integration, a schedule or a feature.
    /// </summary>
    public class ConfigurationItem
    {
        /// <summary>Configuration records read by the web apps.</summary>
        public enum DtsRecords
        {
            VectorDiscoverySettings = 40,
            SCCMSettings = 41
        }

        /// <summary>Configuration records that the settings pages edit.</summary>
        public enum ConfigurationData
        {
            AddAssets = 32
        }

        public static class DtsFields
        {
            public static readonly DeclaredDtsField AddAssetsFields = new DeclaredDtsField(2, "mAddAssetsFields");
            public static readonly DeclaredDtsField AddAssetsUniqueFields = new DeclaredDtsField(3, "mAddAssetsUniqueFields");
            public static readonly DeclaredDtsField EntitiesToSynchronize = new DeclaredDtsField(4, "mEntitiesToSynchronize");
        }
    }

    /// <summary>What a discovery connector (SCCM, the product's discovery agents) may bring in.</summary>
    public enum DtsEntitiesToSynchronize
    {
        SCCM_Desktop = 1,
        SCCM_Laptop = 2,
        SCCM_Monitor = 3,
        SCCM_Printer = 4,
        SCCM_Server = 5,
        AppGal = 6,
        VectorDiscovery_Desktop = 7,
        VectorDiscovery_Server = 8,
        VectorDiscovery_NetworkAppliance = 9
    }

    /// <summary>
    /// The value of a multi-choice field: the names of its chosen values, stored joined with
    /// DELIMITER.
    /// </summary>
    public class MultiChoiceValues
    {
        public const char DELIMITER = ';';

        public MultiChoiceValues()
        {
        }

        public MultiChoiceValues(string encoded)
        {
            Values.AddRange((encoded ?? "").Split(DELIMITER).Select(v => v.Trim()).Where(v => v.Length > 0));
        }

        public List<string> Values { get; } = new List<string>();

        public string GetValue()
        {
            return string.Join(DELIMITER.ToString(), Values);
        }

        /// <summary>The IDs of the values in the field's choice list (names it lacks are left out).</summary>
        public List<int> ValueIDs(Field field)
        {
            return Values.Select(v => field.ChoiceValues.GetID(v)).Where(id => id != ChoiceTable.ID_NotFound).ToList();
        }
    }
}
