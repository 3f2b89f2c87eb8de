/*
 * Checks the Telnovik.Utils helpers: age, school year and fiscal year arithmetic on dates, and
 * enum display names from Display attributes. It also covers named and ordered collections with
 * paging, small string and byte helpers, typed getters on NameValueCollection, and combining or
 * rewriting LINQ expressions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Telnovik.Utils;
using Telnovik.Utils.Expressions;
using Xunit;

namespace ReportInputSystem.Tests
{
	public class UtilsTests
	{
		[Fact]
		public void AgesSchoolAgeAndFiscalYear()
		{
			var birthday = new DateTime(2000, 4, 2);
			// For a birthday of 2000-04-02, on 2006-04-01 the generic age is still 5 while FullAge
			// already counts 6; a date before birth gives 0.
			Assert.Equal(5, KfUtil.GetAge(birthday, new DateTime(2006, 4, 1), AgeKind.Generic));
			Assert.Equal(6, KfUtil.GetAge(birthday, new DateTime(2006, 4, 1), AgeKind.FullAge));
			Assert.Equal(7, KfUtil.GetAge(birthday, new DateTime(2006, 1, 1), AgeKind.Anticipate));
			Assert.Equal(0, KfUtil.GetAge(birthday, new DateTime(1999, 1, 1), AgeKind.Generic));
			// Given an age, the call returns the first and last day of that age: age 6 runs from
			// 2006-04-02 to 2007-04-01.
			Assert.Equal(Tuple.Create(new DateTime(2006, 4, 2), new DateTime(2007, 4, 1)), KfUtil.GetAge(birthday, 6, AgeKind.Generic));
			// 4月1日生まれは前の学年
			Assert.Equal(1, KfUtil.GetSchoolAge(new DateTime(2000, 4, 1), 2006));
			Assert.Equal(0, KfUtil.GetSchoolAge(birthday, 2006));
			Assert.Equal(1, KfUtil.GetSchoolAge(birthday, new DateTime(2007, 4, 1)));
			// Fiscal years start on April 1, so 2020-03-31 falls in fiscal 2019, which began on
			// 2019-04-01.
			Assert.Equal(2019, new DateTime(2020, 3, 31).GetFiscalYear());
			Assert.Equal(new DateTime(2019, 4, 1), new DateTime(2020, 3, 31).GetFirstDayOfYear());
			Assert.Equal(new DateTime(2020, 2, 29), new DateTime(2020, 2, 10).GetLastDayOfMonth());
			// DateRange drops the time of day and includes both ends; a null start gives an empty
			// range.
			Assert.Equal(new[] { new DateTime(2020, 2, 28), new DateTime(2020, 2, 29), new DateTime(2020, 3, 1) },
				KfUtil.DateRange(new DateTime(2020, 2, 28, 13, 0, 0), new DateTime(2020, 3, 1)));
			Assert.Empty(KfUtil.DateRange(null, new DateTime(2020, 3, 1)));
			Assert.Equal(10, 12.MinMax(1, 10));
			Assert.True(5.Between(1, 10));
			Assert.False(11.Between(1, 10));
		}

		[Fact]
		public void FiscalYearWithFirstDayComparesTheDayOfTheDate()
		{
			var firstDate = new DateTime(2010, 4, 15);
			// A firstDate of 2010-04-15 moves the year start to April 15, so April 10 is still in
			// 2019 and April 20 is in 2020.
			Assert.Equal(2019, new DateTime(2020, 4, 10).GetFiscalYear(firstDate));
			Assert.Equal(2020, new DateTime(2020, 4, 20).GetFiscalYear(firstDate));
		}

		public enum Season
		{
			[Display(Name = "夏季", ShortName = "夏", Order = 2)]
			Summer,
			[Display(Name = "春季", ShortName = "春", Order = 1)]
			Spring,
			Winter,
		}

		[Fact]
		public void EnumDisplayNamesFollowDisplayAttribute()
		{
			// Items are ordered by Display Order, Spring (1) before Summer (2); Winter has no
			// attribute and comes last under its member name.
			var names = KfUtil.CreateEnumDisplayName(typeof(Season)).Cast<KeyValuePair<Season, string>>();
			Assert.Equal(new[] { "春季", "夏季", "Winter" }, names.Select(p => p.Value));
			Assert.Equal(new[] { Season.Spring, Season.Summer, Season.Winter }, names.Select(p => p.Key).ToArray());
			var shortNames = KfUtil.CreateEnumDisplayName(typeof(Season), true).Cast<KeyValuePair<Season, string>>();
			Assert.Equal(new[] { "春", "夏", "Winter" }, shortNames.Select(p => p.Value));

			// 表示名が null の項目は除かれる
			var custom = KfUtil.CreateEnumAndNames<Season>((value, field) => Tuple.Create(value == Season.Winter ? null : field.Name.ToUpper(), -(int)value));
			Assert.Equal(new[] { "SPRING", "SUMMER" }, custom.Select(p => p.Value));
		}

		class Named : INamedItem
		{
			public string Name { get; set; }
		}

		[Fact]
		public void CollectionsKeepKeysOrderAndPages()
		{
			// Lookup by Name ignores case, and a miss from TryGetValue leaves null.
			var list = new[] { new Named { Name = "Alpha" }, new Named { Name = "Beta" } }.ToNamedList();
			Assert.Same(list[1], list["BETA"]);
			Named found;
			Assert.False(list.TryGetValue("gamma", out found));
			Assert.Null(found);
			// With a key selector and false, keys are the first letters and case counts, so Y is
			// not found.
			var byKey = new[] { "x1", "y2" }.ToNamedList(s => s.Substring(0, 1), false);
			Assert.Equal("y2", byKey["y"]);
			Assert.False(byKey.Contains("Y"));

			var ordered = new OrderedDictionary<string, int> { { "z", 1 }, { "a", 2 }, { "m", 3 } };
			Assert.True(ordered.Remove("a"));
			Assert.False(ordered.Remove("a"));
			// Setting a new key through the indexer appends it, and keys keep insertion order
			// after a removal.
			ordered["b"] = 4;
			Assert.Equal(new[] { "z", "m", "b" }, ordered.Keys);
			Assert.Equal(new[] { 1, 3, 4 }, ordered.Select(kv => kv.Value));

			var numbers = Enumerable.Range(1, 7);
			// PageOf(2, 3) yields the second block of three, 4 to 6, while page 0 on the queryable
			// overload yields the first block. Buffer puts the leftover 7 in a last, shorter
			// chunk.
			Assert.Equal(new[] { 4, 5, 6 }, numbers.PageOf(2, 3));
			Assert.Equal(new[] { 1, 2, 3 }, numbers.AsQueryable().PageOf(0, 3));
			Assert.Equal(new[] { new[] { 1, 2, 3 }, new[] { 4, 5, 6 }, new[] { 7 } }, numbers.Buffer(3).Select(b => b.ToArray()));
			Assert.Equal("1-2-3", new[] { "1", "2", "3" }.Join("-"));
			var dict = new Dictionary<string, List<int>>();
			dict.GetOrCreate("k").Add(1);
			dict.GetOrCreate("k").Add(2);
			Assert.Equal(new[] { 1, 2 }, dict["k"]);
			Assert.Null(dict.GetOrDefault("none"));
		}

		[Fact]
		public void ScalarHelpersAndNameValueGetters()
		{
			Assert.Equal("0AFF10", new byte[] { 0x0A, 0xFF, 0x10 }.ToHex());
			Assert.Equal("0A:FF:10", new byte[] { 0x0A, 0xFF, 0x10 }.ToHex(':'));
			Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Encoding.ASCII.GetBytes("abc").CalcMD5());
			Assert.Equal(0x41424344, "ABCDE".PackAscii());
			Assert.Equal(0x4142, "AB".PackAscii());
			Assert.True("Name".SameId("NAME"));
			// An empty string takes the fallback; with two fallbacks, a null takes the second one.
			Assert.Equal("def", "".Coalesce("def"));
			Assert.Equal("null", ((string)null).Coalesce("empty", "null"));
			Assert.Equal("cd", new StringBuilder("abcd").ToString(2));

			var attrs = new Dictionary<string, object>();
			// Merge joins values with spaces and skips a value that is already present, giving a
			// b.
			attrs.Merge("class", "a");
			attrs.Merge("class", "b");
			attrs.Merge("class", "a");
			Assert.Equal("a b", attrs.GetString("class"));
			Assert.Equal("x", attrs.GetString("none", "x"));

			// The method is found by name and parameter types; a wrong parameter type gives null.
			// Passing Season closes the generic definition so it can be invoked.
			var method = typeof(KfUtil).GetGenericMethod("CreateEnumDisplayName", BindingFlags.Static | BindingFlags.Public, new[] { typeof(bool) });
			Assert.True(method.IsGenericMethodDefinition);
			Assert.Null(typeof(KfUtil).GetGenericMethod("CreateEnumDisplayName", BindingFlags.Static | BindingFlags.Public, new[] { typeof(int) }));
			var closed = typeof(KfUtil).GetGenericMethod("CreateEnumDisplayName", BindingFlags.Static | BindingFlags.Public, new[] { typeof(bool) }, typeof(Season));
			Assert.Equal(new[] { "春", "夏", "Winter" }, ((IEnumerable<KeyValuePair<Season, string>>)closed.Invoke(null, new object[] { true })).Select(p => p.Value));

			var coll = new NameValueCollection { { "name", "  taro " }, { "blank", "   " }, { "n", "12" }, { "bad", "x" }, { "flag", "true" } };
			// GetValue trims the text and falls back to the default when the text is blank,
			// missing or fails to parse. An int key reads by position, and index 2 is n.
			Assert.Equal("taro", coll.GetValue("name", "def"));
			Assert.Equal("def", coll.GetValue("blank", "def"));
			Assert.Equal("def", coll.GetValue("missing", "def"));
			Assert.Equal(12, coll.GetValue("n", 0));
			Assert.Equal(-1, coll.GetValue("bad", -1));
			Assert.True(coll.GetValue("flag", false));
			Assert.Equal(12, coll.GetValue(2, 0));
		}

		[Fact]
		public void ExpressionsJoinAndOr()
		{
			Expression<Func<int, int>> left = id => id + 1;
			Expression<Func<int, float>> right = n => (float)n * 10;
			// Join feeds the first lambda's result into the second: 3 becomes 4, then 40.
			Assert.Equal(40f, left.Join(right).Compile()(3));

			Expression<Func<int, bool>> small = a => a < 3;
			Expression<Func<int, bool>> big = b => b > 8;
			// Or joins predicates with different parameter names into one test: a < 3 or a > 8.
			var either = small.Or(big).Compile();
			Assert.Equal(new[] { 1, 2, 9 }, new[] { 1, 2, 5, 9 }.Where(either));

			// 置換元を基底の型で登録しても置き換える
			var x = Expression.Parameter(typeof(int), "x");
			// The key is typed as Expression, yet the parameter x is still replaced, so x + 1
			// evaluates to 6.
			var visitor = new ExpressionReplaceVisitor { { (Expression)x, Expression.Constant(5) } };
			Assert.Equal(6, Expression.Lambda<Func<int>>(visitor.Visit(Expression.Add(x, Expression.Constant(1)))).Compile()());
		}
	}
}
