/*
 * Turns a constant condition's text into a comparable value of its declared type, parsed with the
 * invariant culture.
 */
using System;
using System.Globalization;
using VALRELIO.Auth.Entity;

namespace VALRELIO.Auth
{
    /// <summary>
    /// 通用方法
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// 将恒量条件的值转换为其类型的可比较值
        /// </summary>
        public static IComparable Convert(string value, AuthConstantType type)
        {
            switch (type)
            {
                case AuthConstantType.Number:
                    // With the invariant culture, "1.5" parses as 1.5 whatever the machine
                    // culture; malformed text throws FormatException.
                    return decimal.Parse(value, CultureInfo.InvariantCulture);
                case AuthConstantType.DateTime:
                    return DateTime.Parse(value, CultureInfo.InvariantCulture);
                default:
                    // String, and any enum value outside the defined ones, keeps the text
                    // unchanged.
                    return value;
            }
        }
    }
}
