/*
 * Expands a Google group into the email addresses of its user members, following nested groups
 * recursively. The top-level group is looked up by name to find its ID, then its members are read
 * in pages of 100 through GoogleConnector.ExecuteRequest. Each group member becomes a new
 * GoogleGroup that shares the same set of expanded IDs, so each group is expanded at most once and
 * cycles end. A page that cannot be read, at any depth, makes the whole result null rather than a
 * shorter list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Requests;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    public class GoogleGroup
    {
        /// <summary>
        /// The member Type value that marks a nested group. Any other type is treated as a user,
        /// and its Email is taken.
        /// </summary>
        private const string MEMBER_TYPE_GROUP = "GROUP";
        private const string MEMBER_TYPE_USER = "MEMBER";

        DirectoryService _gdirectorySvc = null;
        ImportRule _importRule = null;
        string _groupName = null;
        // The IDs of the groups expanded so far, shared with the nested groups so that a cycle
        // ends; a nested group is given by its ID.
        readonly HashSet<string> _groupsExpanded;
        /// <summary>
        /// True when this instance was built for a nested member, whose name is already a Google
        /// ID, so GetID skips the name lookup.
        /// </summary>
        readonly bool _isNested;

        public GoogleGroup(string groupName, DirectoryService gdirectorySvc, ImportRule importRule, HashSet<string> groupsExpanded = null)
        {
            _gdirectorySvc = gdirectorySvc;
            _importRule = importRule;
            _groupName = groupName;
            _isNested = groupsExpanded != null;
            _groupsExpanded = groupsExpanded ?? new HashSet<string>();
        }

        /// <summary>
        /// Fetches one page of members. As a side effect it moves request.PageToken to the next
        /// page, which the caller's loop relies on. If the page is empty, the token is left
        /// unchanged and an empty list comes back; a page that could not be read gives null.
        /// </summary>
        private List<string> GetMemberUsers_OnePage(MembersResource.ListRequest request)
        {
            List<string> memberUserEmails = new List<string>();

            string log = DateTime.Now + ": ";
            if (!string.IsNullOrEmpty(request.PageToken))
            {
                log += " ... now getting the next page of users from the group " + _groupName + " (page token " + request.PageToken + ")";
            }
            else
            {
                log += "Querying the users in group "+ _groupName + " -tenant:" + _importRule.TenantID;
            }

            try
            {
                _importRule.Logger.LogInformation(log);

                // Retries on rate-limit or internal errors happen inside ExecuteRequest. A null
                // response, after retries run out or after a non-retriable error, makes this page
                // null.
                var response = GoogleConnector.ExecuteRequest<Google.Apis.Admin.Directory.directory_v1.Data.Members>(request, _importRule, request.PageToken);
                if (response != null)
                {
                    var users = response.MembersValue;
                    if (users != null && users.Count > 0)
                    {
                        foreach (var user in users)
                        {
                            // Each nested group is expanded once. The same user reached through
                            // several groups is added once for each path, because emails are not
                            // de-duplicated.
                            if (user.Type == MEMBER_TYPE_GROUP)
                            {
                                // HashSet.Add returns false for an ID already present, so a group
                                // reached a second time, or a cycle back to an ancestor, is
                                // skipped.
                                if (!_groupsExpanded.Add(user.Id)) continue;
                                //The member is a group that itself contains users.
                                _importRule.Logger.LogInformation("\nOne member is a group: " + user.Id + ", so we'll get the members inside...");

                                //Get the members of that member group (recursive):
                                GoogleGroup memberGroup = new GoogleGroup(user.Id, _gdirectorySvc, _importRule, _groupsExpanded);
                                // A nested group that fails returns null, so AddRange throws, and
                                // the catch below turns this whole page into null.
                                memberUserEmails.AddRange(memberGroup.GetAllMemberUsers());
                            }
                            else
                            {
                                //The member is actually a user.
                                memberUserEmails.Add(user.Email);
                            }
                        }

                        //Get the next page (if any)
                        request.PageToken = response.NextPageToken;                        
                    }
                }
                else
                {
                    memberUserEmails = null;
                }
                _importRule.Logger.LogInformation("Member Users: " + VNString.JSON_Serialize(memberUserEmails));                
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                memberUserEmails = null;
            }
            return memberUserEmails;
        }
        /// <summary>
        /// Resolves the group name to its Google ID with a Groups.List query name='&lt;name&gt;',
        /// taking the first match. Nested groups and empty names return the name unchanged. When
        /// nothing matches or the lookup throws, the name is returned; when nothing matches, every
        /// group of the tenant is also logged to help spot the right one.
        /// </summary>
        public string GetID()
        {
            string id = _groupName;
            try
            {
                //Get the group id
                if (!string.IsNullOrEmpty(_groupName) && !_isNested)
                {
                    var request = _gdirectorySvc.Groups.List();
                    request.Customer = _importRule.TenantID;
                    request.Query = "name=" + VNString.SurroundSingleQuote(_groupName);

                    var response = GoogleConnector.ExecuteRequest<Google.Apis.Admin.Directory.directory_v1.Data.Groups>(request, _importRule, "");
                    if (response != null && response.GroupsValue != null && response.GroupsValue.Count > 0)
                    {
                        id = response.GroupsValue[0].Id;
                        _importRule.Logger.LogInformation("Found " + id + " as the ID of group " + _groupName, MqEventLog.EventLogLevel.MoreDetailOrMoreVerbose);
                    }
                    else
                    {
                        _importRule.Logger.LogInformation("Did not find the specified Google group: " + _groupName);
                        MqEventLog.LogError("Did not find the specified Google group: " + _groupName);
                        LogAllGroups(_gdirectorySvc, _importRule);
                    }
                }                
                
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return id;
        }
        /// <summary>
        /// Collects the emails of all user members, paging until a page is empty, unreadable, or
        /// has no next token. Each call on the same instance adds the ID to the shared set again
        /// and reads all pages again.
        /// </summary>
        public List<string> GetAllMemberUsers()
        {
            List<string> memberUserEmails = new List<string>();

            try
            {
                string id = GetID();
                if (string.IsNullOrEmpty(id))
                {
                    id = _groupName; //Sometimes the group name is just going to be an id, so let's pass through it.
                }
                // Marking this group as expanded before reading it means a nested member that
                // points back here is skipped. For a nested group, the ID was already added by the
                // parent, and this Add does nothing.
                _groupsExpanded.Add(id);

                var request = _gdirectorySvc.Members.List(id);
                request.MaxResults = 100;

                var users = GetMemberUsers_OnePage(request);
                // users is null when a page failed. An empty page ends the loop the same way as
                // the last page.
                while (users != null && request != null && users.Count > 0)
                {
                    memberUserEmails.AddRange(users);
                    
                    if (!string.IsNullOrEmpty(request.PageToken))
                    {
                        _importRule.Logger.LogInformation(DateTime.Now + ": querying the next page for users in the Google group name: " + _groupName);
                        users = GetMemberUsers_OnePage(request);
                    }
                    else
                    {
                        _importRule.Logger.LogInformation(DateTime.Now + ": no next page to get for users in the Google group name: " + _groupName);
                        break;
                    }
                }
                // A page that could not be read leaves the members unknown (null), not fewer.
                if (users == null)
                {
                    memberUserEmails = null;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                memberUserEmails = null;
            }
            return memberUserEmails;
        }

        /// <summary>
        /// Logs the name, email and ID of every group of the tenant, following page tokens until
        /// none is returned. A null response ends the listing, and the groups gathered so far are
        /// still logged. An exception skips the summary line.
        /// </summary>
        public static void LogAllGroups(DirectoryService gdirectorySvc, ImportRule importRule)
        {
            string groupsStr = "";
            int groupsCount = 0;
            try
            {
                var request = gdirectorySvc.Groups.List();
                request.Customer = importRule.TenantID;

                var response = GoogleConnector.ExecuteRequest<Google.Apis.Admin.Directory.directory_v1.Data.Groups>(request, importRule, request.PageToken);
                while (response != null && response.GroupsValue != null && response.GroupsValue.Count > 0)
                {
                    foreach (var group in response.GroupsValue)
                    {
                        groupsStr += group.Name + "; Email: " + group.Email + "; ID: " + group.Id + "\n";
                        groupsCount++;
                    }
                    request.PageToken = response.NextPageToken;
                    if (!string.IsNullOrEmpty(request.PageToken))
                    {
                        response = GoogleConnector.ExecuteRequest<Google.Apis.Admin.Directory.directory_v1.Data.Groups>(request, importRule, request.PageToken);
                    }
                    else
                    {
                        response = null;
                    }
                }
                importRule.Logger.LogInformation("All groups found (" + groupsCount + "):\n" + groupsStr);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
