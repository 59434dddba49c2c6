using NetVideo.Codec;
using NetVideo.Codec.Export;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Export
{
    /// <summary>
    /// Вспомогательный класс генерации данных для экспорта
    /// </summary>
    public static class ExportHelper
    {
        #region Methods

        /// <summary>
        /// Генератор синусоидального сигнала
        /// </summary>
        /// <param name="buffer">буфер куда записывается синусоидальный сигнал</param>
        /// <param name="frequency">(опционально) Частота сигнала</param>
        [Conditional("DEBUG")]
        public static void SineWaveGenerator(byte[] buffer, int frequency = 2000)
        {
            // Steps two bytes per sample, so an odd-length buffer would index past its end on the
            // last byte; the catch below swallows that.
            for (var idx = 0; idx < buffer.Length; idx += sizeof(ushort))
            {
                try
                {
                    // The phase grows by 1/8 per byte, i.e. 1/4 per sample, so the output repeats
                    // every four samples whatever the frequency value.
                    var value = Math.Sin(2 * Math.PI * (frequency + (idx / 8.0)));
                    short a = (short)(32767 * value);
                    // Samples are written big-endian, high byte first.
                    buffer[idx] = (byte)((a >> 8) & 0xFF);      // сначала старший байт
                    buffer[idx + 1] = (byte)((a) & 0xFF);   // затем младший
                }
                catch
                {
                    continue;
                }
            }
        }
        #endregion
        /// <summary>
        /// Путь к утилите MkvMerge
        /// </summary>
        public static string MkvMergeUtilityPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mkvmerge.exe");

        /// <summary>
        /// Проверка на существование файла
        /// </summary>
        /// <param name="fileName">путь к файлу</param>
        /// <returns></returns>
        public static bool CheckIfExists(string fileName) => File.Exists(fileName);

        /// <summary>
        /// Вернуть текст ошибки в зависимости от <see cref="ExportException"/>
        /// </summary>
        /// <param name="exception">исключение типа <see cref="ExportException"/></param>
        /// <returns>Текст ошибки</returns>
        public static string TranslateExportException(ExportException exception)
        {
            // Maps library error codes to English text; any code not listed falls back to a
            // generic message.
            switch (exception.Error)
            {
                //The export was not initialized 
                case NetVideo.Codec.Interop.ExportError.OpenContext:
                    return "Error opening context";
                //The internal write context is not set
                case NetVideo.Codec.Interop.ExportError.ContextNotSet:
                    return "Context type not set";
                //The export context is not open
                case NetVideo.Codec.Interop.ExportError.NotOpenContext:
                    {
                        return "Context must be opened before appending data";
                    }
                //No space on device to record
                case NetVideo.Codec.Interop.ExportError.NoSpace:
                    return "Error no space on the disk";
                //Not permitted, check permissions on the output directory 
                case NetVideo.Codec.Interop.ExportError.NotPermitted:
                    return "Error insufficient permissions on output directory";
                case NetVideo.Codec.Interop.ExportError.WriteData:
                    return "Error writing data to file";
                case NetVideo.Codec.Interop.ExportError.WriteHeaders:
                    return "Error writing headers to file";
                case NetVideo.Codec.Interop.ExportError.CloseContext:
                    return "Error finalizing context";
                default:
                    return "Unknown export error";
            }
        }

        /// <summary>
        /// Заненерировать уникальное имя файла 
        /// </summary>
        /// <param name="selectedDirectory">Путь директории куда файл будет эспортироваться</param>
        /// <param name="targetFileName">Желаемое имя файла</param>
        /// <param name="fileExtension">Раширение файла</param>
        /// <returns>путь до файла</returns>
        public static string GetUniqueFileName(string selectedDirectory, string targetFileName, string fileExtension)
        {
            string uniqueName = targetFileName;
            int count = 1;
            // Tries "name.ext", then "name (1).ext", "name (2).ext" and so on until no file exists
            // at that path; the counter is only appended to the original name, never compounded.
            while (File.Exists(Path.Combine(selectedDirectory, uniqueName + fileExtension)))
            {
                uniqueName = $"{targetFileName} ({count})";
                count++;
            }
            // Another process can still create the same file between this check and the actual
            // write.
            return Path.Combine(selectedDirectory, uniqueName) + fileExtension;
        }
        /// <summary>
        /// Удалить запрещенные символы в строке
        /// </summary>
        /// <param name="cameraName">Входная строка</param>
        /// <returns>Строка</returns>
        public static string RemoveChars(string cameraName)
        {
            // Removes only these nine characters; control characters and reserved device names
            // pass through unchanged.
            var removeInvalChars = new Regex(@"[\\/"":*<>|?]");
            cameraName = removeInvalChars.Replace(cameraName, "");
            return cameraName;
        }
        /// <summary>
        /// Удалить файл
        /// </summary>
        /// <param name="filename">Путь до файла</param>
        /// <returns>true - файл удален, false - ошибка</returns>
        public static bool DeleteFileSilent(string filename)
        {
            // IO and permission errors give false.
            try
            {
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }
                // A missing file counts as success.
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
        /// <summary>
        /// Декодировать данные
        /// </summary>
        /// <param name="audioDecoder"></param>
        /// <param name="audioMessage"></param>
        /// <returns></returns>
        public static byte[] DecodeAudio(this SmartAudioDecoder audioDecoder, IExportAudioMessage audioMessage)
        {

            // Sets the codec for every message, so consecutive messages may use different codecs.
            audioDecoder.SetCodec(audioMessage.AudioCodecType);
            // Only unmanaged handle data is decoded; any other IMessageData kind yields null, as
            // does a failed decode.
            if (audioMessage.Data is ExportMessageDataHandle sourceBuffer)
            {
                if (!audioDecoder.Decode(sourceBuffer.DangerousGetHandle(), sourceBuffer.Size))
                {
                    return null;
                }
                return audioDecoder.GetDecodedData();
            }
            return null;
        }
        /// <summary>
        /// Конвертирует строку codecType в enum CodecType
        /// </summary>
        /// <returns></returns>
        public static CodecType ConvertToCodecType(string codecType)
        {
            // Case-sensitive match; an unknown or differently cased name returns
            // default(CodecType) instead of throwing.
            switch (codecType)
            {
                case "h264":
                    return CodecType.H264;
                case "h265":
                    return CodecType.H265;
                case "mjpeg":
                    return CodecType.Mjpeg;
                case "mpeg4":
                    return CodecType.Mpeg4;
                case "webm":
                    return CodecType.WebM;
                case "gsm":
                    return CodecType.Gsm;
                case "ulaw":
                    return CodecType.Ulaw;
                case "alaw":
                    return CodecType.Alaw;
                case "g726_16k":
                    return CodecType.G726_16k;
                case "g726_24k":
                    return CodecType.G726_24k;
                case "g726_32k":
                    return CodecType.G726_32k;
                case "g726_40k":
                    return CodecType.G726_40k;
                case "g729":
                    return CodecType.G729;
                case "pcm":
                    return CodecType.Pcm;
                default:
                    return default(CodecType);
            }
        }
    }
}
