/*
 * Realtime pushes to signed-in users over SignalR (hub /signalr-hubs/notifications; a user's
 * connections are found by the user id claim): the export center's "export completed" event.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using RenraTia.Platform.Messaging;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Realtime;

[Authorize]
public class NotificationHub : Hub
{
    public const string Path = "/signalr-hubs/notifications";
}

public class RealtimeNotifier : IRealtimeNotifier, ITransientDependency
{
    private readonly IHubContext<NotificationHub> _hubContext;

    public RealtimeNotifier(IHubContext<NotificationHub> hubContext)
    {
        _hubContext = hubContext;
    }

    public Task NotifyExportCompletedAsync(Guid? tenantId, Guid userId, RealtimeExportNotification notification)
        => _hubContext.Clients.User(userId.ToString()).SendAsync("ExportCompleted", notification);
}
