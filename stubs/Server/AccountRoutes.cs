// Stand-in for the GarveDor cloud web API: login and the user's own settings. Token, security/*,
// home/ChangeCustomer, usersettings/* and appmanager/UpdateInfo.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GarveDor.Server
{
    public static class AccountRoutes
    {
        public static void Register(Dictionary<string, Route> routes)
        {
            routes.On("Token", Token, anonymous: true);
            routes.On("security/GetUserInfo", GetUserInfo);
            routes.On("security/SendResetPasswordLink", SendResetPasswordLink, anonymous: true);
            routes.On("home/ChangeCustomer", ChangeCustomer);
            routes.On("usersettings/GetUnitGroups", c => UnitGroups(c, c.User));
            routes.On("usersettings/GetUnitGroupsAnon", c => UnitGroups(c, null), anonymous: true);
            routes.On("usersettings/SaveUnitPrefs", SaveUnitPrefs);
            routes.On("appmanager/UpdateInfo", UpdateInfo);
        }

        // OAuth-style password grant. Any Authorization or X-Spectrum-App header is ignored here.
        private static Reply Token(Call c)
        {
            if (!J.Same(c.Args.Str("grant_type"), "password"))
            {
                return Reply.Raw(400, new JObject { ["error"] = "unsupported_grant_type" });
            }
            var user = c.Store.FindUser(c.Args.Str("username"));
            if (user == null || user.Str("Password") != c.Args.Str("password"))
            {
                return Reply.Raw(400, new JObject { ["error"] = "invalid_grant", ["error_description"] = "The user name or password is incorrect." });
            }
            return Reply.Json(new JObject
            {
                ["access_token"] = c.Store.IssueToken(user),
                ["token_type"] = "bearer",
                ["expires_in"] = 1209599,
                ["userName"] = user.Str("Email"),
            });
        }

        private static Reply GetUserInfo(Call c)
        {
            var accounts = new JArray(c.Store.Accounts(c.User).Select(id => new JObject
            {
                ["Id"] = id,
                ["Name"] = c.Store.FindCustomer(id)?.Str("Name") ?? "",
            }));
            return Reply.Json(new JObject
            {
                ["UserName"] = c.User.Str("Email"),
                ["CustomerName"] = c.Customer.Str("Name"),
                ["CustomerId"] = c.CustomerId,
                ["IsReadOnly"] = c.User.Bool("IsReadOnly"),
                ["IsAdmin"] = c.User.Bool("IsAdmin"),
                ["AccountList"] = accounts,
            });
        }

        // No mail is sent: the request is recorded in Store.ResetRequests.
        private static Reply SendResetPasswordLink(Call c)
        {
            string email = c.Args.Required("Email");
            var user = c.Store.FindUser(email);
            c.Store.ResetRequests.Add(new JObject { ["Email"] = email, ["Known"] = user != null, ["Time"] = c.Store.NowS });
            return Reply.Json(new JObject
            {
                ["Status"] = user != null,
                ["Message"] = user != null ? "A reset link has been sent to " + email + "." : "No account was found for " + email + ".",
            });
        }

        private static Reply ChangeCustomer(Call c)
        {
            string id = c.Args.Required("postedCustomerIdToChange");
            if (!c.Store.CanUse(c.User, id))
            {
                throw new ApiException(403, "This user has no access to customer " + id + ".");
            }
            c.Store.SetCurrentCustomer(c.User, id);
            return Reply.Empty();
        }

        // SelectedId = the user's preferred unit of the group, 0 = "Use Native Unit" (always 0 anonymously).
        private static Reply UnitGroups(Call c, JObject user)
        {
            var groups = new JArray();
            foreach (var group in c.Store.UnitGroups.OfType<JObject>())
            {
                int groupId = group.Int("Id") ?? 0;
                groups.Add(new JObject
                {
                    ["Id"] = groupId,
                    ["Name"] = group.Str("Name"),
                    ["SelectedId"] = user == null ? 0 : c.Store.UnitPref(user, groupId),
                    ["Units"] = group.Arr("Units")?.DeepClone() ?? new JArray(),
                });
            }
            return Reply.Json(groups);
        }

        // {"UnitPrefs":[{"GroupId":1,"UnitId":2}]}: only the groups sent change; UnitId 0 = back to native.
        private static Reply SaveUnitPrefs(Call c)
        {
            if (!(c.Args.Token("UnitPrefs") is JArray prefs))
            {
                throw new ApiException(400, "UnitPrefs must be a list of {GroupId, UnitId}.");
            }
            var changes = new List<(int Group, int Unit)>();
            foreach (var pref in prefs.OfType<JObject>())
            {
                int groupId = pref.Int("GroupId") ?? -1;
                int unitId = pref.Int("UnitId") ?? 0;
                var group = c.Store.UnitGroups.OfType<JObject>().FirstOrDefault(g => g.Int("Id") == groupId);
                if (group == null || (unitId != 0 && !group.Arr("Units").OfType<JObject>().Any(u => u.Int("Id") == unitId)))
                {
                    throw new ApiException(400, "Unit " + unitId + " is not in unit group " + groupId + ".");
                }
                changes.Add((groupId, unitId));
            }
            var saved = c.User.Arr("UnitPrefs") ?? new JArray();
            c.User.Set("UnitPrefs", saved);
            foreach (var (groupId, unitId) in changes)
            {
                foreach (var old in saved.OfType<JObject>().Where(p => p.Int("GroupId") == groupId).ToList())
                {
                    saved.Remove(old);
                }
                if (unitId != 0)
                {
                    saved.Add(new JObject { ["GroupId"] = groupId, ["UnitId"] = unitId });
                }
            }
            return Reply.Empty();
        }

        // The app's push registration; the latest one per user is kept.
        private static Reply UpdateInfo(Call c)
        {
            var registration = new JObject { ["UserName"] = c.User.Str("Email"), ["Updated"] = c.Store.NowS };
            foreach (string key in new[] { "InstallId", "DeviceId", "Token", "RegId", "Platform", "DeviceInfo" })
            {
                registration[key] = c.Args.Str(key);
            }
            c.Store.Registrations[c.User.Str("Email")] = registration;
            return Reply.Empty();
        }
    }
}
