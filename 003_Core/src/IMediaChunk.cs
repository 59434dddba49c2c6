/*
 * One media segment: its content type and a stream of its bytes.
 */
using System.IO;

namespace Core
{
    public interface IMediaChunk
    {
        string ContentType { get; }

        Stream GetStream();
    }
}
