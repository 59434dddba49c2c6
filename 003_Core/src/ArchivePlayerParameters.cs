/*
 * Carries one archive playback request, addressed by channel marker and player id; each playback
 * setting is nullable, so a request can leave it out.
 */
using System;

namespace Core
{
    public class ArchivePlayerParameters
    {
        public string ChannelMarker { get; set; }
        public string PlayerId { get; set; }

        public DateTimeOffset? Position { get; set; }
        public double? Speed { get; set; }
        public int? Direction { get; set; }
        public bool? IsPlaying { get; set; }
    }
}
