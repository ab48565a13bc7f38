/*
 * Combines boolean lambda predicates into one expression tree, for example to build filters passed
 * to Where. Or and And rewrite the first predicate's parameter to the second's, so the result has
 * a single parameter; True and False serve as starting values.
 */
using System;
using System.Linq.Expressions;

namespace Lambda.DbTools.Utils;

public static class PredicateBuilder
{
    public static Expression<Func<T, bool>> True<T>() { return f => true; }
    public static Expression<Func<T, bool>> False<T>() { return f => false; }

    public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> expr1,
        Expression<Func<T, bool>> expr2)
    {
        // Without this swap the combined body would refer to expr1's parameter, which the new
        // lambda never declares, and compiling or translating it would fail.
        var firstBody = new ParameterReplaceVisitor()
        {
            Target = expr1.Parameters[0],
            Replacement = expr2.Parameters[0]
        }.Visit(expr1.Body);

        // OrElse short-circuits: x => x.A > 1 joined with y => y.B gives y => y.A > 1 || y.B.
        return Expression.Lambda<Func<T, bool>>(Expression.OrElse(firstBody, expr2.Body), expr2.Parameters);
    }
    public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> expr1,
        Expression<Func<T, bool>> expr2)
    {
        var firstBody = new ParameterReplaceVisitor()
        {
            Target = expr1.Parameters[0],
            Replacement = expr2.Parameters[0]
        }.Visit(expr1.Body);
        return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(firstBody, expr2.Body), expr2.Parameters);
    }
}

public class ParameterReplaceVisitor : ExpressionVisitor
{
    public ParameterExpression Target { get; set; }
    public ParameterExpression Replacement { get; set; }

    protected override Expression VisitParameter(ParameterExpression node)
    {
        // Matching is by reference, so only the exact Target instance is swapped.
        return (node == Target)
            ? Replacement
            : base.VisitParameter(node);
    }
}
