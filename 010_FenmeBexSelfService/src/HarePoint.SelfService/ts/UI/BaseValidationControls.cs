/*
 * Describes input rules for form fields and turns each rule into a new ASP.NET validator control.
 * BaseValidation holds the error message, and each sealed subclass stores its settings and builds
 * a matching validator in CreateValidator. When the caller gives no error message, the text comes
 * from Globals.GetLocalizedString. For the numeric rules, the type's MinValue and MaxValue mean
 * there is no lower or upper bound. Those sentinels decide both the default message text and, for
 * doubles, which kind of validator is built.
 */
#region Using

using System;
using System.Globalization;
using System.Web.UI.WebControls;
using HarePoint.SelfService;

#endregion

namespace HarePoint.Web.UI
{
    #region BaseValidation

    /// <summary>
    /// CreateValidator returns a new validator on each call, so one rule object can be used to
    /// build validators for several controls.
    /// </summary>
    public abstract class BaseValidation
    {
        public abstract BaseValidator CreateValidator();

        /// <summary>
        /// Only subclasses can set this, and only in their constructors. The value is copied into
        /// every validator they create.
        /// </summary>
        public string ErrorMessage { get; protected set; }
    }

    #endregion

    #region RequiredValidation

    public sealed class RequiredValidation : BaseValidation
    {
        /// <summary>
        /// Without an argument, the message is the localized "EmptyFieldErrorMessage" text.
        /// </summary>
        public RequiredValidation()
            : this(Globals.GetLocalizedString("EmptyFieldErrorMessage"))
        {
        }

        public RequiredValidation(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public override BaseValidator CreateValidator()
        {
            return new RequiredFieldValidator { ErrorMessage = ErrorMessage };
        }
    }

    #endregion

    #region IntegerValidation

    public sealed class IntegerValidation : BaseValidation
    {
        #region Public Properties

        /// <summary>
        /// Int32.MinValue here means there is no lower bound, and GenerateErrorMessage checks for
        /// that value when it picks the message.
        /// </summary>
        public Int32 Minimum { get; private set; }

        /// <summary>
        /// Int32.MaxValue here means there is no upper bound.
        /// </summary>
        public Int32 Maximum { get; private set; }

        #endregion

        /// <summary>
        /// Covers the whole Int32 range, so the default message is the plain localized
        /// integer-format message.
        /// </summary>
        public IntegerValidation()
            : this(GenerateErrorMessage(Int32.MinValue, Int32.MaxValue))
        { }


        public IntegerValidation(string errorMessage)
            : this(Int32.MinValue, Int32.MaxValue, errorMessage)
        { }


        public IntegerValidation(Int32 min, Int32 max)
            : this(min, max, GenerateErrorMessage(min, max))
        { }


        public IntegerValidation(Int32 min, Int32 max, string errorMessage)
        {
            Minimum = min;
            Maximum = max;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Always builds a RangeValidator of integer type, even with no bounds. The full Int32
        /// range then acts only as an integer-format check. Bounds are formatted with the current
        /// culture.
        /// </summary>
        public override BaseValidator CreateValidator()
        {
            return new RangeValidator
                       {
                           Type = ValidationDataType.Integer,
                           ErrorMessage = ErrorMessage,
                           MinimumValue = Minimum.ToString(CultureInfo.CurrentCulture),
                           MaximumValue = Maximum.ToString(CultureInfo.CurrentCulture)
                       };
        }


        /// <summary>
        /// Picks one of four localized templates by checking which bound is a sentinel. For
        /// example, (0, Int32.MaxValue) has no upper bound, so it returns the "Greater" template
        /// with {0} = 0. For (1, 10), it returns the "Between" template with {0} = 1 and {1} = 10.
        /// </summary>
        private static string GenerateErrorMessage(Int32 min, Int32 max)
        {
            if (min == Int32.MinValue && max == Int32.MaxValue)
                return Globals.GetLocalizedString("IntegerFieldErrorMessage");

            if (min == Int32.MinValue)
                return string.Format(CultureInfo.CurrentCulture, Globals.GetLocalizedString("IntegerFieldLessErrorMessage"), max);

            if (max == Int32.MaxValue)
                return string.Format(CultureInfo.CurrentCulture, Globals.GetLocalizedString("IntegerFieldGreaterErrorMessage"), min);

            return string.Format(CultureInfo.CurrentCulture, Globals.GetLocalizedString("IntegerFieldBetweenErrorMessage"), min, max);
        }
    }

    #endregion

    #region NumberValidation

    public sealed class NumberValidation : BaseValidation
    {
        #region Public Properties

        /// <summary>
        /// double.MinValue or double.MaxValue marks a missing bound, both for CreateValidator and
        /// for the message choice.
        /// </summary>
        public double Minimum { get; private set; }

        public double Maximum { get; private set; }

        #endregion
        public NumberValidation()
            : this(GenerateErrorMessage(double.MinValue, double.MaxValue))
        { }

        /// <summary>
        /// Sets no bounds but uses the caller's message. CreateValidator will then build a
        /// data-type check only.
        /// </summary>
        public NumberValidation(string errorMessage)
            : this(double.MinValue, double.MaxValue, errorMessage)
        { }


        public NumberValidation(double min, double max)
            : this(min, max, GenerateErrorMessage(min, max))
        { }


        public NumberValidation(double min, double max, string errorMessage)
        {
            Minimum = min;
            Maximum = max;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Uses a CompareValidator when at least one bound is a sentinel, and a RangeValidator only
        /// when both bounds are real.
        /// </summary>
        public override BaseValidator CreateValidator()
        {
            if (Minimum == double.MinValue || Maximum == double.MaxValue)
            {
                // Starts as a plain double-format check. That check stays in place when both
                // bounds are sentinels.
                var compare = new CompareValidator { Type = ValidationDataType.Double, ErrorMessage = ErrorMessage, Operator = ValidationCompareOperator.DataTypeCheck };
                // Only the minimum is real (max is the sentinel), so the value must be at least
                // Minimum. For example, (5, double.MaxValue) becomes GreaterThanEqual with
                // ValueToCompare "5.00" in a culture with two default decimals.
                if (Minimum != double.MinValue)
                {
                    compare.Operator = ValidationCompareOperator.GreaterThanEqual;
                    compare.ValueToCompare = Minimum.ToString("F", CultureInfo.CurrentCulture);
                }
                else if (Maximum != double.MaxValue)
                {
                    // Only the maximum is real, so the value must be at most Maximum.
                    compare.Operator = ValidationCompareOperator.LessThanEqual;
                    compare.ValueToCompare = Maximum.ToString("F", CultureInfo.CurrentCulture);
                }
                return compare;
            }

            // Both bounds are real. The "F" format writes them in fixed-point with the current
            // culture's default number of decimals.
            return new RangeValidator
                       {
                           Type = ValidationDataType.Double,
                           ErrorMessage = ErrorMessage,
                           MinimumValue = Minimum.ToString("F", CultureInfo.CurrentCulture),
                           MaximumValue = Maximum.ToString("F", CultureInfo.CurrentCulture)
                       };
        }


        /// <summary>
        /// Same bound tests as the integer version, but with the double sentinels and the "Number…"
        /// templates.
        /// </summary>
        private static string GenerateErrorMessage(double min, double max)
        {
            if (min == double.MinValue && max == double.MaxValue)
                return Globals.GetLocalizedString("NumberFieldErrorMessage");

            if (min == double.MinValue)
                return string.Format(CultureInfo.CurrentCulture, Globals.GetLocalizedString("NumberFieldLessErrorMessage"), max);

            if (max == double.MaxValue)
                return string.Format(CultureInfo.CurrentCulture, Globals.GetLocalizedString("NumberFieldGreaterErrorMessage"), min);

            return string.Format(CultureInfo.CurrentCulture, Globals.GetLocalizedString("NumberFieldBetweenErrorMessage"), min, max);
        }
    }

    #endregion

    #region RegexValidation

    public sealed class RegexValidation : BaseValidation
    {
        /// <summary>
        /// Passed unchanged to RegularExpressionValidator.ValidationExpression.
        /// </summary>
        public string ValidationExpression { get; private set; }


        public RegexValidation(string validationExpression, string errorMessage)
        {
            ValidationExpression = validationExpression;
            ErrorMessage = errorMessage;
        }


        public override BaseValidator CreateValidator()
        {
            return
                new RegularExpressionValidator
                    {
                        ValidationExpression = ValidationExpression,
                        ErrorMessage = ErrorMessage
                    };
        }
    }

    #endregion

    #region ClientValidation

    public sealed class ClientValidation : BaseValidation
    {
        public string ClientValidationFunction { get; private set; }

        /// <summary>
        /// Copied to CustomValidator.ValidateEmptyText. When it is false, ASP.NET skips the client
        /// function for empty input.
        /// </summary>
        public bool ValidateEmptyText { get; private set; }

        public ClientValidation(string clientValidationFunction, bool validateEmptyText, string errorMessage)
        {
            ClientValidationFunction = clientValidationFunction;
            ValidateEmptyText = validateEmptyText;
            ErrorMessage = errorMessage;
        }

        public override BaseValidator CreateValidator()
        {
            // Sets no ServerValidate handler, so this rule runs its check only in the named
            // client-side script function.
            return new CustomValidator
                       {
                           ErrorMessage = ErrorMessage,
                           ClientValidationFunction = ClientValidationFunction,
                           ValidateEmptyText = ValidateEmptyText
                       };
        }
    }

    #endregion
}
