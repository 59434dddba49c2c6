/*
 * Extends an export message with a codec type string and key-frame flag.
 */
namespace Export
{
    public interface IExportVideoMessage : IExportMessage
    {
        string CodecType { get; set; }
        bool IsKeyFrame { get; set; }
    }
}
