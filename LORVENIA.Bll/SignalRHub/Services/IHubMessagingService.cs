/*
 * Contract for sending hub messages with retries and acknowledging them by message Id.
 */
namespace LORVENIA.Bll.SignalRHub.Services;

public interface IHubMessagingService
{
    Task AcknowledgeMessageAsync(string messageId);

    /// <summary>
    /// Defaults are three retries with a retryInterval of 3.
    /// </summary>
    Task SendMessageWithRetryAsync(Func<Task> task, string messageId, string deviceName, int retryCount = 3,
        int retryInterval = 3, CancellationToken cancellationToken = default);
}
