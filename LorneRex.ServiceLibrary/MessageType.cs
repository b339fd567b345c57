/*
 * Tags each message; BroadcastMessage echoes only ChatMessage back to its sender.
 */
namespace LorneRex.ServiceLibrary
{
    public enum MessageType
    {
        ChatMessage,
        UserEnter,
        UserLeave,
        ReceiveWhisper,
        Control,
        DesktopShare,
        mind_map,
        Show_All_Users,
    };
}
