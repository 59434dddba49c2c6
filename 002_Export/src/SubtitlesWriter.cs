/*
 * Pushes one subtitle per recorded second into an ExportContext, each showing the recorded time in
 * general date format. WriteSubtitle is called with a recorded time and an export time, and Close
 * pushes the last open subtitle.
 */
using System;
using NetVideo.Codec.Export;

namespace Export
{
    internal class SubtitlesWriter
    {
        public ExportContext Context { get; }

        public SubtitlesWriter(ExportContext context)
        {
            Context = context;
        }

        private DateTime _lastTimestamp = DateTime.MinValue;
        private TimeSpan _previousExportTime = TimeSpan.Zero;

        public void WriteSubtitle(DateTime timestamp, TimeSpan exportTime)
        {
            // The first call only records the starting time; nothing is pushed until the second
            // given by RoundToSeconds changes.
            if(_lastTimestamp == DateTime.MinValue)
            {
                _lastTimestamp = timestamp;
                return;
            }

            if(_lastTimestamp.RoundToSeconds() != timestamp.RoundToSeconds())
            {
                AppendSubtitle(timestamp, exportTime);
            }
        }

        public void Close(DateTime finalTimestamp, TimeSpan exportTime)
        {
            AppendSubtitle(finalTimestamp, exportTime);
        }

        private void AppendSubtitle(DateTime timestamp, TimeSpan exportTime)
        {
            // The cue shows the previous recorded second and spans the export time since the
            // previous cue. For example, export times of 2 s and then 3 s give a 1 s cue starting
            // at 2 s.
            var template = ApplySubtitleTemplate(_lastTimestamp);

            var exportTimestampInterval = exportTime - _previousExportTime;

            Context.PushSubtitle(template, template.Length, _previousExportTime, exportTimestampInterval);

            _lastTimestamp = timestamp;
            _previousExportTime = exportTime;
        }

        private string ApplySubtitleTemplate(DateTime timestamp) { return timestamp.ToString("G"); }
    }
}
