/*
 * Exports a time range of the source's video to an .mkv file through temporary files and the merge
 * utility at ExportHelper.MkvMergeUtilityPath. A receiving loop reads the source channel, keeps
 * video frames inside StartTime..EndTime and queues them. A processing loop drains that queue into
 * a raw video file and writes one millisecond timestamp per frame, shortening any gap over 1.5 s
 * to 1 s. Finalize builds .srt subtitles from the same frame times, and MergeToMkv runs the
 * utility on the raw, timestamp and subtitle files. A server disconnect cancels a token that both
 * loops watch, and Dispose removes the temporary files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Export
{
    public class MkvExportTask : ExportTask
    {
        private readonly string _filename;
        private readonly string _filenameVideo;
        private readonly string _filenameSubtitles;
        private readonly string _filenameTimecodes;
        /// <summary>
        /// Raw video output, created in the constructor and kept open. ProcessingLoop appends frame
        /// data to it, MergeToMkv checks its Length to decide whether there is anything to merge,
        /// and Dispose closes it.
        /// </summary>
        private readonly FileStream _video;

        /// <summary>
        /// Created inside the receiving task and linked to the caller's token. It is cancelled when
        /// receiving stops, which tells ProcessingLoop that no more frames will be queued;
        /// ProcessingLoop disposes it.
        /// </summary>
        private CancellationTokenSource _receivingFramesEndedTokenSource;

        /// <summary>
        /// Wall-clock time of every frame written to the raw file, in write order; Finalize derives
        /// the subtitle cues from it.
        /// </summary>
        private readonly List<DateTime> _timecodes = new List<DateTime>();
        /// <summary>
        /// Hands video frames from the receiving loop to the processing loop; it has a single
        /// producer, so frames come out in receive order.
        /// </summary>
        private readonly ConcurrentQueue<IExportVideoMessage> _rawVideoFrameQueue = new ConcurrentQueue<IExportVideoMessage>();
        /// <summary>
        /// Cancelled by OnServerDisconnected. Both loops check it, and ExecuteAsync turns it into a
        /// failed result.
        /// </summary>
        private readonly CancellationTokenSource _serverDisconnectedCts = new CancellationTokenSource();

        public MkvExportTask(ExportTaskInfo exportTaskInfo) : base(exportTaskInfo)
        {
            _filename = ExportHelper.GetUniqueFileName(FilePath, exportTaskInfo.FileName, ".mkv");
            // The raw, subtitle and timestamp names are built from the base name of the chosen
            // .mkv file rather than from exportTaskInfo.FileName.
            var fileExportName = Path.GetFileNameWithoutExtension(new FileInfo(_filename).Name);
            _filenameVideo = ExportHelper.GetUniqueFileName(FilePath, fileExportName, ".raw");
            _filenameSubtitles = ExportHelper.GetUniqueFileName(FilePath, fileExportName, ".srt");
            _filenameTimecodes = ExportHelper.GetUniqueFileName(FilePath, fileExportName, ".timestamps");
            // FileMode.Create truncates an existing file of that name; the stream stays open until
            // Dispose.
            _video = new FileStream(_filenameVideo, FileMode.Create);
        }

        protected override void OnServerDisconnected()
        {
            try
            {
                // After Dispose this source is disposed, so Cancel throws ObjectDisposedException;
                // that is ignored and the base handler still runs.
                _serverDisconnectedCts.Cancel();
            }
            catch(ObjectDisposedException)
            {
                // Just ignore
            }

            base.OnServerDisconnected();
        }

        /// <summary>
        /// Runs the stages in order: receive, process, subtitles, merge. Progress steps 0, 1, 2,
        /// 95, 98 and 100 mark the stage boundaries, and the loops and the merge tool report values
        /// in between. A cancellation check follows each stage, so a caller's cancel becomes a
        /// canceled result instead of letting a later stage run. Every path sets Result once.
        /// </summary>
        protected override async Task ExecuteAsync(IProgress<double> progress, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress.Report(0);

                var videoStream = VideoSource.VideoStream;

                progress.Report(1);

                // Acquiring data loop
                await ReceivingLoop(progress, videoStream, cancellationToken).ConfigureAwait(false);

                cancellationToken.ThrowIfCancellationRequested();

                progress.Report(2);

                // Processing loop
                await ProcessingLoop(cancellationToken).ConfigureAwait(false);

                // ProcessingLoop swallows the cancellation caused by a disconnect. The disconnect
                // is detected here and reported as a failure before any subtitle or merge step.
                if(_serverDisconnectedCts.IsCancellationRequested)
                {
                    var message = string.Format("Server \"{0}\" disconnected.", VideoSource.ServerName);
                    Result = new FailedExportTaskResult(message);
                    return;
                }

                // A caller's cancel that ProcessingLoop swallowed surfaces here as
                // OperationCanceledException.
                cancellationToken.ThrowIfCancellationRequested();

                progress.Report(95);
                Finalize(cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                progress.Report(98);

                var ffmpeg = await MergeToMkv(progress, cancellationToken).ConfigureAwait(false);

                cancellationToken.ThrowIfCancellationRequested();

                progress.Report(100);

                // After the check above, a null here comes from the empty-file guard at the top of
                // MergeToMkv, since its cancel path also cancels the token.
                if(ffmpeg == null)
                {
                    Result = new NoDataExportTaskResult("Got empty file as an export result");
                    return;
                }

                // Errors are judged from the merge tool's standard output, not from an exit code.
                if(ffmpeg.HasErrors)
                {
                    var message = ffmpeg.GetErrorMessage();
                    Result = new FailedExportTaskResult(message);
                    return;
                }

                var file = new FileInfo(_filename);
                Result = new SuccessExportTaskResult(file);

                return;
            }
            catch(OperationCanceledException)
            {
                Result = new CanceledExportTaskResult("Export task cancelled");
            }
            catch(IOException)
            {
                // Any IOException from the stages above is reported with this disk-space message,
                // whatever its cause.
                Result = new FailedExportTaskResult("No empty disk space");
            }
            catch(Exception e)
            {
                if(Debugger.IsAttached) Debugger.Break();
                Result = new FailedExportTaskResult(e.Message);
            }
            finally
            {
                // Reported on every outcome, so a listener sees the task reach 100.
                progress.Report(100);
            }
        }

        /// <summary>
        /// Starts the receiving work through the task factory. Frames leave it only through
        /// _rawVideoFrameQueue, and its end is signalled by cancelling
        /// _receivingFramesEndedTokenSource in the finally block, which is what ProcessingLoop
        /// waits for.
        /// </summary>
        private Task ReceivingLoop(IProgress<double> progress, ChannelReader<IExportMessage> videoStream, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(async () =>
            {
                var tokenServerDisconnected = _serverDisconnectedCts.Token;
                _receivingFramesEndedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                // The extra second keeps the divisor above zero when StartTime equals EndTime. For
                // a 60 s range it is 61, so a message 30.5 s after StartTime reports 50%.
                var totalTimeSec = (EndTime - StartTime).TotalSeconds + 1;

                var noMoreFrames = false;

                void VideoSource_NoMoreFrames(object sender, EventArgs args)
                {
                    noMoreFrames = true;
                }

                try
                {
                    var lastVideoFrameTimestamp = DateTime.MinValue;
                    VideoSource.EndOfRecording += VideoSource_NoMoreFrames;

                    // At the end of the records the source completes its stream once the messages it
                    // holds are read, so those are still queued.
                    while(!cancellationToken.IsCancellationRequested && await videoStream.WaitToReadAsync())
                    {
                        try
                        {
                            // A disconnect ends receiving through the OperationCanceledException
                            // handler below.
                            tokenServerDisconnected.ThrowIfCancellationRequested();
                            if(!videoStream.TryRead(out var message))
                            {
                                // TryRead can fail even after WaitToReadAsync returned true, so
                                // the loop backs off 1 ms and waits again.
                                await Task.Delay(1, cancellationToken).ConfigureAwait(false);
                                continue;
                            }

                            // Keeps video timestamps from going backwards by moving an older frame
                            // 10 ms after the last queued one. For example, last 12:00:00.500 and
                            // frame 12:00:00.300 gives 12:00:00.510. The message itself is
                            // changed.
                            if((message is IExportVideoMessage) && lastVideoFrameTimestamp > message.Timestamp)
                            {
                                var timestamp = lastVideoFrameTimestamp.AddMilliseconds(10);
                                message.Timestamp = timestamp;
                            }

                            // The first video frame past EndTime ends receiving; anything still
                            // unread in the channel is left there.
                            if((message is IExportVideoMessage) && message.Timestamp > EndTime)
                                return;

                            // Video before StartTime is dropped. Other message types pass these
                            // range checks untouched.
                            if((message is IExportVideoMessage) && message.Timestamp < StartTime)
                                continue;

                            var currentTimeSec = (message.Timestamp - StartTime).TotalSeconds;
                            var it = currentTimeSec / totalTimeSec;
                            // Only values above 2% are reported, so progress from this loop never
                            // falls below the stage step of 2. Non-video messages timed before
                            // StartTime give negative values and are filtered out here too.
                            if(it > 0.02)
                            {
                                progress.Report(it * 100);
                            }

                            // Only video frames are queued; audio and other messages are read and
                            // discarded.
                            if(message is IExportVideoMessage frame)
                            {
                                lastVideoFrameTimestamp = message.Timestamp;
                                _rawVideoFrameQueue.Enqueue(frame);
                            }
                        }
                        catch(OperationCanceledException)
                        {
                            return;
                        }
                        catch(ObjectDisposedException)
                        {
                            return;
                        }
                    }
                }
                finally
                {
                    VideoSource.EndOfRecording -= VideoSource_NoMoreFrames;
                    // Runs on every exit, including disconnect, cancel and EndTime, so
                    // ProcessingLoop can finish once the queue is empty.
                    _receivingFramesEndedTokenSource.Cancel();
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Drains the queue into the raw file and the timestamp file until receiving has ended and
        /// the queue is empty. Cancellation and disposal end it silently, and ExecuteAsync checks
        /// the tokens afterwards to choose the result.
        /// </summary>
        private async Task ProcessingLoop(CancellationToken cancellationToken)
        {
            await Task.Delay(1, cancellationToken).ConfigureAwait(false);

            // Overwrites any existing timestamp file, because append is false.
            using(var timecodesWriter = new StreamWriter(_filenameTimecodes, false))
            {
                var tokenServerDisconnected = _serverDisconnectedCts.Token;
                try
                {
                    tokenServerDisconnected.ThrowIfCancellationRequested();
                    using(var resultTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        var resultToken = resultTokenSource.Token;
                        // Header of timestamp format v2. After it comes one line per frame with
                        // its time in milliseconds, which the merge tool applies to the raw track
                        // through --timecodes.
                        timecodesWriter.WriteLine("# timecode format v2");
                        // Running millisecond total written for each frame; the first frame gets
                        // 0.
                        long timecodes = 0;
                        var lastFrameTimestamp = DateTime.MinValue;
                        var firstFrameTimestamp = DateTime.MinValue;

                        while(true)
                        {
                            resultToken.ThrowIfCancellationRequested();
                            // The loop stops only when the queue is empty and receiving has ended.
                            // Frames still queued after the end signal are still written. The end
                            // is read before the queue, so a frame queued just before it is not lost.
                            var receivingEnded = _receivingFramesEndedTokenSource.IsCancellationRequested;
                            if(!_rawVideoFrameQueue.TryDequeue(out var videoFrame) && receivingEnded)
                            {
                                // No more frames from server
                                break;
                            }

                            if(videoFrame == null)
                            {
                                await Task.Delay(1, cancellationToken).ConfigureAwait(false);
                                continue;
                            }

                            var frame = videoFrame.Data;
                            // Frames without data are dropped and get no timestamp line, which
                            // keeps frame count and line count equal.
                            if(frame.IsEmpty)
                            {
                                await Task.Delay(1, cancellationToken).ConfigureAwait(false);
                                continue;
                            }

                            // While nothing has been written yet, frames are dropped up to the
                            // first key frame, so the raw stream starts with one.
                            if(_video.Length == 0 && !videoFrame.IsKeyFrame)
                            {
                                await Task.Delay(1, cancellationToken).ConfigureAwait(false);
                                continue;
                            }

                            var timestamp = videoFrame.Timestamp;

                            if(firstFrameTimestamp == DateTime.MinValue)
                            {
                                firstFrameTimestamp = timestamp;
                            }

                            // Set only by the first written frame, which makes its delta zero.
                            if(lastFrameTimestamp == DateTime.MinValue)
                            {
                                lastFrameTimestamp = timestamp;
                                timecodes = 0;
                            }

                            if(lastFrameTimestamp > timestamp && Debugger.IsAttached)
                                Debugger.Break();

                            var delta = timestamp - lastFrameTimestamp;
                            // A gap over 1.5 s counts as exactly 1 s in the timestamps. For
                            // example, frames at 10:00:00.000, 10:00:00.040 and 10:00:05.000 get
                            // 0, 40 and 1040.
                            if(delta > TimeSpan.FromSeconds(1.5))
                            {
                                // _timecodes still stores the real wall-clock time; Finalize
                                // applies the same shortening again.
                                _timecodes.Add(timestamp);
                                lastFrameTimestamp = timestamp;
                                delta = TimeSpan.FromSeconds(1);
                            }
                            else
                            {
                                _timecodes.Add(timestamp);
                                lastFrameTimestamp = timestamp;
                            }

                            frame.WriteTo(_video);
                            // The cast truncates sub-millisecond parts. Deltas are not negative
                            // because the receiving loop already pushed older frames forward.
                            timecodes += (int)delta.TotalMilliseconds;
                            timecodesWriter.WriteLine(timecodes);
                        }
                    }
                    // The raw file is read by the merge tool next, so nothing may stay in the buffer.
                    _video.Flush();
                }
                catch(OperationCanceledException)
                {
                    return;
                }
                catch(ObjectDisposedException)
                {
                    return;
                }
                finally
                {
                    // Disposed on every exit from the loop, including cancellation.
                    _receivingFramesEndedTokenSource.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds the .srt from the wall-clock frame times. Gaps over 1.5 s are collapsed by
        /// one second, so cues follow the shortened timeline written by ProcessingLoop. Each cue
        /// shows the channel name and the real time.
        /// </summary>
        private void Finalize(CancellationToken cancellationToken)
        {
            // SRT time form hours:minutes:seconds,milliseconds; every cue time is written as an
            // offset from the first frame.
            string ToSrtTimeFormat(TimeSpan timeSpan) => timeSpan.ToString(@"hh\:mm\:ss\,fff");

            var title = VideoSource.ChannelName;
            // With no frames written, no .srt file is created.
            if(_timecodes.Count == 0) return;

            var firstFrame = _timecodes[0];
            // previousAppropriateFrame is the last frame time on the shortened timeline, while
            // previousFrame is the last real time used for cue text.
            var previousAppropriateFrame = _timecodes[0];
            var previousFrame = _timecodes[0];

            using(var writer = new StreamWriter(_filenameSubtitles, false, Encoding.UTF8))
            {
                long counter = 1;
                // Sum of the time removed from all gaps so far; subtracting it maps a real frame
                // time onto the shortened timeline.
                var delta = TimeSpan.Zero;
                // Start of the cue being built and the latest frame time inside it, both on the
                // shortened timeline.
                var intervalBeginning = DateTime.MinValue;
                var actualBeginning = DateTime.MinValue;
                foreach(var frame in _timecodes)
                {
                    if(cancellationToken.IsCancellationRequested) return;

                    var actualFrameTime = frame - delta;

                    if(actualFrameTime < previousAppropriateFrame && Debugger.IsAttached) Debugger.Break();

                    // A gap over 1.5 s closes the current cue. It then writes one cue to the end
                    // of the second holding the last frame, and one from the start of the
                    // following second up to the point the new frame is moved to, showing the new
                    // frame's real time.
                    if(actualFrameTime - previousAppropriateFrame > TimeSpan.FromSeconds(1.5))
                    {
                        writer.WriteLine(counter);
                        writer.WriteLine("{0} --> {1}", ToSrtTimeFormat(intervalBeginning - firstFrame), actualBeginning != intervalBeginning ? ToSrtTimeFormat(actualBeginning - firstFrame) : ToSrtTimeFormat(previousAppropriateFrame - firstFrame));
                        writer.WriteLine(title);
                        writer.WriteLine(previousFrame.ToString("F"));
                        writer.WriteLine();
                        counter++;

                        var delta2 = 1000 - previousAppropriateFrame.Millisecond;
                        writer.WriteLine(counter);
                        writer.WriteLine("{0} --> {1}", ToSrtTimeFormat(previousAppropriateFrame - firstFrame), ToSrtTimeFormat(previousAppropriateFrame.AddMilliseconds(delta2) - firstFrame));
                        writer.WriteLine(title);
                        writer.WriteLine(previousFrame.ToString("F"));
                        writer.WriteLine();
                        counter++;

                        // The new frame lands exactly 1 s after the previous one, as in
                        // ProcessingLoop. For example, if the previous shortened time is 00:05.200
                        // and the frame maps to 00:09.000, the new point is 00:06.200 and delta
                        // grows by 2.8 s, moving every later frame back by that much.
                        previousAppropriateFrame = previousAppropriateFrame.AddSeconds(1);
                        delta += actualFrameTime - previousAppropriateFrame;

                        var delta3 = previousAppropriateFrame.Millisecond;
                        writer.WriteLine(counter);
                        writer.WriteLine("{0} --> {1}", ToSrtTimeFormat(previousAppropriateFrame.AddMilliseconds(-delta3) - firstFrame), ToSrtTimeFormat(previousAppropriateFrame - firstFrame));
                        writer.WriteLine(title);
                        writer.WriteLine(frame.ToString("F"));
                        writer.WriteLine();

                        intervalBeginning = previousAppropriateFrame;
                        actualBeginning = previousAppropriateFrame;
                    }
                    else
                    {
                        // Crossing into another clock second closes a cue that ends on the next
                        // whole second after actualBeginning and opens one at the start of the new
                        // frame's second. This compares the Second field, not elapsed time. For
                        // example, actualBeginning 10:00:03.750 gives an end of 10:00:04.000
                        // before the first-frame offset.
                        if(actualFrameTime.Second != previousAppropriateFrame.Second)
                        {
                            var delta1 = 1000 - actualBeginning.Millisecond;
                            var delta2 = actualFrameTime.Millisecond;

                            writer.WriteLine(counter);
                            writer.WriteLine("{0} --> {1}", ToSrtTimeFormat(intervalBeginning - firstFrame), ToSrtTimeFormat(actualBeginning.AddMilliseconds(delta1) - firstFrame));
                            writer.WriteLine(title);
                            writer.WriteLine(previousFrame.ToString("F"));
                            writer.WriteLine();

                            actualBeginning = intervalBeginning = actualFrameTime.AddMilliseconds(-delta2);

                        }
                        else if(counter == 1)
                        {
                            intervalBeginning = actualFrameTime;
                            actualBeginning = actualFrameTime;
                        }
                        else
                        {
                            // Inside the same second only the latest frame time is tracked.
                            actualBeginning = actualFrameTime;
                        }

                        previousAppropriateFrame = actualFrameTime;
                    }
                    previousFrame = frame;
                    // counter also rises for every frame, so cue numbers increase but are not
                    // consecutive.
                    counter++;
                }
            }
        }

        /// <summary>
        /// Runs the merge utility on the temporary files and completes with the collected output
        /// once the process exits. It returns null when the raw file is empty or when the caller's
        /// cancel stopped it; on a cancel the partial .mkv is deleted and this task is disposed.
        /// </summary>
        private async Task<ProcessResults> MergeToMkv(IProgress<double> progress, CancellationToken cancelBtnToken)
        {
            // An empty raw file means no frame was written, so nothing is merged.
            if(_filenameTimecodes.Length == 0 || _video.Length == 0)
                return null;

            try
            {
                var tcs = new TaskCompletionSource<ProcessResults>();

                var standardOutput = new List<string>();
                var standardError = new List<string>();

                var process = new Process
                {
                    StartInfo = new ProcessStartInfo(ExportHelper.MkvMergeUtilityPath, GetMkvMergeArgs())
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        StandardOutputEncoding = Encoding.UTF8,
                        StandardErrorEncoding = Encoding.UTF8
                    },
                    EnableRaisingEvents = true
                };

                process.OutputDataReceived += (sender, args) =>
                {
                    var line = args.Data;
                    if(line == null)
                        return;
                    standardOutput.Add(line);

                    try
                    {
                        // A line such as "Progress: 42%" reports 42 as it stands, so reported
                        // progress drops from 98 to the tool's own percentage during the merge.
                        var match = Regex.Match(line, @"Progress:\s*(?'percent'\d+)%");
                        if(match.Success)
                        {
                            var sp = match.Groups["percent"].Value;
                            progress.Report(double.Parse(sp));
                        }
                    }
                    catch(Exception)
                    {
                    }
                };

                process.ErrorDataReceived += (sender, args) =>
                {
                    if(args.Data != null)
                        standardError.Add(args.Data);
                };

                // Completion comes from the Exited event, which EnableRaisingEvents makes the
                // process raise.
                process.Exited += (sender, args) =>
                {
                    tcs.TrySetResult(new ProcessResults(standardOutput, standardError));
                };

                var registration = cancelBtnToken.Register(() =>
                {
                    if(Result != null) return;
                    try
                    {
                        if(!process.StartInfo.CreateNoWindow)
                        {
                            process.CloseMainWindow();
                        }
                    }
                    catch(Exception)
                    {
                    }

                    try
                    {
                        // If Kill throws InvalidOperationException, the output .mkv is deleted at
                        // once; the process object is released either way.
                        process.Kill();
                    }
                    catch(InvalidOperationException)
                    {
                        ExportHelper.DeleteFileSilent(_filename);
                    }
                    finally
                    {
                        process.Close();
                        process.Dispose();
                    }

                    // Cancelling tcs makes the await below throw TaskCanceledException, which the
                    // OperationCanceledException catch handles.
                    tcs.TrySetCanceled();
                });

                if(!process.Start())
                {
                    tcs.TrySetException(new InvalidOperationException("Failed to start process"));
                }
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                var result = await tcs.Task.ConfigureAwait(true);
                // Waits until the redirected output has been read to its end, so the result holds
                // every line.
                process.WaitForExit();
                // The registration is kept until the process has exited, so a cancel during the
                // whole merge can still kill it.
                registration.Dispose();
                process.Dispose();

                return result;
            }
            catch(OperationCanceledException)
            {
                // Reached after a cancel: the partial .mkv is removed and Dispose deletes the
                // temporary files, then ExecuteAsync reports the cancel.
                ExportHelper.DeleteFileSilent(_filename);
                Dispose();
            }

            return null;
        }

        /// <summary>
        /// Builds a command line such as -o "a.mkv" --timecodes 0:"a.timestamps" "a.raw" "a.srt".
        /// The --timecodes option comes before the raw file because it applies to track 0 of the
        /// next input file.
        /// </summary>
        private string GetMkvMergeArgs()
        {
            var builder = new StringBuilder();
            builder.AppendFormat("-o \"{0}\"", _filename);

            if(File.Exists(_filenameTimecodes))
                builder.AppendFormat(" --timecodes 0:\"{0}\"", _filenameTimecodes);

            builder.AppendFormat(" \"{0}\"", _filenameVideo);
            builder.AppendFormat(" \"{0}\"", _filenameSubtitles);

            return builder.ToString();
        }

        /// <summary>
        /// Deletes the raw, subtitle and timestamp files but not the .mkv; the raw stream is closed
        /// before its file is deleted. After this, Cancel in OnServerDisconnected throws
        /// ObjectDisposedException, which it ignores.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            _video.Dispose();
            ExportHelper.DeleteFileSilent(_filenameSubtitles);
            ExportHelper.DeleteFileSilent(_filenameTimecodes);
            ExportHelper.DeleteFileSilent(_filenameVideo);
            _serverDisconnectedCts.Dispose();
        }
    }
}
