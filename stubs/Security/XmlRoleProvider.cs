// Stand-in: a RoleProvider over the XML users file of XmlMembershipProvider (the <role> elements of
// each <user>), in place of the SQL Server role database the app would use. Read-only.
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web.Security;
using System.Xml.Linq;

namespace PelneLia.Stubs
{
    public class XmlRoleProvider : RoleProvider
    {
        private string _fileName;

        public override void Initialize(string name, NameValueCollection config)
        {
            _fileName = XmlUsers.MapPath(config["usersFile"]);
            config.Remove("usersFile");
            base.Initialize(name, config);
        }

        public override string ApplicationName { get; set; } = "/";

        public override string[] GetRolesForUser(string username)
        {
            var user = XmlUsers.Find(_fileName, username);
            return user == null ? new string[0] : user.Elements("role").Select(r => r.Value).ToArray();
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            return GetRolesForUser(username).Contains(roleName, StringComparer.OrdinalIgnoreCase);
        }

        public override string[] GetAllRoles()
        {
            return XmlUsers.Load(_fileName).Root.Elements("user").Elements("role").Select(r => r.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public override bool RoleExists(string roleName)
        {
            return GetAllRoles().Contains(roleName, StringComparer.OrdinalIgnoreCase);
        }

        public override string[] GetUsersInRole(string roleName)
        {
            return XmlUsers.Load(_fileName).Root.Elements("user")
                .Where(u => u.Elements("role").Any(r => string.Equals(r.Value, roleName, StringComparison.OrdinalIgnoreCase)))
                .Select(u => (string)u.Attribute("name")).ToArray();
        }

        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            return GetUsersInRole(roleName).Where(u => u.IndexOf(usernameToMatch, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        }

        // The file is read-only for the stand-in.

        public override void CreateRole(string roleName) { throw new NotSupportedException(); }
        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole) { throw new NotSupportedException(); }
        public override void AddUsersToRoles(string[] usernames, string[] roleNames) { throw new NotSupportedException(); }
        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames) { throw new NotSupportedException(); }
    }
}
