namespace HarePoint.MFA.Extensions
{
    using System;

    public static class EnumExtensions
    {
        public static bool TryParse<T>(this string value, out T result)
        {
            result = default(T);

            foreach (var name in Enum.GetNames(typeof(T)))
            {
                if (string.Equals(name, value, StringComparison.InvariantCultureIgnoreCase))
                {
                    result = (T)Enum.Parse(typeof(T), value.ToString(), true);
                    return true;
                }
            }

            object number;
            try
            {
                number = Convert.ChangeType(value, Enum.GetUnderlyingType(typeof(T)));
            }
            catch (FormatException)
            {
                return false;
            }
            catch (InvalidCastException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }

            if (Enum.IsDefined(typeof(T), number))
            {
                result = (T)Enum.Parse(typeof(T), value.ToString());
                return true;
            }

            return false;
        }
    }
}
