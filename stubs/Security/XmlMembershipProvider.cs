// Stand-in: a MembershipProvider over a small XML file of users, in place of the SQL Server
// membership database the app would use. Passwords are kept as SHA256 hex of their UTF-8 text.
// File ~/App_Data/users.xml:
//   <users><user name="admin" password="{sha256 hex}" email="..."><role>Administrators</role></user></users>
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Hosting;
using System.Web.Security;
using System.Xml.Linq;

namespace PelneLia.Stubs
{
    public class XmlMembershipProvider : MembershipProvider
    {
        public override string ApplicationName { get; set; } = "/";

        /// <summary>
        /// Only the name, in any case, and the hash are compared; unlike SqlMembershipProvider,
        /// nothing counts failed attempts or locks the user, though MaxInvalidPasswordAttempts
        /// reports 5.
        /// </summary>
        public override bool ValidateUser(string username, string password)
        {
            var user = XmlUsers.Find(username);
            return user != null && password != null && (string)user.Attribute("password") == XmlUsers.Hash(password);
        }

        /// <summary>
        /// userIsOnline is ignored, while SqlMembershipProvider records the user's last activity
        /// when it is true; the provider key here is the user name, not a Guid.
        /// </summary>
        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            var user = XmlUsers.Find(username);
            if (user == null)
                return null;
            var userName = (string)user.Attribute("name");
            return new MembershipUser(Name, userName, userName, (string)user.Attribute("email"), null, null,
                true, false, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue);
        }

        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            return GetUser(Convert.ToString(providerUserKey), userIsOnline);
        }

        // The members below are not used by the app: the stand-in does not support them.

        public override bool EnablePasswordRetrieval => false;
        public override bool EnablePasswordReset => false;
        public override bool RequiresQuestionAndAnswer => false;
        public override int MaxInvalidPasswordAttempts => 5;
        public override int PasswordAttemptWindow => 10;
        public override bool RequiresUniqueEmail => false;
        public override MembershipPasswordFormat PasswordFormat => MembershipPasswordFormat.Hashed;
        public override int MinRequiredPasswordLength => 1;
        public override int MinRequiredNonAlphanumericCharacters => 0;
        public override string PasswordStrengthRegularExpression => string.Empty;

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status) { throw new NotSupportedException(); }
        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) { throw new NotSupportedException(); }
        public override string GetPassword(string username, string answer) { throw new NotSupportedException(); }
        public override bool ChangePassword(string username, string oldPassword, string newPassword) { throw new NotSupportedException(); }
        public override string ResetPassword(string username, string answer) { throw new NotSupportedException(); }
        public override void UpdateUser(MembershipUser user) { throw new NotSupportedException(); }
        public override bool UnlockUser(string userName) { throw new NotSupportedException(); }
        public override bool DeleteUser(string username, bool deleteAllRelatedData) { throw new NotSupportedException(); }
        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override int GetNumberOfUsersOnline() { throw new NotSupportedException(); }
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override string GetUserNameByEmail(string email) { throw new NotSupportedException(); }
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Reads the users file of the stand-in providers.
    /// </summary>
    internal static class XmlUsers
    {
        public static XElement Find(string userName)
        {
            return XDocument.Load(HostingEnvironment.MapPath("~/App_Data/users.xml")).Root.Elements("user").FirstOrDefault(u => string.Equals((string)u.Attribute("name"), userName, StringComparison.OrdinalIgnoreCase));
        }

        public static string Hash(string password)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(password)).Select(b => b.ToString("x2")));
        }
    }
}
