using System;
using System.Threading;
using System.Threading.Tasks;

namespace Export
{
    /// <summary>
    /// Абстрактный класс для описания экспорта
    /// </summary>
    public abstract class ExportTask : IDisposable
    {
        /// <summary>
        /// Implementations report progress and set Result; Start returns whatever Result holds once
        /// this completes.
        /// </summary>
        protected abstract Task ExecuteAsync(IProgress<double> progress, CancellationToken cancellationToken);
        /// <summary>
        /// Результат работы
        /// </summary>
        public ExportTaskResult Result { get; protected set; }
        /// <summary>
        /// Контракт на получение и прекращение записи в системе экспорта
        /// </summary>
        protected IExportSource VideoSource { get; }
        /// <summary>
        /// Путь до файла
        /// </summary>
        protected string FilePath { get; }
        /// <summary>
        /// Время начала экспорта
        /// </summary>
        protected DateTime StartTime { get; }
        /// <summary>
        /// Время конца экспорта
        /// </summary>
        protected DateTime EndTime { get; }
        /// <summary>
        /// Non-null only while ExecuteAsync runs, so Dispose can cancel a running export.
        /// </summary>
        private CancellationTokenSource Cancellation { get; set; }
        public ExportTask(ExportTaskInfo exportTaskInfo)
        {
            if (exportTaskInfo == null)
            {
                throw new ArgumentNullException(nameof(exportTaskInfo));
            }
            if (exportTaskInfo.VideoSource == null)
                throw new ArgumentNullException(nameof(VideoSource));

            VideoSource = exportTaskInfo.VideoSource;

            StartTime = exportTaskInfo.StartTime;
            EndTime = exportTaskInfo.EndTime;
            FilePath = exportTaskInfo.FilePath;

            // These subscriptions are removed in Dispose; without it the source keeps this task
            // alive.
            VideoSource.EndOfRecording += Subscription_EndOfRecording;
            VideoSource.Disconnected += Subscription_Disconnected;
        }
        /// <summary>
        /// Обработка события окончания записей
        /// </summary>
        /// <param name="sender">экземпляр класса</param>
        /// <param name="e">возможные аргументы события</param>
        protected virtual void Subscription_EndOfRecording(object sender, EventArgs e) { }

        private void Subscription_Disconnected(object sender, EventArgs e)
        {
            OnServerDisconnected();
        }

        /// <summary>
        /// Обработка события отключения от сервера
        /// </summary>
        protected virtual void OnServerDisconnected() { }

        /// <summary>
        /// Запустить экспорт
        /// </summary>
        /// <param name="progress">Логика для отслеживания прогресса</param>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <returns>Задание работы</returns>
        public async Task<ExportTaskResult> Start(IProgress<double> progress, CancellationToken cancellationToken)
        {
            if (progress == null)
            {
                throw new ArgumentNullException(nameof(progress));
            }
            try
            {
                // Linking lets either the caller's token or Dispose cancel the running export.
                using (Cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    await ExecuteAsync(progress, Cancellation.Token);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation, becomes a failed result carrying only the
                // message; Start itself does not rethrow.
                Result = new FailedExportTaskResult(ex.Message);
            }
            finally
            {
                Cancellation = null;
            }
            return Result;
        }

        public virtual void Dispose()
        {
            VideoSource.EndOfRecording -= Subscription_EndOfRecording;
            VideoSource.Disconnected -= Subscription_Disconnected;
            if (Cancellation != null && !Cancellation.IsCancellationRequested)
            {
                Cancellation.Cancel();
            }
            // The task owns the source and disposes it together with itself.
            VideoSource.Dispose();
        }
    }
}
