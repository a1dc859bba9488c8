/*
 * Messaging tables: message logs (the outbox), notices and their read records, number sequences.
 */
using Microsoft.EntityFrameworkCore;
using RenraTia.Platform;
using RenraTia.Platform.Messaging;
using RenraTia.Platform.Numbering;

namespace RenraTia.EntityFrameworkCore;

public partial class RenraTiaDbContext
{
    public DbSet<MessageLog> MessageLogs { get; set; } = null!;
    public DbSet<SysNotice> SysNotices { get; set; } = null!;
    public DbSet<SysNoticeRead> SysNoticeReads { get; set; } = null!;
    public DbSet<NumberSequence> NumberSequences { get; set; } = null!;
}
