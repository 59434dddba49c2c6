/*
 * Tells which kind of message a ChannelMessageDTO is rebuilt into.
 */
namespace Core.Messages
{
    public enum MessageType
    {
        Video,
        Audio
    }
}
