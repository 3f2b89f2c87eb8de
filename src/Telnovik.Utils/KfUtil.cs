/*
 * Date and value helpers: a fiscal year running from April 1 to March 31, age calculations in
 * three counting modes, clamping and range checks, typed reads from a NameValueCollection, and
 * lists of enum values with display names. GetSchoolAge combines the fiscal year from
 * ScalarExtensions with the full-age calculation. The Type-based CreateEnumDisplayName reaches the
 * generic version through reflection, and the generic version builds its lists once per enum type
 * and keeps them in a locked cache.
 */
using System;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel.DataAnnotations;

namespace Telnovik.Utils {
    public static class KfUtil {

        public const string SessionSysDate = "RegYmdOverwrite";

        /// <summary>
        /// Calls exist only in DEBUG builds. CallerFilePath and CallerMemberName fill in the
        /// caller's file and member when the arguments are left out.
        /// </summary>
        [Conditional("DEBUG")]
        public static void DebugWriteMethodAndFile(
                [CallerFilePath]string path = "",
                [CallerMemberName]string name = "") {
            Debug.WriteLine("on {0} in {1}", name, path);
        }

        public static DateTime GetFirstDayOfYear(int year) {
            // The fiscal year named year starts on April 1 of that calendar year.
            return new DateTime(year, 4, 1);
        }

        public static DateTime GetLastDayOfYear(int year) {
            return new DateTime(year + 1, 3, 31);
        }

        public static int GetAge(DateTime birthday, DateTime targetDay, AgeKind kind) {
            // A birthday after targetDay gives 0 in every mode.
            if (birthday > targetDay) return 0;
            switch (kind) {
            case AgeKind.Generic:
                // Each date becomes Year*416 + Month*32 + Day. Month and day together never reach
                // 416, so the difference divided by 416 counts completed years. Born 2000-05-10,
                // the result is 4159/416 = 9 on 2010-05-09 and 4160/416 = 10 on 2010-05-10.
                return (targetDay.Year * 416 + targetDay.Month * 32 + targetDay.Day - (birthday.Year * 416 + birthday.Month * 32 + birthday.Day)) / 416;
            case AgeKind.FullAge:
                // Adding a day to the target makes the age go up on the day before the birthday:
                // born 2000-05-10, this gives 10 on 2010-05-09.
                return GetAge(birthday, targetDay.AddDays(1), AgeKind.Generic);
            case AgeKind.Anticipate:
                // Counts the birth year as 1, so someone born in 2000 is 11 on any day in 2010.
                return targetDay.Year - birthday.Year + 1;
            default:
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Returns the first and last day on which a person born on birthDay has the given age.
        /// Anticipate is not handled and throws.
        /// </summary>
        public static Tuple<DateTime, DateTime> GetAge(DateTime birthDay, int age, AgeKind kind) {
            switch (kind) {
            case AgeKind.Generic:
                // Born 2000-05-10 with age 10, the range is 2010-05-10 to 2011-05-09.
                return Tuple.Create(Min(birthDay.AddYears(age), birthDay.AddDays(1).AddYears(age).AddDays(-1)), birthDay.AddYears(age + 1).AddDays(-1));
            case AgeKind.FullAge:
                // Full age starts a day earlier, so the same example gives 2010-05-09 to
                // 2011-05-08.
                return GetAge(birthDay.AddDays(-1), age, AgeKind.Generic);
            case AgeKind.Anticipate:
            default:
                throw new NotImplementedException();
            }
        }

        public static int GetSchoolAge(DateTime birthday) {
            return GetSchoolAge(birthday, DateTime.Today);
        }

        public static int GetSchoolAge(DateTime birthday, DateTime baseDay) {
            return GetSchoolAge(birthday, baseDay.GetFiscalYear());
        }

        public static int GetSchoolAge(DateTime birthday, int year) {
            // Full age on March 31 of year equals the ordinary age on April 1, then 5 is
            // subtracted. With year 2017, born 2010-04-02 gives 6 - 5 = 1 but born 2010-04-01
            // gives 7 - 5 = 2, so an April 1 birthday joins the earlier group.
            return GetAge(birthday, new DateTime(year, 3, 31), AgeKind.FullAge) - 5;
        }

        public static T Max<T>(params T[] value) {
            Debug.Assert(value != null);
            // Uses LINQ Max, so an empty array throws for value types.
            return value.Max();
        }

        public static T Min<T>(params T[] value) {
            Debug.Assert(value != null);
            return value.Min();
        }

        public static T MinMax<T>(this T value, T min, T max) where T : IComparable<T> {
            // Clamps value into min..max. min is checked first, so if min exceeds max, a value
            // below min still returns min.
            if (value.CompareTo(min) < 0) return min; else if (value.CompareTo(max) > 0) return max; else return value;
        }

        public static T MinMax<T>(this T value, T min, T max, IComparer<T> comparer) {
            // A null comparer falls back to Comparer<T>.Default, and the same applies in Between.
            if (comparer == null) comparer = Comparer<T>.Default;
            if (comparer.Compare(value, min) < 0) return min; else if (comparer.Compare(value, max) > 0) return max; else return value;
        }

        public static bool Between<T>(this T value, T min, T max) where T : IComparable<T> {
            // Both bounds are inclusive.
            if (value.CompareTo(min) < 0) return false; else if (value.CompareTo(max) > 0) return false; else return true;
        }

        public static bool Between<T>(this T value, T min, T max, IComparer<T> comparer) {
            if (comparer == null) comparer = Comparer<T>.Default;
            if (comparer.Compare(value, min) < 0) return false; else if (comparer.Compare(value, max) > 0) return false; else return true;
        }

        #region NameValueCollection
        public static string GetValue(this NameValueCollection coll, string key, string defaultValue) {
            var tmp = coll[key];
            // A missing, empty or whitespace-only value gives defaultValue; otherwise the trimmed
            // text is returned.
            if (string.IsNullOrEmpty(tmp)) return defaultValue;
            var trimed = tmp.Trim();
            return trimed.Length == 0 ? defaultValue : trimed;
        }

        public static string GetValue(this NameValueCollection coll, int index, string defaultValue) {
            var tmp = coll[index];
            if (string.IsNullOrEmpty(tmp)) return defaultValue;
            var trimed = tmp.Trim();
            return trimed.Length == 0 ? defaultValue : trimed;
        }

        public static int GetValue(this NameValueCollection coll, string key, int defaultValue) {
            var tmp = coll[key];
            if (string.IsNullOrEmpty(tmp)) return defaultValue;
            int result;
            // Text that does not parse gives defaultValue.
            return int.TryParse(tmp, out result) ? result : defaultValue;
        }

        public static int GetValue(this NameValueCollection coll, int index, int defaultValue) {
            var tmp = coll[index];
            if (string.IsNullOrEmpty(tmp)) return defaultValue;
            int result;
            return int.TryParse(tmp, out result) ? result : defaultValue;
        }

        public static bool GetValue(this NameValueCollection coll, string key, bool defaultValue) {
            var tmp = coll[key];
            if (string.IsNullOrEmpty(tmp)) return defaultValue;
            bool result;
            return bool.TryParse(tmp, out result) ? result : defaultValue;
        }

        public static bool GetValue(this NameValueCollection coll, int index, bool defaultValue) {
            var tmp = coll[index];
            if (string.IsNullOrEmpty(tmp)) return defaultValue;
            bool result;
            return bool.TryParse(tmp, out result) ? result : defaultValue;
        }
        #endregion

        /// <summary>
        /// enum型の値と、それに対応する表示名をリストアップします。
        /// </summary>
        /// <remarks>表示名が null を返した場合は、そのアイテムは無視されます。</remarks>
        public static IEnumerable<KeyValuePair<TEnum, String>> CreateEnumAndNames<TEnum>(Func<TEnum, FieldInfo, Tuple<string, int>> getNameOrderPair) where TEnum : struct {
            // getNameOrderPair returns a display name and a sort order for each field. The list is
            // sorted by that order, then by enum value.
            Debug.Assert(typeof(TEnum).IsEnum);
            var list = new List<Tuple<TEnum, String, int>>();
            // Only static fields are read, and these are the enum's members.
            foreach (var field in typeof(TEnum).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
                var value = (TEnum)field.GetValue(null);
                var nameOrderPair = getNameOrderPair(value, field);
                if (nameOrderPair.Item1 != null) list.Add(Tuple.Create(value, nameOrderPair.Item1, nameOrderPair.Item2));
            }
            return list.OrderBy(t => t.Item3).ThenBy(t => t.Item1).Select(t => new KeyValuePair<TEnum, string>(t.Item1, t.Item2));
        }

        /// <summary>
        /// Maps each enum type to an array of two lists, full names at index 0 and short names at
        /// index 1. All access goes through the lock.
        /// </summary>
        private static Dictionary<Type, Object> displayNameCache = new Dictionary<Type, Object>();

        /// <summary>
        /// enum型の値と、表示名をリストアップします。
        /// </summary>
        public static System.Collections.IEnumerable CreateEnumDisplayName(Type enumType, bool useShortName = false) {
            // The lookup asks for a public static CreateEnumDisplayName with a single bool
            // parameter, which only the generic overload has. It is then closed over enumType, and
            // a type that is not a value type fails the struct constraint in MakeGenericMethod.
            var method = typeof(KfUtil).GetMethod("CreateEnumDisplayName", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(bool) }, new ParameterModifier[1]);
            return method.MakeGenericMethod(enumType).Invoke(null, new Object[] { useShortName }) as System.Collections.IEnumerable;
        }

        /// <summary>
        /// enum型の値と、[Display] の表示名を Order 順にリストアップします。
        /// </summary>
        /// <remarks>[Display] の無いフィールドは名前そのもの、Order 未指定は DataAnnotations の既定と同じ 10000 です。</remarks>
        public static IEnumerable<KeyValuePair<TEnum, String>> CreateEnumDisplayName<TEnum>(bool useShortName) where TEnum : struct {
            Object names;
            lock (displayNameCache) {
                if (!displayNameCache.TryGetValue(typeof(TEnum), out names)) {
                    // Both name variants are built on the first request and stored as lists. Later
                    // calls for either variant return the cached list without reflection.
                    displayNameCache.Add(typeof(TEnum), names = new[] { false, true }.Select(shortName => CreateEnumAndNames<TEnum>((value, field) => {
                        var display = field.GetCustomAttribute<DisplayAttribute>();
                        // Fields without [Display] use the field name and order 10000.
                        if (display == null) return Tuple.Create(field.Name, 10000);
                        return Tuple.Create(shortName ? display.GetShortName() : display.GetName(), display.GetOrder() ?? 10000);
                    }).ToList()).ToArray());
                }
            }
            return ((List<KeyValuePair<TEnum, String>>[])names)[useShortName ? 1 : 0];
        }

        /// <summary>
        /// 指定された年月日の間を返します。
        /// </summary>
        public static IEnumerable<DateTime> DateRange(DateTime? from, DateTime? to) {
            // A null bound yields nothing. Both bounds are inclusive and times are dropped, so a
            // from later than to also yields nothing.
            if (from == null || to == null) yield break;

            for (var dt = from.Value.Date; dt <= to.Value.Date; dt = dt.AddDays(1)) yield return dt;
        }

    }
}
