using System;

namespace Export
{
    // Исключение для прерывания задания, когда нет записей
    public class NoDataException : Exception
    {
        /// <summary>
        /// Thrown to stop a task when there are no recordings.
        /// </summary>
        public NoDataException(string message) : base(message) { }
    }
}
