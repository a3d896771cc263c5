using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>A location of the installation: a value of the users' Location choice list.</summary>
    public class VNLocation
    {
        public VNLocation(MqCensusSessionCore session, int id)
        {
            ID = id;
        }

        public int ID { get; private set; }
    }

    /// <summary>
    /// The installation's locations: the choice list of the users' Location field, which the
    /// location fields of other projects share. Aliases are the list's Alias_ columns.
    /// </summary>
    public class VNLocationCollection
    {
        private readonly MqCensusSessionCore _session;

        public VNLocationCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        private ChoiceTable Locations
        {
            get { return _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location).ChoiceValues; }
        }

        /// <summary>The location with that ID, name or alias (null for none).</summary>
        public VNLocation FirstWithAnyKey(string key)
        {
            ChoiceTable locations = Locations;
            if (key.IsNumeric() && locations.ValueExists(MqCenUtils.IfNullL(key)))
            {
                return new VNLocation(_session, MqCenUtils.IfNullL(key));
            }
            locations.FirstNameFromAlias(key, out int id);
            return id > 0 ? new VNLocation(_session, id) : null;
        }

        /// <summary>
        /// The location of that name or alias in the field's choice list; when there is none and
        /// create is set, a new one of that name (null otherwise).
        /// </summary>
        public VNLocation FindMatchOrCreateInLevel(string name, VNLocation parent, Field field, bool create = true)
        {
            ChoiceTable locations = field.ChoiceValues;
            locations.FirstNameFromAlias(name, out int id);
            if (id <= 0 && create && !string.IsNullOrWhiteSpace(name))
            {
                id = locations.AddChoiceToDB(name.Trim());
                MqEventLog.LogInformation("Added the location " + name + " (" + id + ") to " + locations.SourceTableName);
            }
            return id > 0 ? new VNLocation(_session, id) : null;
        }
    }
}
