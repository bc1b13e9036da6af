using System;
using System.Text;
using System.Xml.Serialization;

namespace HarePoint.SelfService
{
    /// <summary>
    /// An account and its password, to reach Active Directory with: the administrator account of the settings, or a user's own.
    /// XML-serialized in the settings and in the view state, with the password obfuscated.
    /// </summary>
    [Serializable]
    public class Credentials
    {
        /// <summary>
        /// Initializes empty credentials (for the serializer).
        /// </summary>
        public Credentials()
            : this(string.Empty, string.Empty)
        {
        }

        /// <summary>
        /// Initializes the credentials of an account: DOMAIN\name or name@domain; a claims prefix (i:0#.w|) is dropped.
        /// </summary>
        /// <param name="login">Account name.</param>
        /// <param name="password">Password.</param>
        public Credentials(string login, string password)
        {
            login = login ?? string.Empty;
            Login = login.Substring(login.LastIndexOf('|') + 1);
            Password = password ?? string.Empty;
        }

        /// <summary>
        /// Gets or sets the account name.
        /// </summary>
        [XmlAttribute]
        public string Login { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        [XmlIgnore]
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the security identifier of the account, when known.
        /// </summary>
        [XmlAttribute]
        public string SID { get; set; }

        /// <summary>
        /// Gets or sets the obfuscated password, as it is serialized.
        /// </summary>
        [XmlElement("Password")]
        public byte[] BytePassword
        {
            get { return Obfuscate(Encoding.UTF8.GetBytes(Password ?? string.Empty)); }
            set { Password = value == null ? string.Empty : Encoding.UTF8.GetString(Obfuscate(value)); }
        }

        /// <summary>
        /// Checks whether the credentials name no account.
        /// </summary>
        /// <param name="credentials">Credentials or null.</param>
        /// <returns>True for null credentials or an empty login.</returns>
        public static bool IsNullOrEmpty(Credentials credentials)
        {
            return credentials == null || string.IsNullOrEmpty(credentials.Login);
        }

        /// <summary>
        /// XORs the bytes with a running key; applied twice, it gives the bytes back.
        /// </summary>
        private static byte[] Obfuscate(byte[] bytes)
        {
            byte[] result = new byte[bytes.Length];
            int keyOne = 1, keyTwo = 2;
            for (int i = 0; i < bytes.Length; i++)
            {
                result[i] = (byte)(bytes[i] ^ keyOne);
                keyTwo += keyOne;
                keyOne = keyTwo - keyOne;
                keyTwo &= 255;
                keyOne &= 255;
            }

            return result;
        }
    }
}
