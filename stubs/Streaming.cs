// Stand-in for the outside core library's stream store (namespace Pipefish.Streaming), which can't be had here.
// The library's caller hands in the real store; InMemoryStreamStore serves the tests and the example.
namespace Pipefish.Streaming
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class StreamReceipt
    {
        public StreamReceipt(Guid streamId, long length)
        {
            this.StreamId = streamId;
            this.Length = length;
        }

        public Guid StreamId { get; private set; }

        public long Length { get; private set; }
    }

    public interface IStreamStore
    {
        StreamReceipt Write(Stream content, long length);
    }

    public class InMemoryStreamStore : IStreamStore
    {
        private readonly Dictionary<Guid, byte[]> streams = new Dictionary<Guid, byte[]>();

        public StreamReceipt Write(Stream content, long length)
        {
            if (content == null) throw new ArgumentNullException("content");

            var bytes = new byte[length];
            content.ReadExactly(bytes, 0, bytes.Length);
            var receipt = new StreamReceipt(Guid.NewGuid(), length);
            lock (this.streams)
            {
                this.streams.Add(receipt.StreamId, bytes);
            }

            return receipt;
        }

        public byte[] Read(Guid streamId)
        {
            lock (this.streams)
            {
                return this.streams[streamId];
            }
        }
    }
}
