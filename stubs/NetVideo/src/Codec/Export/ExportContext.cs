// Stands in for the recording server's codec library (NetVideo.Codec.Export): the MKV export
// context. The streams gather in temporary files beside the output (raw video with a v2
// timestamps file, a WAV, an SRT) and CloseExport hands them to Debian's mkvmerge.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using NetVideo.Codec.Interop;

namespace NetVideo.Codec.Interop
{
    public enum ExportError
    {
        OpenContext,
        ContextNotSet,
        NotOpenContext,
        NoSpace,
        NotPermitted,
        WriteData,
        WriteHeaders,
        CloseContext
    }
}

namespace NetVideo.Codec.Export
{
    public enum ExportType
    {
        MKV
    }

    public delegate void PacketReceivedCallback(IntPtr packet);

    public class ExportException : Exception
    {
        public ExportException(ExportError error, string message = null, Exception innerException = null)
            : base(message ?? error.ToString(), innerException)
        {
            Error = error;
        }

        public ExportError Error { get; }
    }

    public sealed class ExportContext : IDisposable
    {
        private const int AudioSampleRate = 8000;
        private const int WavHeaderSize = 44;
        private const int NoSpaceErrorCode = 28;

        private readonly string _fileName;
        private PacketReceivedCallback _callback;
        private string _videoPath;
        private FileStream _video;
        private StreamWriter _timestamps;
        private FileStream _audio;
        private StreamWriter _subtitles;
        private long _audioBytes;
        private int _subtitlesCount;

        public ExportContext(ExportType exportType, string fileName, float mjpegQuality)
        {
            _fileName = fileName ?? throw new ArgumentNullException(nameof(fileName));
        }

        public bool IsOpen { get; private set; }

        private string TimestampsPath => _fileName + ".timestamps";
        private string AudioPath => _fileName + ".wav";
        private string SubtitlesPath => _fileName + ".srt";

        public void SetCallback(PacketReceivedCallback callback)
        {
            _callback = callback;
        }

        /// <summary>
        /// Takes H.264 and H.265; other codecs are refused.
        /// </summary>
        public void Initialize(CodecType codecType)
        {
            if (codecType != CodecType.H264 && codecType != CodecType.H265)
                throw new ExportException(ExportError.OpenContext, $"Codec {codecType} can't be exported.");

            _videoPath = _fileName + (codecType == CodecType.H264 ? ".h264" : ".h265");
            Guard(() =>
            {
                _video = new FileStream(_videoPath, FileMode.Create);
                _timestamps = new StreamWriter(TimestampsPath, false, new UTF8Encoding(false));
                _timestamps.WriteLine("# timestamp format v2");
                _audio = new FileStream(AudioPath, FileMode.Create);
                _audio.Write(new byte[WavHeaderSize]);
                _subtitles = new StreamWriter(SubtitlesPath, false, new UTF8Encoding(false));
            });
            IsOpen = true;
        }

        public void PushVideo(IntPtr data, int size, TimeSpan time, bool isKeyFrame)
        {
            EnsureOpen();
            var buffer = new byte[size];
            Marshal.Copy(data, buffer, 0, size);
            Guard(() =>
            {
                _video.Write(buffer, 0, size);
                _timestamps.WriteLine(time.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture));
            });
            _callback?.Invoke(data);
        }

        /// <summary>
        /// 8 kHz 16-bit mono PCM; the WAV track is continuous, so the bytes follow one another.
        /// </summary>
        public void PushAudio(byte[] pcm, TimeSpan time)
        {
            EnsureOpen();
            Guard(() => _audio.Write(pcm, 0, pcm.Length));
            _audioBytes += pcm.Length;
        }

        public void PushSubtitle(string text, int length, TimeSpan start, TimeSpan duration)
        {
            EnsureOpen();
            string Format(TimeSpan t) => t.ToString(@"hh\:mm\:ss\,fff", CultureInfo.InvariantCulture);
            _subtitlesCount++;
            Guard(() =>
            {
                _subtitles.WriteLine(_subtitlesCount);
                _subtitles.WriteLine($"{Format(start)} --> {Format(start + duration)}");
                _subtitles.WriteLine(text.Substring(0, Math.Min(length, text.Length)));
                _subtitles.WriteLine();
            });
        }

        /// <summary>
        /// Runs mkvmerge; the output file exists only after this call.
        /// </summary>
        public void CloseExport()
        {
            EnsureOpen();
            Guard(() =>
            {
                WriteWavHeader();
                CloseFiles();
            });
            IsOpen = false;

            var startInfo = new ProcessStartInfo("mkvmerge")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var argument in new[] { "-q", "-o", _fileName, "--timestamps", "0:" + TimestampsPath, _videoPath })
                startInfo.ArgumentList.Add(argument);
            if (_audioBytes > 0)
                startInfo.ArgumentList.Add(AudioPath);
            if (_subtitlesCount > 0)
                startInfo.ArgumentList.Add(SubtitlesPath);

            try
            {
                using (var process = Process.Start(startInfo))
                {
                    var output = process.StandardOutput.ReadToEndAsync();
                    var error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    // mkvmerge exits with 1 for warnings and 2 for errors.
                    if (process.ExitCode > 1)
                        throw new ExportException(ExportError.CloseContext, "mkvmerge failed: " + output.Result + error);
                }
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                throw new ExportException(ExportError.CloseContext, "mkvmerge could not be started.", e);
            }
        }

        public void Dispose()
        {
            CloseFiles();
            IsOpen = false;
            foreach (var path in new[] { _videoPath, TimestampsPath, AudioPath, SubtitlesPath })
            {
                if (path != null && File.Exists(path))
                    File.Delete(path);
            }
        }

        private void WriteWavHeader()
        {
            var header = new byte[WavHeaderSize];
            void Put(int offset, string text) => Encoding.ASCII.GetBytes(text).CopyTo(header, offset);
            void PutInt(int offset, int value) => BitConverter.GetBytes(value).CopyTo(header, offset);
            void PutShort(int offset, short value) => BitConverter.GetBytes(value).CopyTo(header, offset);

            Put(0, "RIFF");
            PutInt(4, (int)(36 + _audioBytes));
            Put(8, "WAVE");
            Put(12, "fmt ");
            PutInt(16, 16);
            PutShort(20, 1);
            PutShort(22, 1);
            PutInt(24, AudioSampleRate);
            PutInt(28, AudioSampleRate * 2);
            PutShort(32, 2);
            PutShort(34, 16);
            Put(36, "data");
            PutInt(40, (int)_audioBytes);

            _audio.Position = 0;
            _audio.Write(header, 0, header.Length);
        }

        private void CloseFiles()
        {
            _video?.Dispose();
            _timestamps?.Dispose();
            _audio?.Dispose();
            _subtitles?.Dispose();
        }

        private void EnsureOpen()
        {
            if (!IsOpen)
                throw new ExportException(ExportError.NotOpenContext);
        }

        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (UnauthorizedAccessException e)
            {
                throw new ExportException(ExportError.NotPermitted, e.Message, e);
            }
            catch (IOException e) when ((e.HResult & 0xFFFF) == NoSpaceErrorCode)
            {
                throw new ExportException(ExportError.NoSpace, e.Message, e);
            }
            catch (IOException e)
            {
                throw new ExportException(ExportError.WriteData, e.Message, e);
            }
        }
    }
}
