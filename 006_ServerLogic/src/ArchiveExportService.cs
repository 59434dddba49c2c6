using System;
using System.Collections.Generic;
using Core;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Annotations;
using Export;
using ServerLogic.Export;
using Core.Logging;
using Core.Services;

namespace ServerLogic
{
    /// <summary>
    /// Реализация интерфейса служит для управления экспортом архива.
    /// </summary>
    public class ArchiveExportService : IArchiveExportService, IDisposable
    {
        private readonly ExportFilesCollection _exportFilesCollection;
        private readonly ExportProgressCollection _exportProgressCollection;

        /// <summary>
        /// Префикс имени файла, используемый при экспорте
        /// </summary>
        private static string CommonExportFilePrefix => "Экспорт";

        private IExportTaskProvider ExportTaskProvider { get; }

        /// <summary>
        /// Конструктор класса.
        /// В конструкторе происходит очистка от файлов, созданных в предыдущем запуске программы
        /// </summary>
        public ArchiveExportService([NotNull] IExportTaskProvider exportTaskProvider)
        {
            ExportTaskProvider = exportTaskProvider ?? throw new ArgumentNullException(nameof(exportTaskProvider));

            ClearExportFolder();
            _exportFilesCollection = new ExportFilesCollection();
            _exportProgressCollection = new ExportProgressCollection();
        }

        /// <summary>
        /// Возвращает Guid статуса созданного файла
        /// </summary>
        /// <param name="channel">Канал :|</param>
        /// <param name="start">Дата\Время начала экспорта</param>
        /// <param name="end">Дата\Время окончания экспорта</param>
        /// <param name="cancellationToken">Токен</param>
        public async Task<string> ExportArchive(IChannel channel,
            DateTime start,
            DateTime end,
            CancellationToken cancellationToken)
        {
            // The source is obtained before a progress id exists, so a failure here throws to the
            // caller instead of returning null.
            var subscription = await channel.GetArchiveVideoSource(cancellationToken).ConfigureAwait(false);

            // CreateProgress returns null only if a freshly generated Guid already exists as a
            // key.
            var progress = _exportProgressCollection.CreateProgress();

            if (progress == null)
                throw new Exception("SOME PROBLEM");

            // Any exception from starting the source, creating the folder or building the task
            // info is logged and reported as a null id.
            try
            {
                var exportFolderPath = GetExportFolderPath();

                var subscriptionAdapter = new ArchiveSourceExportAdapter(subscription);
                await subscription.StartSource(start).ConfigureAwait(false);
                subscriptionAdapter.Start(cancellationToken);

                var exportTaskInfo = new ExportTaskInfo
                {
                    VideoSource = subscriptionAdapter,
                    StartTime = start,
                    EndTime = end,
                    FilePath = exportFolderPath,
                    FileName = GetDefaultFileName(start, end, channel.Name)
                };
                // Not awaited: the export runs in the background and the caller polls with the
                // returned id. An exception thrown inside StartExport, such as a validation
                // failure, marks the progress as a failed export. It uses the progress token, not
                // the caller's token, so only CancelExport or progress disposal stops it.
                StartExport(subscription, exportTaskInfo, progress, progress.TokenSource.Token).ContinueWith(task =>
                {
                    progress.Status = ExportProgressStatus.UnknownError;
                    progress.Ready = true;
                }, TaskContinuationOptions.OnlyOnFaulted);
                return progress.ID;
            }
            catch (Exception e)
            {
                Logger.Log(e, "Error while starting archive export", Microsoft.Extensions.Logging.LogLevel.Error);
                subscription.Dispose();
                _exportProgressCollection.DeleteProgress(progress.ID);
                return null;
            }
        }

        private async Task StartExport(IArchiveVideoSource subscription,
                                       ExportTaskInfo exportTaskInfo,
                                       ExportProgressModel progress,
                                       CancellationToken cancellationToken)
        {
            // The archive source is disposed whenever the export ends, whatever the result.
            using (subscription)
            {
                if (!ExportTaskProvider.ValidateInfo(exportTaskInfo, out var errors))
                {
                    throw new Exception("Info validation errors");
                }

                using (var task = ExportTaskProvider.CreateNativeExportTask(exportTaskInfo))
                {
                    var taskResult = await task.Start(progress, cancellationToken).ConfigureAwait(false);
                    // Ready is set before Status, so a reader that sees Ready may still briefly
                    // see Running.
                    progress.Ready = true;
                    switch (taskResult)
                    {
                        case SuccessExportTaskResult successExportTaskResult:
                            // Only a successful export registers a file under the progress id; the
                            // same id later serves GetExportedFilePath and DeleteFile.
                            _exportFilesCollection.Add(successExportTaskResult.File.FullName, progress.ID);
                            progress.Status = ExportProgressStatus.Success;
                            break;

                        case CanceledExportTaskResult _:
                            progress.Status = ExportProgressStatus.Cancelled;
                            break;

                        case FailedExportTaskResult failedExportTaskResult:
                            progress.Status = ExportProgressStatus.UnknownError;
                            break;

                        case NoDataExportTaskResult _:
                            progress.Status = ExportProgressStatus.NoRecordsError;
                            break;

                        default:
                            progress.Status = ExportProgressStatus.UnknownError;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Отмена экспорта в файл
        /// </summary>
        /// <param name="fileId">Id файла</param>
        public bool CancelExport(string fileId)
        {
            // Returns false for unknown ids and for progress models already removed by the
            // lifetime timer.
            var progress = GetProgress(fileId);
            if (progress != null)
            {
                progress.TokenSource.Cancel();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Возвращает модель прогресса для Id
        /// </summary>
        /// <param name="progressId">Id</param>
        public IExportProgressModel GetProgress(string progressId)
        {
            return _exportProgressCollection.GetProgress(progressId);
        }

        /// <summary>
        /// Возвращает путь к файлу для Id
        /// </summary>
        /// <param name="fileId">Id файла</param>
        public string GetExportedFilePath(string fileId)
        {
            return _exportFilesCollection.Get(fileId);
        }

        /// <summary>
        /// Очищает временные экспортированные файлы
        /// </summary>
        public void ClearExportFolder()
        {
            // Only files starting with the export prefix and ending in .mkv are removed, so other
            // content of the shared temp folder is left alone.
            var files = Directory.GetFiles(GetExportFolderPath(), CommonExportFilePrefix + "*.mkv");
            foreach (var file in files)
            {
                ExportHelper.DeleteFileSilent(file);
            }
        }

        /// <summary>
        /// Возвращает путь к папке с экспортированными файлами.
        /// Создает папку если она не существует
        /// </summary>
        public string GetExportFolderPath()
        {
            // Every instance and run shares the same folder under the user's temp path.
            var exportFolder = Path.Combine(Path.GetTempPath(), "netvideo");
            if (!Directory.Exists(exportFolder))
            {
                Directory.CreateDirectory(exportFolder);
            }

            return exportFolder;
        }

        /// <summary>
        /// Обрезает строку с именем канала, составляет имя файла из префикса, имени канала и периода записи
        /// </summary>
        /// <param name="startTime">Время начала экспорта</param>
        /// <param name="endTime">Время конца экспорта</param>
        /// <param name="channelName">Имя канала</param>
        /// <returns>Имя файла для экспортированного файла</returns>
        protected string GetDefaultFileName(DateTime startTime, DateTime endTime, string channelName)
        {
            var channelNameChecked = ExportHelper.RemoveChars(channelName ?? string.Empty);

            // For the same calendar day the end time is written without its date, e.g. "Экспорт
            // Cam1 2024.01.05 10-00-00-11-30-00".
            if (startTime.Date == endTime.Date)
                return $"{CommonExportFilePrefix} {channelNameChecked} " +
                       $"{startTime:yyyy.MM.dd HH-mm-ss}-{endTime:HH-mm-ss}";

            return $"{CommonExportFilePrefix} {channelNameChecked} " +
                   $"{startTime:yyyy.MM.dd HH-mm-ss}-{endTime:yyyy.MM.dd HH-mm-ss}";
        }

        /// <summary>
        /// Удалить файл
        /// </summary>
        /// <param name="fileId">Id файла</param>
        public void DeleteFile(string fileId)
        {
            // Collection entries are removed only when the file delete reports success, so a
            // failed delete leaves the id usable for a retry.
            if (ExportHelper.DeleteFileSilent(GetExportedFilePath(fileId)))
            {
                _exportFilesCollection.Remove(fileId);
                _exportProgressCollection.DeleteProgress(fileId);
            }
        }

        public void Dispose()
        {
            _exportFilesCollection?.Dispose();
            _exportProgressCollection?.Dispose();
        }
    }
}
