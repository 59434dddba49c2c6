// Stand-in recording server: its settings (settings.json beside the program) and the media it
// plays, a short H.264 Annex-B file split into frames at the access-unit delimiters.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace NetVideoStandIn
{
    public class StandInChannel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public bool Enabled { get; set; }
        public bool Live { get; set; }
    }

    public class StandInRecord
    {
        /// <summary>
        /// Time of day; the records are today's, the same for every channel.
        /// </summary>
        public TimeSpan Start { get; set; }
        public double Seconds { get; set; }
    }

    public class StandInSettings
    {
        public string Host { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 7010;
        public int DiscoveryPort { get; set; } = 7011;
        public string Caption { get; set; }
        public string Inn { get; set; }
        public string Version { get; set; } = "2.0";
        public string Login { get; set; }
        public string Password { get; set; }
        public string MediaFile { get; set; } = "sample.h264";
        public double FrameRate { get; set; } = 25;
        public List<StandInChannel> Channels { get; set; } = new List<StandInChannel>();
        public List<StandInRecord> Records { get; set; } = new List<StandInRecord>();

        public static StandInSettings Load(string path)
        {
            return JsonSerializer.Deserialize<StandInSettings>(File.ReadAllText(path));
        }
    }

    public class MediaFrame
    {
        public byte[] Data { get; set; }
        public bool IsKeyFrame { get; set; }
    }

    public static class MediaFile
    {
        private const int AccessUnitDelimiter = 9;
        private const int IdrSlice = 5;

        /// <summary>
        /// Frames begin at each access-unit delimiter; a frame holding an IDR slice is a keyframe.
        /// </summary>
        public static List<MediaFrame> Split(byte[] data)
        {
            var frames = new List<MediaFrame>();
            var frameStart = -1;
            var isKeyFrame = false;
            for (var i = 0; i + 3 < data.Length; i++)
            {
                if (data[i] != 0 || data[i + 1] != 0 || data[i + 2] != 1)
                    continue;

                var nalType = data[i + 3] & 0x1F;
                if (nalType == AccessUnitDelimiter)
                {
                    var start = i > 0 && data[i - 1] == 0 ? i - 1 : i;
                    if (frameStart >= 0)
                        frames.Add(new MediaFrame { Data = data[frameStart..start], IsKeyFrame = isKeyFrame });
                    frameStart = start;
                    isKeyFrame = false;
                }
                else if (nalType == IdrSlice)
                {
                    isKeyFrame = true;
                }

                i += 2;
            }

            if (frameStart >= 0)
                frames.Add(new MediaFrame { Data = data[frameStart..], IsKeyFrame = isKeyFrame });
            return frames;
        }
    }
}
