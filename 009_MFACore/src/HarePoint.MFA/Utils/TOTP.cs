using OtpNet;

namespace HarePoint.MFA.Utils
{
    /// <summary>
    /// A time-based one-time password key (RFC 6238) with its step: 30 seconds for authenticator apps, or a custom
    /// interval for codes sent by SMS or e-mail. The arithmetic is Otp.NET's.
    /// </summary>
    public class TOTP
    {
        private const string Issuer = "HarePoint MFA";
        private readonly byte[] key;
        private readonly int step;

        private TOTP(byte[] key, int step)
        {
            this.key = key ?? KeyGeneration.GenerateRandomKey(20);
            this.step = step;
        }

        public static TOTP ForAuthApp()
        {
            return ForAuthApp(null);
        }

        public static TOTP ForAuthApp(byte[] key)
        {
            return new TOTP(key, 30);
        }

        public static TOTP WithCustomInterval(int seconds)
        {
            return WithCustomInterval(seconds, null);
        }

        public static TOTP WithCustomInterval(int seconds, byte[] key)
        {
            return new TOTP(key, seconds);
        }

        public byte[] getPrivateKey()
        {
            return key;
        }

        /// <summary>
        /// The code of the current step.
        /// </summary>
        public string ComputeCode()
        {
            return new Totp(key, step).ComputeTotp();
        }

        /// <summary>
        /// Whether the code is the current step's or the one before (a code sent or read just before a step ends).
        /// </summary>
        public bool VerifyCode(string code)
        {
            long matched;
            return !string.IsNullOrEmpty(code) && new Totp(key, step).VerifyTotp(code.Trim(), out matched, new VerificationWindow(1, 0));
        }

        /// <summary>
        /// The otpauth:// URL an authenticator app reads from a QR code.
        /// </summary>
        public string GenerateUrl(string login)
        {
            return new OtpUri(OtpType.Totp, key, login, Issuer, period: step).ToString();
        }
    }

    /// <summary>
    /// Base32 (RFC 4648), the form authenticator apps take a secret key in.
    /// </summary>
    public static class Base32
    {
        public static string Encode(byte[] data)
        {
            return Base32Encoding.ToString(data);
        }

        public static byte[] Decode(string text)
        {
            return Base32Encoding.ToBytes(text);
        }
    }
}
