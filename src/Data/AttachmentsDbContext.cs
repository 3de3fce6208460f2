/*
 * The library's EF Core context and schema: one Attachment table keyed by IDAttachment.
 * Database.EnsureCreated makes the table.
 */
using Microsoft.EntityFrameworkCore;

namespace Talrenia.Attachments.Data;

public class AttachmentsDbContext<TKey> : DbContext, IAttachmentsDbContext<TKey> where TKey : struct, IEquatable<TKey>
{
    public DbSet<Attachment<TKey>> Attachment => Set<Attachment<TKey>>();

    public AttachmentsDbContext(DbContextOptions options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
        => modelBuilder.Entity<Attachment<TKey>>().HasKey(a => a.IDAttachment);
}
