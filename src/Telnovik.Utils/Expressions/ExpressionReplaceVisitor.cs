/*
 * Rewrites an expression tree by swapping registered nodes for replacement expressions. Pairs are
 * stored per runtime node type and then per node, and each Visit override first asks Exchange for
 * a replacement. A match is returned as it is, without visiting its children or the replacement;
 * otherwise the base visitor descends into the node's children. The static Exchange is a one-pair
 * shortcut, and the IEnumerable implementation together with Add allows registration through a
 * collection initializer.
 */
namespace Telnovik.Utils.Expressions {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;

    /// <summary>
    /// 式内部の指定要素を別の式に置き換えます。
    /// </summary>
    public class ExpressionReplaceVisitor : ExpressionVisitor, IEnumerable<KeyValuePair<Expression, Expression>> {
        /// <summary>
        /// Outer key is the node's runtime type, inner key the node itself. Expression nodes do not
        /// override equality, so matching is by instance, not by structure: a second parameter also
        /// named x is not replaced when the first one is registered.
        /// </summary>
        Dictionary<Type, Dictionary<Expression, Expression>> pairs = new Dictionary<Type, Dictionary<Expression, Expression>>();

        public ExpressionReplaceVisitor() {}

        /// <summary>
        /// Builds a visitor with one pair and applies it; for example, Exchange(body, param,
        /// Expression.Constant(1)) returns body with every use of that parameter instance replaced
        /// by the constant.
        /// </summary>
        public static Expression Exchange<T>(Expression expr, T from, Expression to) where T : Expression {
            var visitor = new ExpressionReplaceVisitor();
            visitor.Add<T>(from, to);
            return visitor.Visit(expr);
        }


        /// <summary>
        /// Registering the same node twice throws ArgumentException because Dictionary.Add rejects
        /// duplicate keys; the bucket for a node type is created on first use.
        /// </summary>
        public void Add<T>(T replaceFrom, Expression replaceTo) where T : Expression {
            Dictionary<Expression, Expression> dict;
            
            if(!pairs.TryGetValue(replaceFrom.GetType(), out dict))
                pairs[replaceFrom.GetType()] = dict = new Dictionary<Expression, Expression>();
                    
            dict.Add(replaceFrom, replaceTo);
        }

        private Expression Exchange<T>(T expr) where T : Expression {
            Dictionary<Expression, Expression> exprs;

            // Null means no replacement, so callers fall back to base visiting through ??; a pair
            // registered with a null replacement therefore also falls back.
            if(pairs.TryGetValue(expr.GetType(), out exprs)) {
                Expression expr2;
                if (exprs.TryGetValue(expr, out expr2))
                    return expr2;
            }
            return null;
        }

        /// <summary>
        /// Every override below follows this pattern. Lambda and extension nodes have no override
        /// here and go through the base visitor, so they cannot be replaced themselves, though
        /// their child nodes still can.
        /// </summary>
        protected override Expression VisitBinary(BinaryExpression node) {
            return Exchange(node) ?? base.VisitBinary(node);
        }

        protected override Expression VisitBlock(BlockExpression node) {
            return Exchange(node) ?? base.VisitBlock(node);
        }

        protected override Expression VisitConditional(ConditionalExpression node) {
            return Exchange(node) ?? base.VisitConditional(node);
        }

        protected override Expression VisitConstant(ConstantExpression node) {
            return Exchange(node) ?? base.VisitConstant(node);
        }

        protected override Expression VisitDebugInfo(DebugInfoExpression node) {
            return Exchange(node) ?? base.VisitDebugInfo(node);
        }

        protected override Expression VisitDefault(DefaultExpression node) {
            return Exchange(node) ?? base.VisitDefault(node);
        }

        protected override Expression VisitDynamic(DynamicExpression node) {
            return Exchange(node) ?? base.VisitDynamic(node);
        }

        protected override Expression VisitGoto(GotoExpression node) {
            return Exchange(node) ?? base.VisitGoto(node);
        }

        protected override Expression VisitIndex(IndexExpression node) {
            return Exchange(node) ?? base.VisitIndex(node);
        }

        protected override Expression VisitInvocation(InvocationExpression node) {
            return Exchange(node) ?? base.VisitInvocation(node);
        }

        protected override Expression VisitLabel(LabelExpression node) {
            return Exchange(node) ?? base.VisitLabel(node);
        }

        protected override Expression VisitListInit(ListInitExpression node) {
            return Exchange(node) ?? base.VisitListInit(node);
        }

        protected override Expression VisitLoop(LoopExpression node) {
            return Exchange(node) ?? base.VisitLoop(node);
        }

        protected override Expression VisitMember(MemberExpression node) {
            return Exchange(node) ?? base.VisitMember(node);
        }

        protected override Expression VisitMemberInit(MemberInitExpression node) {
            return Exchange(node) ?? base.VisitMemberInit(node);
        }

        protected override Expression VisitMethodCall(MethodCallExpression node) {
            return Exchange(node) ?? base.VisitMethodCall(node);
        }

        protected override Expression VisitNew(NewExpression node) {
            return Exchange(node) ?? base.VisitNew(node);
        }

        protected override Expression VisitNewArray(NewArrayExpression node) {
            return Exchange(node) ?? base.VisitNewArray(node);
        }

        /// <summary>
        /// If a replaced parameter also appears in a lambda's parameter list inside the tree, the
        /// base lambda visit requires a ParameterExpression back, so a non-parameter replacement
        /// throws InvalidOperationException there.
        /// </summary>
        protected override Expression VisitParameter(ParameterExpression node) {
            return Exchange(node) ?? base.VisitParameter(node);
        }

        protected override Expression VisitRuntimeVariables(RuntimeVariablesExpression node) {
            return Exchange(node) ?? base.VisitRuntimeVariables(node);
        }

        protected override Expression VisitSwitch(SwitchExpression node) {
            return Exchange(node) ?? base.VisitSwitch(node);
        }

        protected override Expression VisitTry(TryExpression node) {
            return Exchange(node) ?? base.VisitTry(node);
        }

        protected override Expression VisitTypeBinary(TypeBinaryExpression node) {
            return Exchange(node) ?? base.VisitTypeBinary(node);
        }

        protected override Expression VisitUnary(UnaryExpression node) {
            return Exchange(node) ?? base.VisitUnary(node);
        }

        #region IEnumerable<KeyValuePair<Expression,Expression>> メンバー

        public IEnumerator<KeyValuePair<Expression, Expression>> GetEnumerator() {
            // Flattens all type buckets into one sequence of pairs; across node types the order is
            // not guaranteed to be registration order.
            return pairs.SelectMany(p => p.Value).GetEnumerator();
        }

        #endregion

        #region IEnumerable メンバー

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        #endregion
    }
}
