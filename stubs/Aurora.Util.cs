// Stand-in for the host equipment framework (Aurora.Util): an in-process stream service with
// request/reply and publish/subscribe; requests and publications pass through it as bytes.
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Aurora.Api;

namespace Aurora.Util
{
    public interface IStreamParser
    {
        byte[] ToBytes(object data);
        object FromBytes(byte[] bytes);
    }

    /// <summary>A number, or an enum value, as the bytes of T.</summary>
    public class StreamNumberParser<T> : IStreamParser where T : unmanaged
    {
        public byte[] ToBytes(object data)
        {
            T value = (T)Convert.ChangeType(data, typeof(T));
            var bytes = new byte[Unsafe.SizeOf<T>()];
            MemoryMarshal.Write(bytes, in value);
            return bytes;
        }

        public object FromBytes(byte[] bytes) => MemoryMarshal.Read<T>(bytes);
    }

    /// <summary>A string as UTF-8, or bytes as they are; back to a string.</summary>
    public class StreamStringParser : IStreamParser
    {
        public byte[] ToBytes(object data) => data as byte[] ?? Encoding.UTF8.GetBytes((string)data);
        public object FromBytes(byte[] bytes) => Encoding.UTF8.GetString(bytes);
    }

    public class StreamJsonParser<T> : IStreamParser
    {
        public byte[] ToBytes(object data) => JsonSerializer.SerializeToUtf8Bytes(data);
        public object FromBytes(byte[] bytes) => JsonSerializer.Deserialize<T>(bytes);
    }

    /// <summary>The service between clients and the peer that serves or publishes a topic.</summary>
    public static class StreamService
    {
        static readonly ConcurrentDictionary<string, Func<byte[], byte[]>> _servers = new();
        internal static event Action<string, string, byte[]> Published;

        public static void Serve(string topic, Func<byte[], byte[]> server) => _servers[topic] = server;
        public static void StopServing(string topic) => _servers.TryRemove(topic, out _);
        public static void Publish(string from, string topic, byte[] data) => Published?.Invoke(from, topic, data);

        internal static byte[] Request(string topic, byte[] data) =>
            _servers.TryGetValue(topic, out var server) ? server(data) : null;
    }

    public class StreamClient
    {
        readonly ConcurrentDictionary<string, (IStreamParser request, IStreamParser reply)> _parsers = new();
        protected Logger _Log;

        public StreamClient(string serviceName, Logger log)
        {
            _Log = log ?? new Logger(serviceName);
        }

        public void AddParser(string topic, IStreamParser requestParser, IStreamParser replyParser) =>
            _parsers[topic] = (requestParser, replyParser);

        /// <summary>Null when the topic has no parsers or no peer answers.</summary>
        public object RequestNReply(object data, string topic)
        {
            if (!_parsers.TryGetValue(topic, out var parsers)) return null;
            byte[] reply = StreamService.Request(topic, parsers.request.ToBytes(data));
            return reply == null ? null : parsers.reply.FromBytes(reply);
        }
    }

    public class StreamLightClient : StreamClient
    {
        public StreamLightClient(string serviceName) : base(serviceName, null) { }
    }

    public class StreamLightSub
    {
        readonly ConcurrentDictionary<string, IStreamParser> _parsers = new();

        /// <summary>Called with (from, topic, parsed data) for each publication on an added topic.</summary>
        public event Action<string, string, object> Subscribed;

        public StreamLightSub(string serviceName)
        {
            StreamService.Published += (from, topic, data) =>
            {
                if (_parsers.TryGetValue(topic, out var parser)) Subscribed?.Invoke(from, topic, parser.FromBytes(data));
            };
        }

        public void AddParser(string topic, IStreamParser parser) => _parsers[topic] = parser;
    }
}
