/*
 * A disposable source of export messages read from a channel, named by server and channel, with
 * end-of-recording and disconnect events.
 */
using System;
using System.Threading.Channels;

namespace Export
{
    public interface IExportSource : IDisposable
    {
        string ServerName { get; }
        string ChannelName { get; }
        event EventHandler EndOfRecording;
        event EventHandler Disconnected;

        ChannelReader<IExportMessage> VideoStream { get; }
    }
}
