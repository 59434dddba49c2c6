/*
 * Frame payload of known size that can be written to a stream.
 */
using System.IO;

namespace Core.Messages
{
    public interface IFrameData
    {
        int Size { get; }
        bool IsEmpty { get; }

        void WriteTo(Stream stream);
    }
}
