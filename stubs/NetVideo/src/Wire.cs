// Stands in for the recording server's network protocol: the small framing that the NetVideo
// replacement and the stand-in recording server (stubs/NetVideoStandIn) share. A message is
// [int32 JSON length][int32 data length][JSON header][data bytes], little-endian.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace NetVideo
{
    internal class WireChannel
    {
        public int Id;
        public string Name;
        public string Location;
        public bool Enabled;
        public bool Live;
    }

    internal class WireMessage
    {
        public string Type;
        public string Login;
        public string Password;
        public bool Accepted;
        public string Caption;
        public string Inn;
        public string Version;
        public List<WireChannel> Channels;
        public int ChannelId;
        public int[] ChannelIds;
        public bool Substream;
        public bool Audio;
        public bool Backward;
        public bool Rewind;
        public int Seq;
        public int RequestId;
        public DateTime Time;
        public DateTime From;
        public DateTime To;
        public bool KeyFrame;
        public int KeyFrameIdx;
        public int SampleRate;
        public List<DateTime[]> Records;

        [JsonIgnore]
        public byte[] Data;
    }

    internal sealed class WireConnection : IDisposable
    {
        public const string DiscoveryProbe = "NETVIDEO-DISCOVER";
        private const int MaxPartSize = 64 * 1024 * 1024;

        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
        };

        private readonly TcpClient _client;
        private readonly Stream _stream;
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);

        public WireConnection(TcpClient client)
        {
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
        }

        public async Task SendAsync(WireMessage message, CancellationToken cancellationToken)
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(message, Options);
            var data = message.Data ?? Array.Empty<byte>();
            var buffer = new byte[8 + json.Length + data.Length];
            BinaryPrimitives.WriteInt32LittleEndian(buffer, json.Length);
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(4), data.Length);
            json.CopyTo(buffer, 8);
            data.CopyTo(buffer, 8 + json.Length);

            await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await _stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        /// <summary>
        /// Returns null when the other side closed the connection.
        /// </summary>
        public async Task<WireMessage> ReceiveAsync(CancellationToken cancellationToken)
        {
            var header = new byte[8];
            if (!await ReadExactAsync(header, cancellationToken).ConfigureAwait(false))
                return null;

            var jsonLength = BinaryPrimitives.ReadInt32LittleEndian(header);
            var dataLength = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
            if (jsonLength <= 0 || jsonLength > MaxPartSize || dataLength < 0 || dataLength > MaxPartSize)
                throw new InvalidDataException("Malformed message header.");

            var json = new byte[jsonLength];
            if (!await ReadExactAsync(json, cancellationToken).ConfigureAwait(false))
                return null;

            var message = JsonSerializer.Deserialize<WireMessage>(json, Options);
            message.Data = new byte[dataLength];
            if (!await ReadExactAsync(message.Data, cancellationToken).ConfigureAwait(false))
                return null;

            return message;
        }

        private async Task<bool> ReadExactAsync(byte[] buffer, CancellationToken cancellationToken)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                var read = await _stream.ReadAsync(buffer.AsMemory(offset), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                    return false;
                offset += read;
            }

            return true;
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
