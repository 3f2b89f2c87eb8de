/*
 * Turns objects into rows for a TextDataWriter by mapping each object to a list of named string
 * columns. ObjectWriteHelper<T> keeps column names and compiled selectors in two parallel lists,
 * filled by Add or generated from T's public properties by AddProperties. ExportColumns pushes the
 * names into writer settings, and Write emits one row per object in the same order.
 * ObjectWriteHelperCollection composes selectors from several helpers over one outer object type,
 * so their columns share a row.
 */
namespace Telnovik.Utils.IO {
	using System;
	using System.Globalization;
	using System.Diagnostics;
	using System.Reflection;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Linq.Expressions;

	/// <summary>
	/// ObjectWriteHelperのユーティリティ・メソッドを提供。
	/// </summary>
	public class ObjectWriteHelper {
		/// <summary>
		/// オブジェクト・ライタの新しいインスタンスを初期化。
		/// </summary>
		/// <typeparam name="T">ライトする要素の型。</typeparam>
		/// <param name="source">ライトする要素。</param>
		/// <returns>作成されたオブジェクト・ライタ。</returns>
		public static ObjectWriteHelper<T> Create<T>(IEnumerable<T> source) { return new ObjectWriteHelper<T>(); }

		/// <summary>
		/// 日付を文字列化。
		/// </summary>
		/// <param name="date">文字列化する日付。</param>
		/// <returns>日付から整形された文字列。</returns>
		public static string FormatDate(DateTime? date) {
			// A null date formats to an empty string, because string.Format writes nothing for a
			// null argument.
			return string.Format(CultureInfo.InvariantCulture, CsvFormat.CSVDateFormat, date);
		}
		/// <summary>
		/// 日付時刻を文字列化。
		/// </summary>
		/// <param name="date">文字列化する日付。</param>
		/// <returns>文字列化された日付。</returns>
		public static string FormatDateTime(DateTime? date) {
			return string.Format(CultureInfo.InvariantCulture, CsvFormat.CSVDateTimeFormat, date);
		}
	}

	/// <summary>
	/// 標準ライタで出力できない処理をカスタム出力を行えるヘルパー。
	/// </summary>
	/// <typeparam name="T">ライトする要素の型。</typeparam>
	public class ObjectWriteHelper<T> {
		/// <summary>
		/// 出力列のみを順に格納されたリスト。
		/// </summary>
		private List<string> columns = new List<string>();

		/// <summary>
		/// オブジェクトからフィールド出力される文字列を生成する処理。
		/// </summary>
		private List<Func<T, string>> selectors = new List<Func<T, string>>();

		/// <summary>
		/// オブジェクトの型T情報。
		/// </summary>
		PropertyInfo[] properties = null;

		/// <summary>
		/// オブジェクト・ライタ・ヘルパーの新しいインスタンスを初期化。
		/// </summary>
		public ObjectWriteHelper() { }

		/// <summary>
		/// オブジェクトのフィールドを出力するオブジェクトを登録します。
		/// </summary>
		/// <param name="name">出力するフィールド名。</param>
		/// <param name="selector">オブジェクトからフィールド出力されるデータの生成処理。</param>
		public void Add(string name, Expression<Func<T, string>> selector) {
			Debug.Assert(!string.IsNullOrEmpty(name));
			Debug.Assert(selector != null);
			// Names and compiled selectors are appended together, so one index refers to the same
			// column in both lists. Each expression is compiled once here rather than once per
			// row.
			columns.Add(name);
			selectors.Add(selector.Compile());
		}

		/// <summary>
		/// Adds one column to the settings for each registered name, in registration order, built
		/// by CreateColumn. CreatePropertyColumnFormat matches that parameter's shape.
		/// </summary>
		public void ExportColumns(TextDataSettings settings, Func<string, TextHeaderColumn> CreateColumn) {
			Debug.Assert(settings != null);
			ExportColumns((name) => settings.Columns.Add(CreateColumn(name)));
		}

		/// <summary>
		/// Passes each column name to ImportCallback in registration order; no selector is run.
		/// </summary>
		public void ExportColumns(Action<string> ImportCallback) {
			Debug.Assert(ImportCallback != null);
			foreach (var name in columns) ImportCallback(name);
		}

		/// <summary>
		/// 書込み構成を初期化して、ライタを開く。
		/// </summary>
		/// <param name="writer">アイテムを書き込むライタ。</param>
		/// <param name="items">ライトする要素。</param>
		public void Write(TextDataWriter writer, params T[] items) {
			// A null or empty array writes nothing, not even a line separator.
			if (items == null || items.Length == 0)
				return;
			Write(writer, items.As<IEnumerable<T>>());
		}

		/// <summary>
		/// 書込み構成を初期化して、ライタを開く。
		/// </summary>
		/// <param name="writer">アイテムを書き込むライタ。</param>
		/// <param name="items">ライトする要素。</param>
		public void Write(TextDataWriter writer, IEnumerable<T> items) {
			Debug.Assert(writer != null);
			Debug.Assert(items != null);
			foreach (var obj in items)
				WriteOne(writer, obj);
		}

		/// <summary>
		/// 要素１つの書込みを行います。
		/// </summary>
		/// <param name="writer">出力先ライタ。</param>
		/// <param name="item">書き込む要素。</param>
		private void WriteOne(TextDataWriter writer, T item) {
			//全フィールドを書き込む
			for (int i = 0; i < selectors.Count; i++)
				writer.Write(selectors[i](item) ?? "");
			// Each object becomes exactly one row, with one field per selector and null results
			// written as empty strings.
			writer.WriteLine();
		}

		/// <summary>
		/// 型Tの公開プロパティを出力列として登録。
		/// </summary>
		public void AddProperties() {
			// The public instance properties are read once and cached for both this method and
			// CreatePropertyColumnFormat. Each call appends every supported property again, so two
			// calls register every column twice.
			if (properties == null)
				properties = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public);
			foreach (var item in properties) {
				var args = item.GetIndexParameters();
				// Indexers and types rejected by IsSupportedPropertyType produce no column.
				if ((args == null || args.Length == 0) &&
					IsSupportedPropertyType(item.PropertyType)) {

					var t = Expression.Parameter(typeof(T), "obj");
					var p = Expression.Property(t, item);

					// Each branch builds a lambda from obj to string over the property access p. A
					// string property Name becomes obj.Name ?? "". DateTime values are formatted
					// as yyyy/MM/dd HH:mm:ss in the invariant culture, and a null DateTime? gives
					// "".
					if (item.PropertyType == typeof(string)) {
						//Func<T, string>, T.property ?? ""
						Add(item.Name,
							Expression.Lambda<Func<T, string>>(
								Expression.Coalesce(p, Expression.Constant("")),
								t));

					} else if (item.PropertyType == typeof(DateTime)) {
						//Func<T, string>, T.Date.ToString("yyyy/MM/dd HH:mm:ss") 
						Add(item.Name,
							Expression.Lambda<Func<T, string>>(
								Expression.Call(p, item.PropertyType.GetMethod("ToString", new Type[] { typeof(string), typeof(System.IFormatProvider) }),
									Expression.Constant("yyyy/MM/dd HH:mm:ss"),
									Expression.Constant(CultureInfo.InvariantCulture)),
								t));

					} else if (item.PropertyType == typeof(DateTime?)) {
						//Func<T, string>, T.DateNull.HasValue ? T.DateNull.Value.ToString("yyyy/MM/dd HH:mm:ss") : ""
						Add(item.Name,
							Expression.Lambda<Func<T, string>>(
								Expression.Condition(
									Expression.Property(p, "HasValue"),
									Expression.Call(Expression.Property(p, "Value"), item.PropertyType.GetGenericArguments()[0].GetMethod("ToString", new Type[] { typeof(string), typeof(System.IFormatProvider) }),
										Expression.Constant("yyyy/MM/dd HH:mm:ss"),
										Expression.Constant(CultureInfo.InvariantCulture)),
									Expression.Constant("")
								),
								t));

					} else if (item.PropertyType.IsClass || item.PropertyType.IsGenericType) {
						//Func<T, string>, T.property == null ? "" : T.property.ToString()
						Add(item.Name,
							Expression.Lambda<Func<T, string>>(
								Expression.Condition(Expression.Equal(p, Expression.Constant(null, item.PropertyType)),
									Expression.Constant(""),
									Expression.Call(p, "ToString", Type.EmptyTypes)),
								t));

					} else {
						// Only non-generic value types such as int or decimal reach this branch,
						// and they use parameterless ToString. Nullables such as int? took the
						// previous branch, which turns null into "".
						Debug.Assert(item.PropertyType.IsValueType);
						//Func<T, string>, T.property.ToString()
						Add(item.Name,
							Expression.Lambda<Func<T, string>>(
								Expression.Call(Expression.Property(t, item), "ToString", Type.EmptyTypes),
							t));
					}
				}
			}
		}
		/// <summary>
		/// PropertyInfoから列情報を作成。
		/// </summary>
		/// <param name="name">プロパティ名。</param>
		public TextHeaderColumn CreatePropertyColumnFormat(string name) {
			if (properties == null)
				properties = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public);
			foreach (var item in properties) {
				var args = item.GetIndexParameters();
				if ((args == null || args.Length == 0) &&
					IsSupportedPropertyType(item.PropertyType)) {
					// A property is matched by exact, case-sensitive name among the supported
					// properties that AddProperties would use; null is returned when none matches.
					if (item.Name == name) {
						return new CSVColumnFormat(name) { Enclose = GetPropertyEnclosingMode(item.PropertyType) };
					}
				}
			}
			return null;
		}

		/// <summary>
		/// サポートしてるプロパティの型or列挙型であるか?
		/// </summary>
		/// <param name="t"></param>
		/// <returns></returns>
		public bool IsSupportedPropertyType(Type t) {
			Debug.Assert(t != null);
			// Arrays are rejected first. Primitives, strings and any IFormattable type, such as
			// DateTime, decimal or an enum, are accepted. A Nullable of X is accepted when X is,
			// so int? passes through int.
			if (t.IsArray)
				return false;
			if (t.IsPrimitive)
				return true;
			if (t == typeof(string))
				return true;
			if (typeof(IFormattable).IsAssignableFrom(t))
				return true;
			if (t.IsGenericType &&
				 t.GetGenericTypeDefinition() == typeof(Nullable<>)) {
				return IsSupportedPropertyType(t.GetGenericArguments()[0]);
			}
			return false;
		}

		/// <summary>
		/// 指定した型で文字列のEnclosingModeが必要か。
		/// </summary>
		/// <param name="t"></param>
		/// <returns></returns>
		public CSVColumnEnclosingMode GetPropertyEnclosingMode(Type t) {
			Debug.Assert(t != null);
			Debug.Assert(IsSupportedPropertyType(t));
			// Strings and dates get Always; every other type, numbers included, gets None, so
			// property columns never use Auto.
			if (t == typeof(string) || t == typeof(DateTime) || t == typeof(DateTime?))
				return CSVColumnEnclosingMode.Always;
			return CSVColumnEnclosingMode.None;
		}
	}


	/// <summary>
	/// オブジェクトライタの処理をヘルパーで細かく追加できるコレクション。
	/// </summary>
	public class ObjectWriteHelperCollection {
		/// <summary>
		/// オブジェクトの要素参照情報。
		/// </summary>
		ParameterExpression Parameter;
		/// <summary>
		/// オブジェクトをライトする処理を行うライタのコレクション。
		/// </summary>
		Dictionary<object, Expression> Converters = new Dictionary<object, Expression>();
		/// <summary>
		/// オブジェクトから列値に変化する処理のコレクション。
		/// </summary>
		List<Tuple<string, LambdaExpression>> Columns = new List<Tuple<string, LambdaExpression>>();

		/// <summary>
		/// ヘルパー処理登録。先行して処理を行い、ヘルパー処理に渡される値オブジェクトに変換します。
		/// </summary>
		/// <typeparam name="T">処理に渡るオブジェクトのオリジナル型。</typeparam>
		/// <typeparam name="U">ヘルパーに渡る値オブジェクトの型。</typeparam>
		/// <param name="helper">実際のヘルパー処理</param>
		/// <param name="selector">オリジナルオブジェクトから値オブジェクトに変化する処理。</param>
		public void Register<T, U>(ObjectWriteHelper<U> helper, Expression<Func<T, U>> selector) {
			// The first Register fixes the outer object type and creates the single parameter that
			// every composed column lambda shares. Later registrations must use the same T.
			if (Parameter == null) Parameter = Expression.Parameter(typeof(T), "t");
			else Debug.Assert(Parameter.Type == typeof(T));
			// Dictionary.Add throws when the same helper is registered twice.
			Converters.Add(helper, selector);
		}

		/// <summary>
		/// 登録したヘルパーに処理を追加。
		/// </summary>
		/// <typeparam name="U">ヘルパーが持つ値オブジェクトの型。</typeparam>
		/// <param name="helper">処理追加をするヘルパー。</param>
		/// <param name="name">処理結果の列名。</param>
		/// <param name="selector">値オブジェクトから文字列を作成する処理。</param>
		public void Add<U>(ObjectWriteHelper<U> helper, string name, Expression<Func<U, string>> selector) {
			Debug.Assert(Converters.ContainsKey(helper));
			// Builds t => selector(converter(t)), where the registered converter maps the outer
			// object to the helper's value object and selector maps that object to cell text. The
			// helper must be registered first, or the lookup throws.
			var s = Expression.Lambda(Expression.Invoke(selector, Expression.Invoke(Converters[helper], Parameter)), Parameter);
			Columns.Add(Tuple.Create(name, s));
		}

		/// <summary>
		/// 構成済みの列の構成を模倣。
		/// </summary>
		/// <param name="settings">模倣先設定オブジェクト。</param>
		/// <param name="CreateColumn">模倣先設定オブジェクトで使われるコレクションのアイテム型。</param>
		public void AddColumns(TextDataSettings settings, Func<string, TextHeaderColumn> CreateColumn) {
			Debug.Assert(settings != null);
			AddColumns((name) => settings.Columns.Add(CreateColumn(name)));
		}

		/// <summary>
		/// 構成済みの列の構成を模倣。
		/// </summary>
		/// <param name="AddColumn">列をコレクションに追加する処理。</param>
		public void AddColumns(Action<string> AddColumn) {
			Debug.Assert(AddColumn != null);
			//列だけは、ここで構成して、外側に渡す必要がある
			foreach (var column in Columns)
				AddColumn(column.Item1);
		}

		/// <summary>
		/// 指定のライタへアイテムを出力します。
		/// </summary>
		/// <typeparam name="T">シリアライズするアイテムの型。</typeparam>
		/// <param name="writer">書出し先ライタ。</param>
		/// <param name="items">シリアライズするアイテム。</param>
		public void Write<T>(TextDataWriter writer, IEnumerable<T> items) {
			Debug.Assert(writer != null);
			Debug.Assert(Parameter != null);
			Debug.Assert(Parameter.Type == typeof(T));
			//ディクショナリ化しておく
			var dic = Columns.ToDictionary(t => t.Item1, t => t.Item2.Compile() as Func<T, string>);
			foreach (var item in items) {
				foreach (var c in Columns)
					writer.Write(dic[c.Item1](item) ?? "");
				writer.WriteLine();
			}
		}
	}
}
