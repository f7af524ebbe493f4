/*
 * SignalR hub at /hubs/translation. TranslationJobProcessor sends ItemCompleted and JobCompleted to
 * the group named by the job id; a client joins that group to watch one job.
 */
using Microsoft.AspNetCore.SignalR;

namespace OptiLanguageMaster.Infrastructure.Hubs;

public sealed class TranslationProgressHub : Hub
{
    public Task JoinJob(Guid jobId) => Groups.AddToGroupAsync(Context.ConnectionId, jobId.ToString());

    public Task LeaveJob(Guid jobId) => Groups.RemoveFromGroupAsync(Context.ConnectionId, jobId.ToString());
}
