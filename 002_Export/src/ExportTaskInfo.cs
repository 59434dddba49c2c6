using System;

namespace Export
{
    /// <summary>
    /// Параметры экспорта
    /// </summary>
    public sealed class ExportTaskInfo
    {
        /// <summary>
        /// Путь до файла
        /// </summary>
        public string FilePath { get; set; }
        /// <summary>
        /// Имя файла
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// Контракт на получение и прекращение записи в системе экспорта
        /// </summary>
        public IExportSource VideoSource { get; set; }
        /// <summary>
        /// Время начала экспорта
        /// </summary>
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Время конца экспорта
        /// </summary>
        public DateTime EndTime { get; set; }
        /// <summary>
        /// Ограничитель экспорта
        /// </summary>
        public bool NoLimitMjpegExport { get; set; }
        /// <summary>
        /// Качество экспорта
        /// </summary>
        public float MjpegExportQuality { get; set; } = 0.9f;
    }
}
