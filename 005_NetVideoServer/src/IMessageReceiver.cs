/*
 * Declares a receiver that starts from playback settings, exposes its messages as a channel reader
 * and raises NeedContinue.
 */
using System;
using System.Threading.Channels;
using Core.Messages;
using NetVideo.Archive;

namespace NetVideoServer
{
    internal interface IMessageReceiver
    {
        void StartReceiving(PlaybackSettings playbackSettings);
        ChannelReader<ChannelMessage> VideoStream { get; }
        event EventHandler NeedContinue;
    }
}
