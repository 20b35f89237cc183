namespace Pipefish.Transport.SecureTcp
{
    using System;
    using System.IO;
    using Pipefish.Streaming;

    public interface IStreamClient
    {
        bool IsStreamingSupported();

        /// <summary>
        /// contentLength is the number of bytes streamWriter will write.
        /// </summary>
        StreamReceipt Send(Action<Stream> streamWriter, long contentLength);
    }
}
