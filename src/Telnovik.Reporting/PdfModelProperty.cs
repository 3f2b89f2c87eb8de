/*
 * Models a path from a report model down to one of its values as a LINQ expression tree, compiles
 * it into a delegate and formats the result for output. A root node from CreateModelParameter
 * holds the parameter expression. Create adds child nodes whose generic type is built from the
 * parent's model type and the property type, and each compiled lambda reuses the root's parameter.
 * UpdateOffset rewrites the nearest collection index in the expression so the same node can read a
 * later element, and it keeps that rewritten delegate per thread.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using Telnovik.Utils.Expressions;
using System.Diagnostics;
using System.Linq;

namespace Telnovik.Reporting
{

    public abstract class PdfModelProperty {
        protected PdfModelProperty(Type parentType, PdfModelProperty parent) {
            ParentType = parentType;
            Parent = parent;
        }

        public PdfModelProperty Parent { get; private set; }

        public Type ParentType { get; protected set; }
        /// <summary>ModelProperty&lt;TModel, ValueType&gt;であることを示す</summary>
        public Type ValueType { get; protected set; }
        /// <summary>このプロパティに至るモデル階層の式</summary>
        public Expression Expression { get; set; }
        
        /// <summary>
        /// 配列またはリストのインデックス値。<br />
        /// 常設でない場合は -1 が入る。<br />
        /// 常設ならば値をもって複製元になるため 0 とは設定できない
        /// </summary>
        public int Index { get; set; }

        public DisplayFormatAttribute DisplayFormat { get; private set; }
        public IFormatProvider FormatProvider { get; private set; }
        public void GetMetadata(PropertyInfo pi) {
            DisplayFormat = pi.GetCustomAttribute<DisplayFormatAttribute>();
        }

        public abstract object GetValue(object model);
        public abstract void UpdateOffset(int offset);

        public virtual string GetString(object model) {
            return ConvertToString(GetValue(model));
        }

        /// <summary>
        /// DataFormatString replaces the default "{0}". When the value is null and NullDisplayText
        /// is set, that text becomes the whole format string. Without a FormatProvider, the
        /// installed UI culture is used.
        /// </summary>
        protected virtual string ConvertToString(object value) {
            string format = "{0}";
            if (DisplayFormat != null) {
                format = DisplayFormat.DataFormatString ?? format;
                if (value == null && !string.IsNullOrEmpty(DisplayFormat.NullDisplayText))
                    format = DisplayFormat.NullDisplayText;
            }
            return string.Format(FormatProvider ?? CultureInfo.InstalledUICulture, format, value);
        }

        /// <summary>変換式の起点となるモデルを作るよ</summary>
        public static PdfModelProperty<T, T> CreateModelParameter<T>() {
            var x = new PdfModelProperty<T, T>(typeof(T), null);
            x.ValueType = typeof(T);
            x.Expression = Expression.Parameter(typeof(T), "m");
            return x;
        }

        public static PdfModelProperty Create(PdfModelProperty parent, PropertyInfo pi) {
            // Assumes the parent is a PdfModelProperty<,>: its first type argument stays the model
            // type, and its second becomes the new node's parent type. Expression is left for the
            // caller to set.
            var args = parent.GetType().GetGenericArguments();
            var t = typeof(PdfModelProperty<,>).MakeGenericType(args[0], pi.PropertyType);
            var x = Activator.CreateInstance(t, args [1], parent) as PdfModelProperty;
            x.ValueType = pi.PropertyType;
            x.GetMetadata(pi);
            return x;
        }
    }

    /// <summary>
    /// モデルの移動と項目取得を抽象化します。 変換式を動的にコンパイルして保持し、呼び出すことで項目取得を行います。
    /// </summary>
    public class PdfModelProperty<TModel, TProperty>
        : PdfModelProperty
    {
        Func<TModel, TProperty> defaultCompiled;
        ThreadLocal<Func<TModel, TProperty>> threadLocalCompiled = new ThreadLocal<Func<TModel, TProperty>>(false);

        public PdfModelProperty(Type parentType, PdfModelProperty parent)
            : base(parentType, parent)
        {
        }

        public void Compile() {
            if (defaultCompiled != null)
                return;
            defaultCompiled = CompileExpression(Expression);
        }

        protected Func<TModel, TProperty> CompileExpression(Expression expr) {
            PdfModelProperty p = this;
            while (p.Parent != null)
                p = p.Parent;
            // Using the root's own parameter keeps the lambda consistent with the parameter
            // referenced inside the tree built from it.
            var param = (p.Expression as ParameterExpression) ?? Expression.Parameter(typeof(TModel));
            return Expression.Lambda<Func<TModel, TProperty>>(expr, param).Compile();
        }
        
        public override object GetValue(object model) {
            Compile();
            try {
                // A thread that has called UpdateOffset uses its rewritten delegate; other threads
                // keep the unshifted default.
                if (threadLocalCompiled.IsValueCreated)
                    return threadLocalCompiled.Value((TModel)model);
                else
                    return defaultCompiled((TModel)model);
            } catch (IndexOutOfRangeException) {
                // Reading past the end of an array or list yields null rather than an exception.
                return null;
            } catch (ArgumentOutOfRangeException) {
                return null;
            }
        }

        public override void UpdateOffset(int offset) {
            lock (this) {
                // Finds the nearest node, starting from this one, with a fixed Index of 0 or more;
                // its Index is the base that the offset is added to.
                var ixc_model = GetIndexExpression (this); //  式上は、最初に出現する
                var ixc_expr = GetIndexExpression (Expression);

                var newArgs = ixc_expr.Arguments.ToList();
                // Only the first index argument is replaced; for example, Index 1 and offset 10
                // make the constant 11.
                newArgs [0] = Expression.Constant (offset + ixc_model.Index, typeof(int));
                var newixc = ExpressionReplaceVisitor.Exchange(Expression, ixc_expr, Expression.MakeIndex (ixc_expr.Object, ixc_expr.Indexer, newArgs));
                
                threadLocalCompiled.Value = CompileExpression (newixc);
            }
        }

        private PdfModelProperty GetIndexExpression(PdfModelProperty prop) {
            while (prop != null && prop.Index < 0)
                prop = prop.Parent;
            return prop;
        }

        /// <summary>
        /// Walks from the outer expression inward through member accesses and returns the first
        /// indexer found, which is the one closest to this property.
        /// </summary>
        private IndexExpression GetIndexExpression (Expression expr) {
            while (true) {
                var ix = expr as IndexExpression;
                if (ix != null)
                    return ix;
                var mex = expr as MemberExpression;
                if (mex != null)
                    expr = mex.Expression;
                else {
                    Debug.Fail ("EvalIndexed と EvalValue 以外が見つかった。");
                    return null;
                }
            }
        }
    }
}
