/*
 * Resolves a user or group name to a login name and numeric id on a SharePoint web through the
 * client object model. GetUserId tries the name as a user, then as a user with its domain part
 * removed, then both forms as a site group, stopping at the first hit. All lookups share one cache
 * keyed case-insensitively and guarded by a lock on the cache. GetUserId also stores its final
 * result, null included, under the name the caller passed, unless that key is already present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement.Users
{
    public class UsersResolver
    {
        private readonly ClientContextEx _context;
        /// <summary>
        /// Shared by user and group lookups, so a name cached by either is answered from the cache
        /// by both.
        /// </summary>
        private readonly QueuedCache<string, UserId> _cache = new QueuedCache<string, UserId>(20000, StringComparer.OrdinalIgnoreCase);

        public UsersResolver(ClientContextEx context)
        {
            // The caller's context is locked only while cloning; all later calls use the clone.
            lock (context)
            {
                _context = context.Clone();
            }
        }

        public UserId GetUserId(string displayName)
        {
            UserId result = null;

            result = FindUserId(CleanupUsername(displayName, false));
            if (result == null)
            {
                result = FindUserId(CleanupUsername(displayName, true));
            }
            if (result == null)
            {
                result = FindGroupId(CleanupUsername(displayName, false));
            }
            if (result == null)
            {
                result = FindGroupId(CleanupUsername(displayName, true));
            }
            if (result != null && result.AccountName != null)
            {
                if (result.AccountName == @"SHAREPOINT\system") //do not return system account (to not change modified by)
                    result = null;
            }

            // Stored under the raw input, which may differ from the cleaned keys the Find methods
            // use.
            AddToCache(displayName, result);
            return result;
        }

        protected UserId FindUserId(string displayName)
        {
            UserId userId = null;
            lock (_cache)
            {
                if (_cache.TryGetValue(displayName, out userId))
                {
                    return userId;
                }
            }
            try
            {
                User user = null;
                // EnsureUser and the load of LoginName and Id are queued inside Execute; user is
                // read only after Execute returns.
                _context.Execute(() =>
                {
                    user = _context.Web.EnsureUser(displayName);
                    _context.Load(user, u => u.LoginName, u => u.Id);
                });
                userId = new UserId(user.LoginName, user.Id, true);
                AddToCache(displayName, userId);
            }
            catch (ServerException)
            {
                // Only ServerException is treated as not found; other exceptions propagate to the
                // caller.
                userId = null;
            }
            return userId;
        }

        private void AddToCache(string displayName, UserId userId)
        {
            lock (_cache)
            {
                // The first entry for a key wins; later values for that key do not replace it.
                if (!_cache.ContainsKey(displayName))
                {
                    _cache.Add(displayName, userId);
                }
            }
        }

        protected UserId FindGroupId(string displayName)
        {
            UserId userId = null;
            lock (_cache)
            {
                if (_cache.TryGetValue(displayName, out userId))
                {
                    return userId;
                }
            }
            try
            {
                IEnumerable<Group> queryResult = null;
                _context.Execute(() =>
                {
                    // Matches either login name or title, loading only Id and LoginName; the first
                    // match is used.
                    var q = _context.Web.SiteGroups.Where(g => g.LoginName == displayName || g.Title == displayName).Include(g => g.Id, g => g.LoginName);
                    queryResult = _context.LoadQuery(q);
                });
                if (queryResult.Any())
                {
                    var g = queryResult.First();
                    userId = new UserId(g.LoginName, g.Id, false);
                    AddToCache(displayName, userId);
                }
            }
            catch
             (ServerException)
            {
                userId = null;
            }
            return userId;
        }

        protected static string CleanupUsername(string username, bool removeDomain)
        {
            var idx = username.LastIndexOf('|');
            if (idx > 0 && idx != (username.Length - 1))
            {
                username = username.Substring(idx + 1);
            }
            if (removeDomain)
            {
                idx = username.IndexOf('\\');
                if (idx > 0 && idx != (username.Length - 1))
                {
                    username = username.Substring(idx + 1);
                }
                idx = username.IndexOf('@');
                if (idx > 0 && idx != (username.Length - 1))
                {
                    username = username.Substring(0, idx);
                }
            }
            return username;
        }

        public bool TryGetUserId(string displayName, out UserId userId)
        {
            userId = GetUserId(displayName);
            return userId != null;
        }

        public class UserId
        {
            /// <summary>
            /// IsUser is true for results from FindUserId and false for site groups.
            /// </summary>
            public UserId(string accountName, int id, bool isUser)
            {
                AccountName = accountName;
                Id = id;
                IsUser = isUser;
            }

            public string AccountName { get; set; }
            public int Id { get; set; }
            public bool IsUser { get; set; }
        }
    }
}
