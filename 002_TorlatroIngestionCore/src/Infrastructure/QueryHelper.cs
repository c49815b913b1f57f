/*
 * Merges two EF Core bulk-update setter actions into one that applies left's setters, then
 * right's, to the same builder.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;

namespace Torlatro.Ingestion.Core.Infrastructure;

public static class QueryHelper
{
    public static Action<UpdateSettersBuilder<TEntity>> AppendSetProperty<TEntity>(
        Action<UpdateSettersBuilder<TEntity>> left,
        Action<UpdateSettersBuilder<TEntity>> right)
    {
        return s =>
        {
            left.Invoke(s);
            right.Invoke(s);
        };
    }
}
