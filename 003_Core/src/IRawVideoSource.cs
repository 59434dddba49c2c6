/*
 * Source of channel messages, read through a System.Threading.Channels reader, tied to one channel
 * and flagged as main stream or substream.
 */
using System;
using System.Threading.Channels;

using Core.Messages;

namespace Core
{
    public interface IRawVideoSource : IDisposable
    {
        IChannel Channel { get; }
        bool IsSubstream { get; }
        ChannelReader<ChannelMessage> VideoStream { get; }
    }
}
