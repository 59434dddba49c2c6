/*
 * Payload of an export message: its size, an emptiness flag and writing itself to a stream.
 */
using System.IO;

namespace Export
{
    public interface IMessageData
    {
        int Size { get; }
        bool IsEmpty { get; }
        void WriteTo(Stream stream);
    }
}
