using CyneZo;
using MqUtilsNET;
using System;
using System.Globalization;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// A location of the installation: a value of the users' Location choice list. A location's
    /// name is its full name, its levels (country, city, school, ...) joined with '\'.
    /// </summary>
    public class VNLocation
    {
        private readonly MqCensusSessionCore _session;

        /// <summary>The levels of a full name (Child: the last one).</summary>
        public enum LevelEnum
        {
            Country = 1,
            City = 2,
            School = 3,
            Child = 99
        }

        public VNLocation(MqCensusSessionCore session, int id)
        {
            _session = session;
            ID = id;
        }

        public int ID { get; private set; }
        /// <summary>A new location's own name, level, the names of the levels above it, and state.</summary>
        public string ShortName { get; set; }
        public LevelEnum Level { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public Role.Status Status { get; set; }
        public int ParentID { get; private set; }

        public void SetParentID(int parentID)
        {
            ParentID = parentID;
        }

        /// <summary>Adds the location under its full name (the country and city above its level, then its own); its ID.</summary>
        public int Add()
        {
            string[] above = Level == LevelEnum.Country ? new string[0] : Level == LevelEnum.City ? new[] { Country } : new[] { Country, City };
            ID = _session.Locations.Choices.AddChoiceToDB(string.Join(" \\ ", above.Concat(new[] { ShortName }).Where(n => !string.IsNullOrEmpty(n))));
            return ID;
        }

        public string ResolveFullName()
        {
            return _session.Locations.Choices.GetName(ID);
        }

        /// <summary>The full name down to that level (e.g. 3: country, city, school).</summary>
        public string ResolveFullName(int levels)
        {
            return string.Join(" \\ ", ResolveFullName().Split('\\').Select(l => l.Trim()).Take(levels));
        }

        /// <summary>The name of the level in a full name ("" when it has none).</summary>
        public static string ParseShortName(string fullName, LevelEnum level)
        {
            string[] levels = (fullName ?? "").Split('\\').Select(l => l.Trim()).ToArray();
            return level == LevelEnum.Child ? levels.Last() : levels.ElementAtOrDefault((int)level - 1) ?? "";
        }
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

        internal ChoiceTable Choices
        {
            get { return _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location).ChoiceValues; }
        }

        public VNLocation Get(int id)
        {
            return new VNLocation(_session, id);
        }

        /// <summary>The location with that ID, name or alias (null for none).</summary>
        public VNLocation FirstWithAnyKey(string key)
        {
            ChoiceTable locations = Choices;
            if (key.IsNumeric() && locations.ValueExists(MqCenUtils.IfNullL(key)))
            {
                return new VNLocation(_session, MqCenUtils.IfNullL(key));
            }
            locations.FirstNameFromAlias(key, out int id);
            return id > 0 ? new VNLocation(_session, id) : null;
        }

        /// <summary>
        /// Brings in the locations that imports named but could not match (a person's
        /// External_Location): a person who has one and no location gets the location of that
        /// name or alias, added when it is new.
        /// </summary>
        public void Import()
        {
            VNProject users = _session.Projects.GetUsersProject();
            Field field = users.Fields.GetField(UserAccount.DtsFields.Location);
            var sql = new SQLStatementBuilder();
            sql.AddCondition_IsNotNull(UserAccount.DtsFields.External_Location);
            sql.AddCondition_IsNull(UserAccount.DtsFields.Location);
            foreach (int id in users.Records.GetIDs(sql))
            {
                DtsRecord person = users.Records.GetRecord(id);
                VNLocation location = FindMatchOrCreateInLevel(person.GetFieldValueS(UserAccount.DtsFields.External_Location), null, field);
                if (location != null)
                {
                    person.UpdateField(field.ID, location.ID);
                }
            }
        }

        /// <summary>The English name of the country of an ISO code ("" when it is unknown).</summary>
        public static string GetCountryName(string countryCode)
        {
            try
            {
                return new RegionInfo(countryCode).EnglishName;
            }
            catch (ArgumentException)
            {
                return "";
            }
        }

        /// <summary>The first location whose last level is that name (null for none).</summary>
        public VNLocation GetByShortName(string shortName)
        {
            ChoiceValue found = Choices.GetChoices().FirstOrDefault(c => string.Equals(VNLocation.ParseShortName(c.Name, VNLocation.LevelEnum.Child), shortName, StringComparison.OrdinalIgnoreCase));
            return found == null ? null : new VNLocation(_session, found.ID);
        }

        /// <summary>
        /// The location of the most precise level an outside system gives (building or school,
        /// else city, else country), found or, with create, added.
        /// </summary>
        public VNLocation FindBestMatchFromExternalLocation(LocationBase location, Field field, bool create)
        {
            string name = new[] { location.Building_School, location.City, location.Country }.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
            return name == null ? null : FindMatchOrCreateInLevel(name, null, field, create);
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
