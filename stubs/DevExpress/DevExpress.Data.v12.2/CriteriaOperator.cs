// Stand-in for DevExpress's filter criteria (DevExpress.Data.Filtering): not the real product. A criterion is a small
// tree of a property, a value and a comparison; its text is the criteria language ("[Count] <> 0", "[Created] >= #2012-05-01#").
using System;
using System.Globalization;

namespace DevExpress.Data.Filtering
{
    public abstract class CriteriaOperator
    {
        public override bool Equals(object obj)
        {
            return obj is CriteriaOperator && obj.ToString() == ToString();
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
    }

    public class OperandProperty : CriteriaOperator
    {
        public OperandProperty(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; set; }

        public static BinaryOperator operator ==(OperandProperty left, OperandValue right)
        {
            return new BinaryOperator(left, right, BinaryOperatorType.Equal);
        }

        public static BinaryOperator operator !=(OperandProperty left, OperandValue right)
        {
            return new BinaryOperator(left, right, BinaryOperatorType.NotEqual);
        }

        public static BinaryOperator operator >(OperandProperty left, OperandValue right)
        {
            return new BinaryOperator(left, right, BinaryOperatorType.Greater);
        }

        public static BinaryOperator operator <(OperandProperty left, OperandValue right)
        {
            return new BinaryOperator(left, right, BinaryOperatorType.Less);
        }

        public static BinaryOperator operator >=(OperandProperty left, OperandValue right)
        {
            return new BinaryOperator(left, right, BinaryOperatorType.GreaterOrEqual);
        }

        public static BinaryOperator operator <=(OperandProperty left, OperandValue right)
        {
            return new BinaryOperator(left, right, BinaryOperatorType.LessOrEqual);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return "[" + PropertyName + "]";
        }
    }

    public class OperandValue : CriteriaOperator
    {
        public OperandValue(object value)
        {
            Value = value;
        }

        public object Value { get; set; }

        public static implicit operator OperandValue(int value)
        {
            return new OperandValue(value);
        }

        /// <summary>The value as a literal: 'text', #2012-05-01 10:30:00#, #00:05:00# (a time span), numbers invariant.</summary>
        public override string ToString()
        {
            if (Value == null || Value is DBNull)
            {
                return "null";
            }

            if (Value is DateTime)
            {
                DateTime date = (DateTime)Value;
                return "#" + date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "#";
            }

            if (Value is TimeSpan)
            {
                return "#" + ((TimeSpan)Value).ToString("c", CultureInfo.InvariantCulture) + "#";
            }

            if (Value is bool)
            {
                return (bool)Value ? "True" : "False";
            }

            if (Value is Guid)
            {
                return "{" + Value + "}";
            }

            if (Value is string || !(Value is IConvertible))
            {
                return "'" + Convert.ToString(Value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
            }

            return Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }

    public enum BinaryOperatorType
    {
        Equal,
        NotEqual,
        Greater,
        Less,
        LessOrEqual,
        GreaterOrEqual
    }

    public class BinaryOperator : CriteriaOperator
    {
        public BinaryOperator(CriteriaOperator leftOperand, CriteriaOperator rightOperand, BinaryOperatorType type)
        {
            LeftOperand = leftOperand;
            RightOperand = rightOperand;
            OperatorType = type;
        }

        public CriteriaOperator LeftOperand { get; set; }

        public CriteriaOperator RightOperand { get; set; }

        public BinaryOperatorType OperatorType { get; set; }

        public override string ToString()
        {
            string[] symbols = { "=", "<>", ">", "<", "<=", ">=" };
            return LeftOperand + " " + symbols[(int)OperatorType] + " " + RightOperand;
        }
    }
}
