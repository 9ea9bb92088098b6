// Stand-in: a RoleProvider over the XML users file of XmlMembershipProvider (the <role> elements of
// each <user>), in place of the SQL Server role database the app would use. Read-only.
using System;
using System.Linq;
using System.Web.Security;

namespace PelneLia.Stubs
{
    public class XmlRoleProvider : RoleProvider
    {
        public override string ApplicationName { get; set; } = "/";

        public override string[] GetRolesForUser(string username)
        {
            var user = XmlUsers.Find(username);
            return user == null ? new string[0] : user.Elements("role").Select(r => r.Value).ToArray();
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            return GetRolesForUser(username).Contains(roleName, StringComparer.OrdinalIgnoreCase);
        }

        // The members below are not used by the app: the stand-in does not support them.

        public override string[] GetAllRoles() { throw new NotSupportedException(); }
        public override bool RoleExists(string roleName) { throw new NotSupportedException(); }
        public override string[] GetUsersInRole(string roleName) { throw new NotSupportedException(); }
        public override string[] FindUsersInRole(string roleName, string usernameToMatch) { throw new NotSupportedException(); }
        public override void CreateRole(string roleName) { throw new NotSupportedException(); }
        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole) { throw new NotSupportedException(); }
        public override void AddUsersToRoles(string[] usernames, string[] roleNames) { throw new NotSupportedException(); }
        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames) { throw new NotSupportedException(); }
    }
}
