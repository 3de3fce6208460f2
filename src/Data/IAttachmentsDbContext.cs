/*
 * What an attachment store needs of the database: the attachment rows and a way to save them.
 */
using Microsoft.EntityFrameworkCore;

namespace Talrenia.Attachments.Data;

public interface IAttachmentsDbContext<TKey> where TKey : struct, IEquatable<TKey>
{
    DbSet<Attachment<TKey>> Attachment { get; }

    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
