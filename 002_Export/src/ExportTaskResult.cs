using System;
using System.IO;

namespace Export
{
    /// <summary>
    /// Базовый класс результата задачи
    /// </summary>
    public abstract class ExportTaskResult
    {
        protected ExportTaskResult() { }
    }
    /// <summary>
    /// Класс, описывающий отмененную задачу
    /// </summary>
    public sealed class CanceledExportTaskResult : ExportTaskResult
    {
        /// <summary>
        /// Текст описывающий результат задачи
        /// </summary>
        public string Message { get; }
        /// <param name="message">Текст описывающий результат задачи</param>
        public CanceledExportTaskResult(string message)
        {
            // Null messages are rejected so consumers can always show a message.
            Message = message ?? throw new ArgumentNullException(nameof(message));
        }
    }
    /// <summary>
    /// Класс, описывающий задачу, выполненную без записей
    /// </summary>
    public sealed class NoDataExportTaskResult : ExportTaskResult
    {
        /// <summary>
        /// Тексты ошибок
        /// </summary>
        public string[] Errors { get; }
        /// <summary>
        /// Есть ли ошибки в задачи
        /// </summary>
        public bool HasErrors => Errors.Length > 0;
        /// <param name="error">Текст ошибки</param>
        public NoDataExportTaskResult(string error)
        {
            if (error == null)
            {
                throw new ArgumentNullException(nameof(error));
            }
            // Always exactly one error, so HasErrors is true for this constructor.
            Errors = new[] { error };
        }
    }
    /// <summary>
    /// Класс, описывющий неудачную задачу
    /// </summary>
    public sealed class FailedExportTaskResult : ExportTaskResult
    {
        /// <summary>
        /// Тексты ошибок
        /// </summary>
        public string[] Errors { get; }
        /// <summary>
        /// Есть ли ошибки в задачи
        /// </summary>
        public bool HasErrors => Errors.Length > 0;
        /// <summary>
        /// Конструктор класса, когда задача неудачная из-за одной ошибки
        /// </summary>
        /// <param name="error">Текст ошибки</param>
        public FailedExportTaskResult(string error)
        {
            if (error == null)
            {
                throw new ArgumentNullException(nameof(error));
            }
            Errors = new[] { error };
        }
        /// <summary>
        /// Конструктор класса, когда задача неудачная из-за нескольких ошибок
        /// </summary>
        /// <param name="errors">Текст ошибок</param>
        public FailedExportTaskResult(string[] errors)
        {
            // The array is stored as given; an empty array gives HasErrors false.
            Errors = errors ?? throw new ArgumentNullException(nameof(errors));
        }
    }
    /// <summary>
    /// Класс, описывющий удачную задачу
    /// </summary>
    public sealed class SuccessExportTaskResult : ExportTaskResult
    {
      
        /// <summary>
        /// Описывает файл, но которому создалась задача
        /// </summary>
        public FileInfo File { get; }
        /// <param name="file">Файл</param>
        public SuccessExportTaskResult(FileInfo file)
        {
            File = file ?? throw new ArgumentNullException(nameof(file));
        }
    }
}
