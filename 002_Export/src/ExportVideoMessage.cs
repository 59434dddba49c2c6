namespace Export
{
    /// <summary>
    /// Сообщения для экспорта
    /// </summary>
    public class ExportVideoMessage : IExportVideoMessage
    {
        /// <summary>
        /// Требуемые данные сообщения
        /// </summary>
        public IMessageData Data { get; set; }

        #region IExportVideoMessage
        /// <summary>
        /// Временная метка сообщения
        /// </summary>
        public System.DateTime Timestamp { get; set; }

        /// <summary>
        /// Тип кодека видео
        /// </summary>
        public string CodecType { get; set; }
        /// <summary>
        /// Ключевой кадр
        /// </summary>
        public bool IsKeyFrame { get; set; }
        #endregion
    }
}
