/*
 * Textbook catalogue tables, tenant textbook grants and stored file descriptors.
 */
using Microsoft.EntityFrameworkCore;
using RenraTia.AppFileDescriptors;
using RenraTia.TextbookInfo;

namespace RenraTia.EntityFrameworkCore;

public partial class RenraTiaDbContext
{
    /// <summary>
    /// Unless a mapping names them, the context names these tables as prefix plus plural:
    /// AppPublishingHouses, AppSubjects, AppVolumes and so on.
    /// </summary>
    public DbSet<PublishingHouse> PublishingHouses { get; set; } = null!;
    public DbSet<Subject> Subjects { get; set; } = null!;
    public DbSet<Textbook> Textbooks { get; set; } = null!;
    public DbSet<Volume> Volumes { get; set; } = null!;
    public DbSet<Unit> Units { get; set; } = null!;
    public DbSet<TenantTextbookGrant> TenantTextbookGrants { get; set; } = null!;
    /// <summary>
    /// The same rule gives AppAppFileDescriptors here, because the class name already starts with
    /// App.
    /// </summary>
    public DbSet<AppFileDescriptor> AppFileDescriptors { get; set; } = null!;
}
