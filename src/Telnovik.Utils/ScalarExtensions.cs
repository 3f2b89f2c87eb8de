/*
 * Small extension methods on strings, dictionaries, dates, byte arrays and types. The fiscal-year
 * methods here and KfUtil's year-boundary methods call each other: KfUtil supplies April 1 as the
 * year start, and the date extensions map a date to its fiscal year and back to that year's first
 * or last day. GetGenericMethod searches a type's methods by name, parameter types and generic
 * arity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Security.Cryptography;

namespace Telnovik.Utils {
    public static class ScalarExtensions {

        public static TInterface As<TInterface>(this TInterface implement) {
            // Returns its argument unchanged; the type argument given at the call site sets the
            // static type of the result.
            return implement;
        }

        public static int PackAscii(this string s) {
            Debug.Assert(s != null);
            // Packs up to the first four characters into an int, eight bits each, with the first
            // character highest. "AB" gives 0x4142, and "ABCDE" uses only "ABCD", giving
            // 0x41424344.
            int result = 0;
            for (var i = 0; i < 4; i++) {
                if (s.Length <= i) return result;
                result = (result << 8) | s[i];
            }
            return result;
        }

        public static void Merge(this IDictionary<string, object> dict, string key, string value, string separator = " ") {
            // Treats the stored value as a separator-joined list and appends value only if it is
            // not already a whole entry. "a b" merged with "c" becomes "a b c", while merging "b"
            // leaves it unchanged. The result is stored as a string.
            var now = dict.GetString(key);
            if (String.IsNullOrEmpty(now)) {
                dict[key] = value;
            } else {
                var splits = now.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
                if (!splits.Contains(value)) dict[key] = now + separator + value;
            }
        }

        public static string GetString(this IDictionary<string, object> dict, string key, string defaultValue = null) {
            object value;
            if (dict.TryGetValue(key, out value)) {
                // A key that is present with a null value also gives defaultValue.
                if (value != null) return value.ToString();
            }
            return defaultValue;
        }

        public static bool SameId(this string left, string right) {
            // Case is ignored using invariant culture rules.
            return String.Equals(left, right, StringComparison.InvariantCultureIgnoreCase);
        }

        public static string If(this string s, bool display) {
            return display ? s : null;
        }

        #region 文字列検証
        public static string Coalesce(this string value, string defaultValue) {
            return (String.IsNullOrEmpty(value)) ? defaultValue : value;
        }

        public static string Coalesce(this string value, string emptyValue, string nullValue) {
            // Null maps to nullValue and the empty string to emptyValue.
            if (String.IsNullOrEmpty(value)) return value == null ? nullValue : emptyValue;
            return value;
        }

        public static string ToString(this StringBuilder sb, int startIndex) {
            // A startIndex past the end gives "" instead of an exception.
            if (sb.Length < startIndex) return "";
            return sb.ToString(startIndex, sb.Length - startIndex);
        }
        #endregion

        /// <summary>
        /// 暗号化関係の拡張メソッド
        /// </summary>
        public static string CalcMD5(this byte[] template) {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return md5.ComputeHash(template).ToHex();
        }

        #region GetFiscalYear

        public static int GetFiscalYear(this DateTime datetime) {
            // Only the month and day of the start date are used, so the year 2010 has no effect.
            return GetFiscalYear(datetime, KfUtil.GetFirstDayOfYear(2010));
        }

        public static int GetFiscalYear(this DateTime datetime, DateTime firstDate) {
            var templateMonth = firstDate.Month * 32 + firstDate.Day;
            var imputeMonth = datetime.Month * 32 + datetime.Day;
            // Month*32 + Day orders dates within a year, and dates before the start day belong to
            // the previous fiscal year. So 2017-03-31 gives 2016 and 2017-04-01 gives 2017.
            return datetime.Year - (imputeMonth < templateMonth ? 1 : 0);
        }

        public static int? GetFiscalYear(this DateTime? datetime) {
            if (datetime.HasValue) return datetime.Value.GetFiscalYear();
            return null;
        }
        #endregion

        #region FirstOrLast DayOf Month/Year
        public static DateTime GetFirstDayOfMonth(this DateTime datetime) {
            return new DateTime(datetime.Year, datetime.Month, 1);
        }

        public static DateTime GetFirstDayOfMonth(this DateTime datetime, int month) {
            // Uses the year of datetime with the given month.
            return new DateTime(datetime.Year, month, 1);
        }

        public static DateTime GetLastDayOfMonth(this DateTime datetime) {
            // The first of the next month minus one day, at midnight.
            return datetime.GetFirstDayOfMonth().AddMonths(1) - TimeSpan.FromDays(1);
        }

        public static DateTime GetLastDayOfMonth(this DateTime datetime, int month) {
            return datetime.GetFirstDayOfMonth(month).AddMonths(1) - TimeSpan.FromDays(1);
        }

        public static DateTime GetFirstDayOfYear(this DateTime datetime) {
            // Start of the fiscal year containing datetime: 2017-02-10 gives 2016-04-01.
            return KfUtil.GetFirstDayOfYear(datetime.GetFiscalYear());
        }

        public static DateTime GetLastDayOfYear(this DateTime datetime) {
            return KfUtil.GetLastDayOfYear(datetime.GetFiscalYear());
        }
        #endregion

        public static MethodInfo GetGenericMethod(this Type type, String methodName, BindingFlags flags, Type[] methodArgumentTypes, params Type[] genericArgumentTypes) {

            foreach (var method in type.GetMethods(flags)) {
                if (!method.IsGenericMethod) continue;
                if (method.Name != methodName) continue;
                // Parameter types must match exactly and in order, so generic parameters in the
                // signature are compared as Type objects.
                if (!methodArgumentTypes.SequenceEqual(method.GetParameters().Select(p => p.ParameterType))) continue;
                if (!genericArgumentTypes.IsNullOrEmpty() && genericArgumentTypes.Length != method.GetGenericArguments().Length) continue;
                // The first match wins. With no generic argument types the open method definition
                // is returned; otherwise it is closed over them.
                return genericArgumentTypes.IsNullOrEmpty() ? method : method.MakeGenericMethod(genericArgumentTypes);
            }

            // null means no method matched.
            return null;
        }
    }
}
