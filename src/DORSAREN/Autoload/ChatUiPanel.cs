/*
 * Chat panel channel index constants, here the system channel.
 */
namespace DORSAREN.Autoload;

/// <summary>聊天面板（A4ChatPanel）的频道下标。</summary>
public static class ChatUiPanel
{
    public static class MessageType
    {
        /// <summary>「系统」频道。</summary>
        public const int System = 3;
    }
}
