/*
 * Frames typed messages as length-prefixed JSON over a stream. WriteAsync serializes a message to
 * camelCase UTF-8 JSON and writes the byte count as a 4-byte integer, then the bytes, then
 * flushes. ReadAsync reverses these steps: it reads the prefix, checks it against the protocol
 * size cap, then reads and deserializes exactly that many bytes. ReadExactlyAsync gives both the
 * header and the body full-buffer reads. McpControlClient uses these methods over a named pipe.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SoldaTor.Infrastructure.CadInterop
{
    public sealed class CadHostPipeRequest
    {
        public int ProtocolVersion { get; set; } = CadHostPipeProtocol.CurrentVersion;
        public string RequestId { get; set; } = Guid.NewGuid().ToString("N");
        public string Command { get; set; } = string.Empty;
        public string DrawingPath { get; set; }
    }

    public sealed class CadHostPipeResponse
    {
        public int ProtocolVersion { get; set; } = CadHostPipeProtocol.CurrentVersion;
        public string RequestId { get; set; }
        /// <summary>
        /// A response starts out failed with Success false, so a sender must set both to report
        /// success.
        /// </summary>
        public string Status { get; set; } = "failed";
        public bool Success { get; set; }
        public string Message { get; set; }
        public int ProcessId { get; set; }
        public string ExecutablePath { get; set; }
        public DateTimeOffset? ProcessStartedAtUtc { get; set; }
        public string ActiveDocumentPath { get; set; }
        public DateTimeOffset? LastDocumentActivatedAtUtc { get; set; }
    }

    public static class CadHostPipeTransport
    {
        /// <summary>
        /// Names are written in camel case and matched without regard to case on read, so RequestId
        /// travels as "requestId" but is still read if it arrives as "RequestID".
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken cancellationToken)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            if (message == null) throw new ArgumentNullException(nameof(message));
            var payload = JsonSerializer.SerializeToUtf8Bytes(message, SerializerOptions);
            // The size cap is checked before anything is written, so an oversized message throws
            // without leaving a partial frame on the stream.
            if (payload.Length == 0 || payload.Length > CadHostPipeProtocol.MaxPayloadBytes) throw new InvalidDataException("CAD 通信消息大小无效。");
            // BitConverter uses the machine's byte order, so both ends must share that order;
            // ReadAsync decodes the prefix with BitConverter.ToInt32 to match.
            var prefix = BitConverter.GetBytes(payload.Length);
            await stream.WriteAsync(prefix, 0, prefix.Length, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(payload, 0, payload.Length, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken cancellationToken)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            var lengthBytes = new byte[4];
            await ReadExactlyAsync(stream, lengthBytes, cancellationToken).ConfigureAwait(false);
            var length = BitConverter.ToInt32(lengthBytes, 0);
            // A zero, negative or over-cap length is rejected before allocating, so a bad header
            // cannot demand a huge buffer.
            if (length <= 0 || length > CadHostPipeProtocol.MaxPayloadBytes) throw new InvalidDataException("CAD 通信消息长度无效。");
            var payload = new byte[length];
            await ReadExactlyAsync(stream, payload, cancellationToken).ConfigureAwait(false);
            var message = JsonSerializer.Deserialize<T>(payload, SerializerOptions);
            // A payload that is the JSON literal null deserializes to null and is reported as
            // invalid data rather than returned.
            if (message == null) throw new InvalidDataException("CAD 通信消息为空或格式无效。");
            return message;
        }

        private static async Task ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
        {
            var offset = 0;
            // Stream.ReadAsync may return fewer bytes than asked, so the loop keeps filling the
            // remaining part; a zero-byte read means the peer closed mid-message.
            while (offset < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer, offset, buffer.Length - offset, cancellationToken).ConfigureAwait(false);
                if (read == 0) throw new EndOfStreamException("CAD 通信连接在消息完成前关闭。");
                offset += read;
            }
        }
    }
}
