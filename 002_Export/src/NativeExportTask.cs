/*
 * Exports a time range of the source's video and audio straight into an .mkv file through
 * ExportWriter. ProcessData reads the source channel and drops messages outside
 * StartTime..EndTime. It waits for the first video key frame and pushes video and audio to the
 * writer with timestamps kept from going backwards. ExecuteAsync links the caller's token with a
 * lifetime token cancelled on server disconnect, so a disconnect ends the export as a cancel. It
 * maps each exception type to a result and deletes the output file on cancel and failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NetVideo.Codec;
using NVExportException = NetVideo.Codec.Export.ExportException;

namespace Export
{
    public class NativeExportTask : ExportTask
    {
        private readonly string _fileName;
        private bool _noMoreRecords = false;
        private readonly bool _noLimitMjpegExport;
        private readonly float _mjpegExportQuality;
        
        private readonly CancellationTokenSource _lifetimeTokenSource = new CancellationTokenSource();

        public NativeExportTask(ExportTaskInfo exportTaskInfo) : base(exportTaskInfo)
        {
            _fileName = ExportHelper.GetUniqueFileName(FilePath, exportTaskInfo.FileName, ".mkv");
            _noLimitMjpegExport = exportTaskInfo.NoLimitMjpegExport;
            // A quality of zero or nearly zero means the default 0.8; anything else is clamped to
            // 0.2..1. So 1.5 becomes 1, and 0.1 or -0.5 becomes 0.2.
            _mjpegExportQuality = Math.Abs(exportTaskInfo.MjpegExportQuality) < float.Epsilon ? 0.8f : (float)Math.Min(1d, Math.Max(0.2, exportTaskInfo.MjpegExportQuality));
        }

        protected override void Subscription_EndOfRecording(object sender, EventArgs e)
        {
            _noMoreRecords = true;
            base.Subscription_EndOfRecording(sender, e);
        }

        protected override void OnServerDisconnected()
        {
            // Cancels the lifetime token, which stops ProcessData and is reported as a canceled
            // result, not a failure.
            CancelLifetime();
            base.OnServerDisconnected();
        }

        private void CancelLifetime()
        {
            try
            {
                // After Dispose this source is disposed and Cancel throws ObjectDisposedException;
                // that is ignored.
                _lifetimeTokenSource.Cancel();
            }
            catch(ObjectDisposedException)
            {
            }
        }

        protected override async Task ExecuteAsync(IProgress<double> progress, CancellationToken cancellationToken)
        {
            try
            {
                // Either the caller's cancel or a server disconnect cancels the token given to
                // ProcessData.
                using(var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeTokenSource.Token, cancellationToken))
                {
                    progress.Report(0);
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    await ProcessData(progress, linkedCts.Token).ConfigureAwait(false);
                }
                progress.Report(100);
                var file = new FileInfo(_fileName);
                Result = new SuccessExportTaskResult(file);
            }
            catch(OperationCanceledException)
            {
                Result = new CanceledExportTaskResult("Export task was cancelled");
                ExportHelper.DeleteFileSilent(_fileName);
            }
            catch(NoDataException e)
            {
                // Raised by ProcessData when no video key frame arrived in the range; the output
                // file is not deleted on this path.
                Result = new NoDataExportTaskResult(e.Message);
            }
            catch(NVExportException e)
            {
                var message = ExportHelper.TranslateExportException(e);
                Result = new FailedExportTaskResult(message);
                ExportHelper.DeleteFileSilent(_fileName);
            }
            catch(Exception e)
            {
                if(Debugger.IsAttached) Debugger.Break();
                Result = new FailedExportTaskResult(e.Message);
                ExportHelper.DeleteFileSilent(_fileName);
            }
            finally
            {
                progress.Report(100);
            }
        }

        /// <summary>
        /// Reads until the channel completes, a message passes EndTime or the token is cancelled.
        /// The writer is closed only if a video key frame was written; otherwise NoDataException is
        /// thrown after the writer is disposed.
        /// </summary>
        private async Task ProcessData(IProgress<double> progress, CancellationToken cancellationToken)
        {
            DateTime firstFrameTimestamp = DateTime.MinValue;
            DateTime lastFrameTimestamp = DateTime.MinValue;

            DateTime lastAudioFrameTimestamp = DateTime.MinValue;

            var totalTimeSec = (EndTime - StartTime).TotalSeconds;

            using(var exportWriter = new ExportWriter(_fileName, _mjpegExportQuality, _noLimitMjpegExport))
            {
                try
                {
                    // WaitToReadAsync returns false once the source completes and drains its
                    // channel, which ends the loop normally; it throws when the token is
                    // cancelled.
                    while(await VideoSource.VideoStream.WaitToReadAsync(cancellationToken) && !cancellationToken.IsCancellationRequested)
                    {
                        if(VideoSource.VideoStream.TryRead(out var message))
                        {
                            // Only video and audio are range-checked; other message types reach
                            // neither writer call and are dropped.
                            if(((message is IExportVideoMessage) || (message is IExportAudioMessage)) && (message.Timestamp < StartTime))
                                continue;

                            // At the end of the records the source completes its stream once the
                            // messages it holds are read, so those are still written.
                            if(((message is IExportVideoMessage) || (message is IExportAudioMessage)) && message.Timestamp > EndTime)
                                break;
                            //write video
                            if(message is IExportVideoMessage frame)
                            {
                                // Video keeps its own last timestamp and is moved 10 ms after it
                                // when older. For example, last 12:00:00.500 and frame
                                // 12:00:00.300 gives 12:00:00.510.
                                if(lastFrameTimestamp > frame.Timestamp)
                                {
                                    var timestamp = lastFrameTimestamp.AddMilliseconds(10);
                                    frame.Timestamp = timestamp;
                                }

                                // Video before the first key frame is dropped; firstFrameTimestamp
                                // also records that the writer has received video.
                                if(firstFrameTimestamp == DateTime.MinValue && !frame.IsKeyFrame)
                                {
                                    await Task.Delay(1, cancellationToken);
                                    continue;
                                }

                                if(firstFrameTimestamp == DateTime.MinValue && frame.IsKeyFrame)
                                {
                                    firstFrameTimestamp = frame.Timestamp;
                                }
                                
                                var currentTimeSec = (frame.Timestamp - StartTime).TotalSeconds;
                                var it = currentTimeSec/totalTimeSec;
                                var intProgress = it * 100;
                                // Reported as the percentage of the range this frame has reached;
                                // 15 s into a 60 s range reports 25.
                                progress.Report(intProgress);

                                lastFrameTimestamp = frame.Timestamp;
                                exportWriter.PushVideo(frame);
                            }

                            // Audio is written even before the first video key frame, with the
                            // same 10 ms correction against the last audio time.
                            if(message is IExportAudioMessage audioFrame)
                            {
                                if(lastAudioFrameTimestamp > audioFrame.Timestamp)
                                {
                                    var timestamp = lastAudioFrameTimestamp.AddMilliseconds(10);
                                    message.Timestamp = timestamp;
                                }

                                lastAudioFrameTimestamp = audioFrame.Timestamp;
                                exportWriter.PushAudio(audioFrame);
                            }
                        }
                    }

                    // When the loop stops on the cancel check in its condition, this turns the
                    // stop into OperationCanceledException.
                    cancellationToken.ThrowIfCancellationRequested();
                }
                finally
                {
                    // do not write empty file
                    if(firstFrameTimestamp != DateTime.MinValue)
                    {
                        // The using block still disposes the writer whether or not it was closed
                        // here.
                        exportWriter.Close();
                    }
                }
            }

            if(firstFrameTimestamp == DateTime.MinValue)
            {
                // Thrown after the using block has disposed the writer; ExecuteAsync turns it into
                // a no-data result.
                throw new NoDataException("There were no data provided for interval");
            }
        }

        public override void Dispose()
        {
            // Disposed first, so a later disconnect hits the ignored ObjectDisposedException in
            // CancelLifetime.
            _lifetimeTokenSource.Dispose();
            base.Dispose();
        }
    }
}
