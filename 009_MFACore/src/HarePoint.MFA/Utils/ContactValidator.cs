using System;
using System.Net.Mail;
using PhoneNumbers;

namespace HarePoint.MFA.Utils
{
    /// <summary>
    /// The checks of a phone number and an e-mail address that a user's MFA settings take, on the user administration
    /// page (UserEditor) and at the enable stage of the sign-in.
    /// </summary>
    public static class ContactValidator
    {
        /// <summary>The number in E.164; an exception with the product's message where it is not a valid number.</summary>
        public static string ValidateAndConvertToE164(string phone, uint language)
        {
            try
            {
                PhoneNumberUtil instance = PhoneNumberUtil.GetInstance();
                PhoneNumber phoneNumber = instance.Parse(phone, null);
                if (!instance.IsValidNumber(phoneNumber))
                    throw new Exception(string.Format(Resources.GetLocalizedString("PhoneNumberInvalid", language), phone));
                return instance.Format(phoneNumber, PhoneNumberFormat.E164);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format(Resources.GetLocalizedString("PhoneNumberInvalidFormat", language), ex.Message));
            }
        }

        public static bool IsValidEmail(string email)
        {
            try
            {
                var emailAddress = new MailAddress(email);
                return emailAddress.Address == email;
            }
            catch
            {
                return false;
            }
        }
    }
}
