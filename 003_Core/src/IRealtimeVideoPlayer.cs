/*
 * Live player that can tell whether it serves a given channel and stream choice.
 */
using Common.Annotations;

namespace Core
{
    public interface IRealtimeVideoPlayer : IVideoPlayer
    {
        bool ChannelMatch([NotNull] IChannel channel, bool substream);
    }
}
