/*
 * Names of SignalR events for device disconnection and message acknowledgement.
 */
namespace LORVENIA.Bll.SignalRHub;

public enum SignalREvents
{
    DeviceDisconnectedEvent,
    AcknowledgeMessage
}
