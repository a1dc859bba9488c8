/*
 * Organization, data scope, logs, security and session tables: positions, user data scopes, the
 * application log, open API clients and calls, saved views, field security rules, portal logins.
 */
using Microsoft.EntityFrameworkCore;
using RenraTia.Platform;
using RenraTia.Platform.Logging;
using RenraTia.Platform.OpenApi;
using RenraTia.Platform.SavedViews;
using RenraTia.Security;
using RenraTia.Sessions;

namespace RenraTia.EntityFrameworkCore;

public partial class RenraTiaDbContext
{
    public DbSet<Position> Positions { get; set; } = null!;
    public DbSet<UserDataScope> UserDataScopes { get; set; } = null!;
    public DbSet<AppLogEntry> AppLogEntries { get; set; } = null!;
    public DbSet<ApiClient> ApiClients { get; set; } = null!;
    public DbSet<ApiCallLog> ApiCallLogs { get; set; } = null!;
    public DbSet<SavedView> SavedViews { get; set; } = null!;
    public DbSet<FieldSecurityRule> FieldSecurityRules { get; set; } = null!;
    public DbSet<PortalLoginSession> PortalLoginSessions { get; set; } = null!;
}
