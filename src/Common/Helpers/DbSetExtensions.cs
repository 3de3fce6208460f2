/*
 * Helpers on EF Core sets.
 */
using Microsoft.EntityFrameworkCore;

namespace Talrenia.Attachments.Common.Helpers;

public static class DbSetExtensions
{
    /// <summary>
    /// A new, untracked entity of the set's type; the caller adds it.
    /// </summary>
    public static TEntity New<TEntity>(this DbSet<TEntity> set) where TEntity : class, new() => new();
}
