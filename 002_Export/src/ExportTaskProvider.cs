using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Export
{
    /// <summary>
    /// Класс для создания и валидации заданий
    /// </summary>
    public sealed class ExportTaskProvider : IExportTaskProvider
    {
        /// <summary>
        /// Валидация параметров экспорта
        /// </summary>
        /// <param name="exportTaskInfo">Параметры экспорта</param>
        /// <param name="validationErrors">Найденные ошибки</param>
        /// <returns>true - если задание без ошибок, false- найдены проблемы</returns>
        public bool ValidateInfo(ExportTaskInfo exportTaskInfo, out string[] validationErrors)
        {
            var errors = new List<string>();
            // Collects all problems instead of stopping at the first one, so the caller sees every
            // error at once.
            if (exportTaskInfo.EndTime <= exportTaskInfo.StartTime)
            {
                errors.Add("Export end time less or equal to start time");
            }
            // FilePath must be an existing directory, not a file path.
            if (string.IsNullOrWhiteSpace(exportTaskInfo.FilePath) ||
                !Directory.Exists(exportTaskInfo.FilePath))
            {
                errors.Add("Export file path set wrong");
            }
            if (exportTaskInfo.VideoSource == null)
            {
                errors.Add("Video source not set");
            }
            // Blank entries are filtered out, so an empty array means the settings are valid.
            validationErrors = errors
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToArray();

            return validationErrors.Length == 0;
        }
        /// <summary>
        /// Создание mkv-задачи
        /// </summary>
        /// <param name="exportTaskInfo">Параметры экспорта</param>
        /// <returns>New mkv-задача</returns>
        public ExportTask CreateMkvExportTask(ExportTaskInfo exportTaskInfo)
        {
            return new MkvExportTask(exportTaskInfo);
        }
        /// <summary>
        /// Создание нативной задачи
        /// </summary>
        /// <param name="exportTaskInfo">Параметры экспорта</param>
        /// <returns>New нативная задача</returns>
        public ExportTask CreateNativeExportTask(ExportTaskInfo exportTaskInfo)
        {
            return new NativeExportTask(exportTaskInfo);
        }
    }
}
