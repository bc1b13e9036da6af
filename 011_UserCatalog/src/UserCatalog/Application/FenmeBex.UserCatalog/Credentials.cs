/*
 * Holds a login and password for directory access and serializes them as XML. In the XML the
 * password is written as the bytes of a reversible XOR encoding, and the plain text stays only in
 * memory.
 */
using System;
using System.Xml.Serialization;

namespace HarePoint.UserCatalog
{

    [Serializable]       
    public class Credentials:IEquatable<Credentials>
    {
        private string password;

        [XmlAttribute]
        public string Login { get; set; }

        /// <summary>
        /// Kept out of the XML; only BytePassword is serialized.
        /// </summary>
        [XmlIgnore]
        public string Password
        {
            get
            {
                return password;
            }
            private set
            {
                password = value;
            }
        }

        [XmlIgnore]
        public string EncryptedPassword
        {
            get
            {
                // XOR is its own inverse, so applying EncryptPassword twice restores the input.
                // The getter therefore encodes and the setter decodes.
                return EncryptPassword(password);
            }
            private set
            {
                password = EncryptPassword(value);
            }
        }

        [XmlArray("Password")]
        public byte[] BytePassword
        {
            get 
            {
                string hashedpasswrod = EncryptedPassword;
                int passwordlength=EncryptedPassword.Length;
                byte[] q=new byte[passwordlength];
                
                for (int i = 0; i < passwordlength; i++)
                {
                    // Keeps the low 8 bits of each character. This is exact while the plain
                    // password has no character above 255, because the XOR keys stay below 256.
                    q[i] = unchecked((byte)hashedpasswrod[i]);
                }                             
                return q;
            }
            set 
            {
                string passwordstring = "";
                foreach (byte item in value)
                {
                    passwordstring += Convert.ToChar(item);
                }
                // Assigning the encoded text through EncryptedPassword decodes it back into the
                // plain password.
                EncryptedPassword = passwordstring;
            }
        }

        public Credentials():this("","")
        { }

        public Credentials(string login, string password)
        {
            // Keeps only the text after the last '|', so "a|b" becomes "b". Without a '|' the
            // whole login is kept.
            Login  = login.Substring(login.LastIndexOf('|') + 1);
            Password = password;
        }

        static private string EncryptPassword(string pwd)
        {
            string EncryptedPass = string.Empty;
            // The XOR keys follow the Fibonacci series modulo 256: 1, 2, 3, 5, 8, 13 and so on,
            // one key per character.
            int keyOne = 1, keyTwo = 2;
            /* encrypt */
            for (int i = 0; i < pwd.Length; i++)
            {
                EncryptedPass += (char)(pwd[i] ^ keyOne);
                keyTwo += keyOne;
                // keyOne takes the old keyTwo before masking, so the pair moves forward like
                // consecutive Fibonacci numbers.
                keyOne = keyTwo - keyOne;
                keyTwo &= 255;
                keyOne &= 255;
            }
            return EncryptedPass;
        }


        public bool Equals(Credentials other)
        {
            // The logins are compared without regard to case, but the passwords must match
            // exactly.
            return Login.Equals(other.Login, StringComparison.InvariantCultureIgnoreCase) && Password.Equals(other.Password, StringComparison.InvariantCulture);
        }

        public static bool IsNullOrEmpty(Credentials credentials) 
        {
            if ((credentials == null) || (string.IsNullOrEmpty(credentials.Login)))
                return true; 
            return false;
        }
    }
}
