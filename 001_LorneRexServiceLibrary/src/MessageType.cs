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
    };
}
