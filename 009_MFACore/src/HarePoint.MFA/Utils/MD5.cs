using System.Linq;
using System.Text;

namespace HarePoint.MFA.Utils
{
    /// <summary>
    /// The MD5 hash of a text, as lower-case hex.
    /// </summary>
    public static class MD5
    {
        public static string GetHash(string text)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }
    }
}
