/*
 * Combines lambda expressions at the expression-tree level, so the result stays a single lambda
 * over the first expression's parameter. Join feeds one lambda's result into another, and Or joins
 * two predicates over the same parameter.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Telnovik.Utils.Expressions;

namespace Telnovik.Utils {
    public static class ExpressionBuilder {
        /// <summary>
        /// <see cref="Expression{TDelegate}" /> を接続します。
        /// </summary>
        /// <example>
        /// Expression&lt;Func&lt;int, int&gt;&gt; left = id => id;
        /// Expression&lt;Func&lt;int, float&gt;&gt; right = id => (float)id * 10;
        /// Expression&lt;Func&lt;int, float&gt;&gt; expr = left.Join(right);
        /// </example>
        public static Expression<Func<TLeft, TRight>> Join<TLeft, TRight, TCenter>(
            this Expression<Func<TLeft, TCenter>> first,
            Expression<Func<TCenter, TRight>> second) {
            // Exchange receives second's body, second's parameter and first's body. With the
            // example above, the result is id => (float)id * 10 over first's parameter.
            return Expression.Lambda<Func<TLeft, TRight>>(
                ExpressionReplaceVisitor.Exchange<ParameterExpression>(second.Body, second.Parameters[0], first.Body), first.Parameters);
        }

        public static Expression<Func<TLeft, bool>> Or<TLeft>(
            this Expression<Func<TLeft, bool>> first,
            Expression<Func<TLeft, bool>> second) {
            // Expression.Or is the non-short-circuit Or node, so both sides are evaluated.
            // Second's parameter is exchanged for first's, so both bodies share one parameter.
            return Expression.Lambda<Func<TLeft, bool>>(
                Expression.Or(first.Body, ExpressionReplaceVisitor.Exchange<ParameterExpression>(second.Body, second.Parameters[0], first.Parameters[0])), first.Parameters);
        }
    }
}
