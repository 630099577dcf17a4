/*
 * Builds IN and NOT IN filters as one expression tree a LINQ provider can translate: each distinct
 * value becomes an equality test on the selected member, chained with OR for inclusion, or negated
 * and chained with AND for exclusion.
 */
using System.Linq.Expressions;

namespace Jiaowu.Api.Infrastructure.Persistence;

public static class QueryableCollectionExtensions
{
    public static IQueryable<TEntity> WhereIn<TEntity, TValue>(
        this IQueryable<TEntity> source,
        IEnumerable<TValue> values,
        Expression<Func<TEntity, TValue>> valueSelector)
    {
        var predicate = BuildPredicate(values, valueSelector, Expression.OrElse, negate: false);
        return source.Where(predicate);
    }

    public static IQueryable<TEntity> WhereNotIn<TEntity, TValue>(
        this IQueryable<TEntity> source,
        IEnumerable<TValue> values,
        Expression<Func<TEntity, TValue>> valueSelector)
    {
        var predicate = BuildPredicate(values, valueSelector, Expression.AndAlso, negate: true);
        return source.Where(predicate);
    }

    private static Expression<Func<TEntity, bool>> BuildPredicate<TEntity, TValue>(
        IEnumerable<TValue> values,
        Expression<Func<TEntity, TValue>> valueSelector,
        Func<Expression, Expression, BinaryExpression> combine,
        bool negate)
    {
        Expression? body = null;

        // Duplicates are dropped, so values [1, 2, 2] give x.Id == 1 || x.Id == 2; the sequence is
        // enumerated once, here.
        foreach (var value in values.Distinct())
        {
            Expression comparison = Expression.Equal(
                valueSelector.Body,
                Expression.Constant(value, typeof(TValue)));

            if (negate)
            {
                comparison = Expression.Not(comparison);
            }

            body = body is null
                ? comparison
                : combine(body, comparison);
        }

        // With no values the body is a constant: false for WhereIn, matching no rows, and true for
        // WhereNotIn, matching all rows.
        body ??= Expression.Constant(negate);
        // The selector's own parameter is reused because every comparison was built from its body
        // and refers to that parameter.
        return Expression.Lambda<Func<TEntity, bool>>(body, valueSelector.Parameters);
    }
}
