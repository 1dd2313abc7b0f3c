/*
 * Extension methods that turn .NET values into SQL literal text: strings are quoted with doubled
 * apostrophes, dates become ODBC escape literals, booleans become configurable strings, and
 * numbers are printed with a dot as decimal mark. The nullable overloads give the keyword NULL for
 * null values.
 */
using System;

namespace PribeNex
{
    public static class ToSQLFormat
    {
        public static string ToSqlStringFormat(this string value)
        {
            // Each apostrophe is doubled inside the quotes, so it's becomes 'it''s'; null gives
            // the unquoted keyword NULL.
            return value != null ? $"'{value.Replace("'", "''")}'" : "NULL";
        }
        public static string ToSqlStringFormat(this DateTime value)
        {
            // Defaults to a timestamp escape with date and time to the second.
            return ToSqlStringFormat(value, "ts", "yyyy-MM-dd HH:mm:ss");
        }
        public static string ToSqlStringFormat(this DateTime value, string formatType, string format)
        {
            // Only ts, d and t pass; the format string is not checked against the chosen type.
            if (formatType != "ts" && formatType != "d" && formatType != "t")
            {
                throw new ArgumentOutOfRangeException(nameof(formatType), formatType, "Value must be \"ts\", \"d\" or \"t\".");
            }
            else
            {
                // The tripled braces emit literal braces, giving for example {d '...'} around the
                // formatted value.
                return $"{{{formatType} '{value.ToString(format)}'}}";
            }
        }
        public static string ToSqlStringFormat(this bool value)
        {
            return ToSqlStringFormat(value, "1", "0");
        }
        public static string ToSqlStringFormat(this bool value, string trueString, string falseString)
        {
            return value ? trueString : falseString;
        }
        public static string ToSqlStringFormat(this bool? value)
        {
            // The non-null value is passed on as bool?, so the bool? overload with trueString and
            // falseString handles it.
            return value != null ? ToSqlStringFormat(value, "1", "0") : "NULL";
        }
        public static string ToSqlStringFormat(this bool? value, string trueString, string falseString)
        {
            return value != null ? value == true ? trueString : falseString : "NULL";
        }
        public static string ToSqlStringFormat(this int value)
        {
            return value.ToString();
        }
        public static string ToSqlStringFormat(this int? value)
        {
            return value != null ? value.ToString() : "NULL";
        }
        public static string ToSqlStringFormat(this float value)
        {
            // A decimal comma from the current culture is swapped for a dot, so 1,5 becomes 1.5.
            return value.ToString().Replace(",", ".");
        }
        public static string ToSqlStringFormat(this float? value)
        {
            return value != null ? value.ToString().Replace(",", ".") : "NULL";
        }
        public static string ToSqlStringFormat(this double value)
        {
            return value.ToString().Replace(",", ".");
        }
        public static string ToSqlStringFormat(this double? value)
        {
            return value != null ? value.ToString().Replace(",", ".") : "NULL";
        }

        public static string ToSqlStringFormat(this decimal value)
        {
            return value.ToString().Replace(",", ".");
        }
        public static string ToSqlStringFormat(this decimal? value)
        {
            return value != null ? value.ToString().Replace(",", ".") : "NULL";
        }
    }
}
