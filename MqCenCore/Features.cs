using CyneZo;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MqCenCore
{
    public static class GroupFeature
    {
        /// <summary>The features a user group may be given (tblFeatures holds their names).</summary>
        public enum Features
        {
            MODIFY = 1
        }
    }

    /// <summary>A user group named by the code (its ID, or 0 when it is known by name).</summary>
    public class DeclaredUserGroup
    {
        public DeclaredUserGroup(int id, string name)
        {
            ID = id;
            Name = name;
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
    }

    /// <summary>A feature of the product that user groups are given.</summary>
    public class Feature
    {
        public GroupFeature.Features ID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>The user groups a user belongs to (tblUserGroupMembers of the licence database).</summary>
    public class UserGroupCollection : IEnumerable<int>
    {
        private readonly MqCensusSessionCore _session;
        private List<int> _groupIDs = new List<int>();

        public UserGroupCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        public void Load(int userID)
        {
            var sql = new SQLStatementBuilder();
            sql.Select("nGroupID", "tblUserGroupMembers");
            sql.AddEqualCondition("nUserID", userID);
            _groupIDs = (_session.LicenceStore.Execute_GetIDs(sql) ?? new int[0]).ToList();
        }

        public IEnumerator<int> GetEnumerator()
        {
            return _groupIDs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The features given to user groups (tblGroupFeatures), with their names (tblFeatures).</summary>
    public class FeatureCollection : IEnumerable<Feature>
    {
        private readonly MqCensusSessionCore _session;
        private readonly List<Feature> _features = new List<Feature>();

        public FeatureCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>Adds the features of the groups (one entry per group that has it).</summary>
        public void Load(UserGroupCollection groups)
        {
            int[] groupIDs = groups.ToArray();
            if (groupIDs.Length == 0)
            {
                return;
            }
            string sql = "SELECT f.[nID], f.[tName] FROM [tblGroupFeatures] g INNER JOIN [tblFeatures] f ON f.[nID]=g.[nFeatureID] WHERE g.[nGroupID] IN ("
                + string.Join(",", groupIDs) + ") ORDER BY f.[nID]";
            foreach (DataRow row in _session.LicenceStore.ExecuteQuery(sql).Tables[0].Rows)
            {
                _features.Add(new Feature { ID = (GroupFeature.Features)VNDataRow.GetL(row, "nID"), Name = VNDataRow.Get(row, "tName") });
            }
        }

        public bool Exists(GroupFeature.Features feature)
        {
            return _features.Any(f => f.ID == feature);
        }

        public IEnumerator<Feature> GetEnumerator()
        {
            return _features.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public partial class MqCensusSessionCore
    {
        private FeatureCollection _features;

        /// <summary>The features of the user's groups.</summary>
        public FeatureCollection Features
        {
            get
            {
                if (_features == null)
                {
                    var groups = new UserGroupCollection(this);
                    groups.Load(UserID);
                    _features = new FeatureCollection(this);
                    _features.Load(groups);
                }
                return _features;
            }
        }
    }
}
