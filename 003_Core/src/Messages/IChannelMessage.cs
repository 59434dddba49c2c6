/*
 * Minimal message view: its timestamp and its payload.
 */
using System;

namespace Core.Messages
{
    public interface IChannelMessage
    {
        DateTime Timestamp { get; }
        IFrameData Data { get; }
    }
}
