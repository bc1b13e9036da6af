// Part of the host example: stand-in for the outside store of the web application's forms users (in SharePoint an
// ASP.NET membership provider such as SQL's aspnetdb). Its users, with their e-mail and a salted password hash, are
// kept in App_Data/membership.xml under the web root; the host's `membership add` verb adds them.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Hosting;
using System.Web.Security;
using System.Xml.Linq;

namespace SPHost
{
    public class FormsMembershipProvider : MembershipProvider
    {
        private static readonly object SyncRoot = new object();

        public override string ApplicationName { get; set; }

        public override bool EnablePasswordReset
        {
            get { return false; }
        }

        public override bool EnablePasswordRetrieval
        {
            get { return false; }
        }

        public override int MaxInvalidPasswordAttempts
        {
            get { return 0; }
        }

        public override int MinRequiredNonAlphanumericCharacters
        {
            get { return 0; }
        }

        public override int MinRequiredPasswordLength
        {
            get { return 1; }
        }

        public override int PasswordAttemptWindow
        {
            get { return 0; }
        }

        public override MembershipPasswordFormat PasswordFormat
        {
            get { return MembershipPasswordFormat.Hashed; }
        }

        public override string PasswordStrengthRegularExpression
        {
            get { return string.Empty; }
        }

        public override bool RequiresQuestionAndAnswer
        {
            get { return false; }
        }

        public override bool RequiresUniqueEmail
        {
            get { return false; }
        }

        private static string StorePath
        {
            get { return Path.Combine(HostingEnvironment.ApplicationPhysicalPath, "App_Data", "membership.xml"); }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, new NameValueCollection());
        }

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            lock (SyncRoot)
            {
                XElement store = Load();
                if (Find(store, username) != null)
                {
                    status = MembershipCreateStatus.DuplicateUserName;
                    return null;
                }

                string salt = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                store.Add(new XElement("user", new XAttribute("name", username), new XAttribute("email", email ?? string.Empty), new XAttribute("salt", salt), new XAttribute("hash", Hash(salt, password)), new XAttribute("created", DateTime.Now.ToString("o"))));
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                store.Save(StorePath);
                status = MembershipCreateStatus.Success;
                return User(Find(store, username));
            }
        }

        public override bool ValidateUser(string username, string password)
        {
            XElement user = Find(Load(), username);
            return user != null && (string)user.Attribute("hash") == Hash((string)user.Attribute("salt"), password ?? string.Empty);
        }

        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            XElement user = Find(Load(), username);
            return user == null ? null : User(user);
        }

        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            MembershipUserCollection users = new MembershipUserCollection();
            XElement[] found = Load().Elements("user").Where(u => string.Equals((string)u.Attribute("email"), emailToMatch, StringComparison.OrdinalIgnoreCase)).ToArray();
            foreach (XElement user in found.Skip(pageIndex * pageSize).Take(pageSize))
            {
                users.Add(User(user));
            }

            totalRecords = found.Length;
            return users;
        }

        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            throw new NotSupportedException();
        }

        public override string GetUserNameByEmail(string email)
        {
            throw new NotSupportedException();
        }

        public override int GetNumberOfUsersOnline()
        {
            throw new NotSupportedException();
        }

        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            throw new NotSupportedException();
        }

        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
        {
            throw new NotSupportedException();
        }

        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            throw new NotSupportedException();
        }

        public override string GetPassword(string username, string answer)
        {
            throw new NotSupportedException();
        }

        public override string ResetPassword(string username, string answer)
        {
            throw new NotSupportedException();
        }

        public override bool UnlockUser(string userName)
        {
            throw new NotSupportedException();
        }

        public override void UpdateUser(MembershipUser user)
        {
            throw new NotSupportedException();
        }

        private static XElement Load()
        {
            lock (SyncRoot)
            {
                return File.Exists(StorePath) ? XElement.Load(StorePath) : new XElement("users");
            }
        }

        private static XElement Find(XElement store, string username)
        {
            return store.Elements("user").FirstOrDefault(u => string.Equals((string)u.Attribute("name"), username, StringComparison.OrdinalIgnoreCase));
        }

        private static string Hash(string salt, string password)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + password)));
            }
        }

        private MembershipUser User(XElement user)
        {
            DateTime created = DateTime.Parse((string)user.Attribute("created"), null, System.Globalization.DateTimeStyles.RoundtripKind);
            return new MembershipUser(Name, (string)user.Attribute("name"), (string)user.Attribute("name"), (string)user.Attribute("email"), null, null, true, false, created, created, created, created, DateTime.MinValue);
        }
    }
}
