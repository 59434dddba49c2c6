using NetVideo.Codec;

namespace Export
{
    /// <summary>
    /// Сообщения для экспорта
    /// </summary>
    public class ExportAudioMessage : IExportAudioMessage
    {
        #region IRecordMessage
        /// <summary>
        /// Требуемые данные сообщения
        /// </summary>
        public IMessageData Data { get; set; }
        #endregion

        #region IExportAudioMessage
        /// <summary>
        /// Временная метка сообщения
        /// </summary>
        public System.DateTime Timestamp { get; set; }

        /// <summary>
        /// Тип кодека аудио
        /// </summary>
        public CodecType AudioCodecType { get; set; }

        /// <summary>
        /// Частота дискретизации аудио
        /// </summary>
        public int SampleRate { get; set; }
        #endregion
    }
}
