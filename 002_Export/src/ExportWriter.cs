/*
 * Writes video frames and decoded audio into an MKV export context on two timelines of its own,
 * independent of wall-clock time. PushVideo opens the context with the first frame's codec and
 * advances VideoExportTime by each frame gap. A gap over 1.5 s is shortened to 1 s and recorded as
 * a hole. PushAudio queues audio and releases messages only once they are 3 s behind the newest
 * video, so it can trim or pad audio at holes before pushing. Close should follow the last push:
 * it flushes subtitles, then the remaining audio, then finalizes the context.
 */
using NetVideo.Codec.Export;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Export
{
    internal class ExportWriter : IDisposable
    {

        #region Поля, Свойства

        private readonly ExportContext _context;
        private readonly SubtitlesWriter _subtitlesWriter;
        private readonly SmartAudioDecoder _smartAudioDecoder;
        private readonly PacketReceivedCallback _callback;
        private readonly bool _noLimitMjpegExport;

        private TimeSpan AudioExportTime { get; set; } = TimeSpan.Zero;
        private TimeSpan VideoExportTime { get; set; } = TimeSpan.Zero;

        private DateTime _firstAudioTimestamp = DateTime.MinValue;
        private DateTime _firstVideoTimestamp = DateTime.MinValue;
        private DateTime _lastAudioTimestamp = DateTime.MinValue;
        private TimeSpan _lastAudioLength = TimeSpan.Zero;
        private DateTime _lastVideoTimestamp = DateTime.MinValue;
        /// <summary>
        /// Video gaps longer than this become holes and are shortened to _gapDiff on the export
        /// timeline.
        /// </summary>
        private readonly TimeSpan _maxTimestampDiff = TimeSpan.FromSeconds(1.5);
        private readonly TimeSpan _gapDiff = TimeSpan.FromSeconds(1.0);
        /// <summary>
        /// Used as bytes per second of decoded audio for converting between byte counts and
        /// durations, e.g. 3200 bytes is 0.2 s.
        /// </summary>
        private readonly int _bitrate = 16000;

        private readonly ConcurrentQueue<IExportAudioMessage> _audioMessagesQueue = new ConcurrentQueue<IExportAudioMessage>();
        /// <summary>
        /// Each hole holds the video timestamps before and after a collapsed gap, plus a flag set
        /// once audio has been fitted to it.
        /// </summary>
        private readonly List<(DateTime, DateTime, bool)> _holes = new List<(DateTime, DateTime, bool)>();
        #endregion
        #region Методы

        public ExportWriter(string fileName, float mjpegExportQuality, bool noLimitMjpegExport)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentException("fileName");
            }
            _noLimitMjpegExport = noLimitMjpegExport;
            _context = new ExportContext(ExportType.MKV, fileName, mjpegExportQuality);
            // Kept in a field so the delegate passed to SetCallback stays referenced for the
            // writer's lifetime.
            _callback = CallbackPacket;
            _context.SetCallback(_callback);

            _subtitlesWriter = new SubtitlesWriter(_context);
            _smartAudioDecoder = new SmartAudioDecoder();
        }

        private void CallbackPacket(IntPtr packet)
        {
            // Throttles writing by 10 ms per packet unless no-limit export is requested.
            if (!_noLimitMjpegExport)
                Thread.Sleep(10);
        }

        public void PushAudio(IExportAudioMessage audio)
        {
            if (_firstVideoTimestamp == DateTime.MinValue)
            {
                // audio ignore as long as video was not received
                return;
            }
            DateTime tmpTm = audio.Timestamp;
            // Audio not later than the first video frame is dropped and _firstAudioTimestamp stays
            // unset, so the next message is tested again. If video starts at 10:00:00 and audio at
            // 10:00:00.5, 0.5 s of silence (8000 bytes) is pushed first.
            if (_firstAudioTimestamp == DateTime.MinValue)
            {
                // first audio
                if (_firstVideoTimestamp < tmpTm)
                {
                    // first video is earlier than first audio, fill the gap with silence
                    TimeSpan diff = tmpTm - _firstVideoTimestamp;         // time duration of silence
                    byte[] silence = GetEmptyAudio(diff);
                    PushAudioBytes(silence);

                }
                else
                {
                    return;
                }
                _firstAudioTimestamp = tmpTm;
            }

            _audioMessagesQueue.Enqueue(audio);
     
            // Holding audio 3 s behind video lets holes recorded by later video frames be known
            // before the audio inside them is written.
            while (_audioMessagesQueue.TryPeek(out IExportAudioMessage item)
                   && item.Timestamp <= _lastVideoTimestamp.AddSeconds(-3.0))
            {
                _audioMessagesQueue.TryDequeue(out item);
                bool silence = true;
                for (int i = 0; i < _holes.Count; i++)
                {
                    (DateTime start, DateTime end, bool processed) = _holes[i];
                    if ((start <= item.Timestamp)
                        && (end >= item.Timestamp)
                        && (!processed))
                    {
                        // if we got audio frame, falling into the hole, then we should fill the hole partially

                        TimeSpan timestamDif = end - item.Timestamp; // between hole's end and audio frame timestamp
                        // Worked example with a hole from 10:00:00 to 10:00:05 and last audio
                        // ending at 10:00:00.2: a frame at 10:00:04.5 gives delta = 1 − 0.5 − 0.2
                        // = 0.3 s, padded with 4800 bytes of silence; a frame at 10:00:04.0 gives
                        // −0.2 s, so 3200 bytes are cut from its start.
                        TimeSpan holeDif = _lastAudioTimestamp + _lastAudioLength - start; // between hole's start end end of last audio frame
                        TimeSpan delta = _gapDiff - timestamDif - holeDif; // full difference
                        if (delta < TimeSpan.Zero)
                        {
                            // we have to cut some part of audio frame 
                            TimeSpan deltaAbs = TimeSpan.FromMilliseconds(Math.Abs(delta.TotalMilliseconds));
                            int length = GetByteLength(deltaAbs);
                            byte[] tmp = ExportHelper.DecodeAudio(_smartAudioDecoder, item);
                            if (tmp != null)
                            {
                                // If the cut covers the whole decoded frame, the frame is dropped
                                // and the hole stays unprocessed for the next frame.
                                if (length >= tmp.Length)
                                {
                                    // still part of hole
                                    silence = false;
                                    break;
                                }
                                byte[] res = new byte[tmp.Length - length];
                                Array.Copy(tmp, length, res, 0, res.Length);
                                PushAudioBytes(res);
                            }
                            // The trimmed remainder has already been pushed, so the full frame
                            // must not be pushed again below.
                            silence = false;
                        }
                        else if (delta == TimeSpan.Zero)
                        {
                            // hole is filled exactly
                            break;
                        }
                        else // delta > zero
                        {
                            // we should fill remaining part of hole with silence
                            byte[] silenceHole = GetEmptyAudio(delta);
                            PushAudioBytes(silenceHole);
                        }
                        _holes[i] = (start, end, true);
                    }
                }

                // Reached for frames outside any hole and after padding or an exact fit, in which
                // case the whole frame follows the silence.
                if (silence)
                {
                    byte[] buffPcm = ExportHelper.DecodeAudio(_smartAudioDecoder, item);
                    if (buffPcm != null)
                    {
                        _lastAudioLength = GetAudioDuration(buffPcm.Length);
                        PushAudioBytes(buffPcm);
                    }
                    // Updated even when decoding fails, while _lastAudioLength keeps the previous
                    // frame's length.
                    _lastAudioTimestamp = item.Timestamp;
                }
            }
        }

        public void PushVideo(IExportVideoMessage video)
        {
            if (!_context.IsOpen)
            {
                // The first frame's codec string picks the codec; an unrecognised string gives the
                // default CodecType.
                _context.Initialize(ExportHelper.ConvertToCodecType(video.CodecType));
            }

            if (_firstVideoTimestamp == DateTime.MinValue)
            {
                _firstVideoTimestamp = video.Timestamp;
            }
            DateTime timestamp = video.Timestamp;
            // fill gaps greater 1.5 seconds
            if (_lastVideoTimestamp != DateTime.MinValue)
            {
                TimeSpan diff = timestamp - _lastVideoTimestamp;
                if (diff > _maxTimestampDiff)
                {
                    _holes.Add((_lastVideoTimestamp, timestamp, false));
                    // The collapsed gap still advances the timeline by one second, so video and
                    // audio stay aligned through the hole.
                    diff = _gapDiff;
                }
                // The first frame gets time zero; only later frames move the timeline.
                VideoExportTime += diff;
            }
            if (video.Data is ExportMessageDataHandle sourceBuffer)
            {
                _context.PushVideo(sourceBuffer.DangerousGetHandle(), sourceBuffer.Size,
                   VideoExportTime, video.IsKeyFrame);
            }
          
            // Subtitles are written and the timeline advances even when the frame's data is not a
            // handle and nothing is pushed.
            _subtitlesWriter.WriteSubtitle(timestamp, VideoExportTime);
            _lastVideoTimestamp = timestamp;
        }

        public void Close()
        {
            CloseSubtitle();
            CloseAudio();
            _context.CloseExport();
        }

        private void CloseSubtitle()
        {
            _subtitlesWriter.Close(_lastVideoTimestamp, VideoExportTime);

        }

        private void CloseAudio()
        {
         
            // Stops at the first message not earlier than the last video frame; that message and
            // any after it are discarded.
            while (_audioMessagesQueue.TryDequeue(out IExportAudioMessage item)
                   && item.Timestamp < _lastVideoTimestamp)
            {
                if (ExportHelper.DecodeAudio(_smartAudioDecoder, item) is byte[] arr)
                {
                    PushAudioBytes(arr);
                }
            }
        }

        private void PushAudioBytes(byte[] audioData)
        {
            _context.PushAudio(audioData, AudioExportTime);
            // Audio time advances by the byte length's duration, so silence and trimmed frames
            // also shift later audio.
            AudioExportTime += GetAudioDuration(audioData.Length);
        }

        private byte[] GetEmptyAudio(TimeSpan duration)
        {
            var length = GetByteLength(duration);
            return new byte[length];
        }

        private TimeSpan GetAudioDuration(int byteLength) => TimeSpan.FromSeconds(byteLength / (double)_bitrate);
        private int GetByteLength(TimeSpan duration)
        {
            int norm = (int)(duration.TotalSeconds * _bitrate);
            // Clears the lowest bit to round down to an even byte count, e.g. 3201 becomes 3200.
            return norm ^ (norm & 1);
        }

        #endregion

        /// <summary>
        /// Releases the context and decoder without finalizing the file; Close does that.
        /// </summary>
        public void Dispose()
        {
            _context?.Dispose();
            _smartAudioDecoder?.Dispose();
        }
    }
}
