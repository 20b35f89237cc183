/*
 * Listens for TCP connections, wraps each in TLS with this server's certificate while requesting a
 * client certificate, and serves exactly one request per connection before closing it. Accept
 * keeps one asynchronous accept outstanding and re-arms it before each connection is processed, so
 * connections are handled concurrently on callback threads. ExecuteRequest performs the handshake
 * and captures the client thumbprint and the authorization from the validation delegate;
 * ApplyProtocol parses the request with ProtocolParser, passes an IncomingRequest and an
 * OutgoingResponse to the ClientHandler, and makes sure exactly one status line is written.
 * Dispose sets isStopped so the accept loop winds down.
 */
namespace Pipefish.Transport.SecureTcp.Server
{
    using Pipefish.Diagnostics;
    using Pipefish.Util;
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Authentication;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Runtime.InteropServices;

    public class SecureTcpServer : IDisposable
    {
        private readonly IPEndPoint endPoint;
        private readonly ClientCertificateValidation validateCertificate;
        private readonly ClientHandler handleClient;
        private readonly X509Certificate2 serverCertificate;
        /// <summary>
        /// Volatile because accept callbacks on pool threads read it after Dispose sets it on
        /// another thread.
        /// </summary>
        private volatile bool isStopped = false;
        private volatile TcpListener listener;
        
        /// <summary>
        /// Win32 call used to clear the inherit flag on the listening socket handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool SetHandleInformation(IntPtr hObject, HANDLE_FLAGS dwMask, HANDLE_FLAGS dwFlags);

        [Flags]
        enum HANDLE_FLAGS
        {
            INHERIT = 0x01,
            PROTECT_FROM_CLOSE = 0x02
        }

        public SecureTcpServer(
            IPEndPoint endPoint,
            X509Certificate2 serverCertificate,
            ClientCertificateValidation validateCertificate,
            ClientHandler handleClient)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException("endPoint");
            }

            if (serverCertificate == null)
            {
                throw new ArgumentNullException("serverCertificate");
            }

            if (validateCertificate == null)
            {
                throw new ArgumentNullException("validateCertificate");
            }
            
            if (handleClient == null)
            {
                throw new ArgumentNullException("handleClient");
            }

            this.endPoint = endPoint;
            this.serverCertificate = serverCertificate;
            this.validateCertificate = validateCertificate;
            this.handleClient = handleClient;
            EnsureCertificateIsValidForListening(serverCertificate);
        }

        public void Start()
        {
            this.listener = new TcpListener(this.endPoint);
            this.listener.Start();
            // Passing INHERIT as the mask with zero flags clears inheritance, so child processes
            // started later do not receive a copy of the listening socket.
            SetHandleInformation(this.listener.Server.Handle, HANDLE_FLAGS.INHERIT, 0);
            Accept();
        }

        private void Accept()
        {
            if (this.isStopped)
            {
                return;
            }

            this.listener.BeginAcceptTcpClient(
                r =>
                {
                    try
                    {
                        // An accept that completes after Dispose returns here instead of ending
                        // the accept and re-arming on the stopped listener.
                        if (this.isStopped)
                        {
                            return;
                        }

                        TcpClient tcpClient;
                        try
                        {
                            tcpClient = this.listener.EndAcceptTcpClient(r);
                        }
                        finally
                        {
                            // Re-armed in finally so a failed EndAcceptTcpClient does not end the
                            // accept loop, and before the request is handled so a slow client does
                            // not hold up new connections.
                            Accept();
                        }

                        Log.Debug("Accepted TCP client " + tcpClient.Client.RemoteEndPoint);
                        ExecuteRequest(tcpClient);
                    }
                    catch (Exception ex)
                    {
                        // Logged and swallowed because an exception escaping an asynchronous
                        // callback would otherwise go unhandled on a pool thread.
                        Log.Error(ex, "TCP client error");
                    }
                },
                null);
        }

        private void ExecuteRequest(TcpClient client)
        {
            // Remains a default result when the client sends no certificate, because the callback
            // then returns before calling validateCertificate.
            var authorizationResult = new AuthorizationResult();
            string clientThumbprint = null;
            try
            {
                using (var networkStream = client.GetStream())
                {
                    using (var sslStream = new SslStream(networkStream, false, new RemoteCertificateValidationCallback(
                                (sender, clientCertificate, chain, sslPolicyErrors) =>
                                {
                                    if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) == SslPolicyErrors.RemoteCertificateNotAvailable)
                                    {
                                        // Will not be deemed a failure here because whether a client certificate is required or not 
                                        // will depend on the server implementation.
                                        return true;
                                    }

                                    var clientX509Certificate2 = new X509Certificate2(clientCertificate);
                                    // Captured through the closure; the handshake runs this
                                    // callback before AuthenticateAsServer returns, so
                                    // ApplyProtocol sees these values.
                                    clientThumbprint = clientX509Certificate2.Thumbprint;
                                    authorizationResult = this.validateCertificate(client.Client.RemoteEndPoint, clientX509Certificate2);
                                    // Returning true for any other policy error means the
                                    // handshake never fails on the client certificate itself; the
                                    // decision travels in authorizationResult for handlers to
                                    // check.
                                    return true;
                                })))
                    {
                        // Requests a client certificate, allows only TLS 1.2 and 1.3, and skips
                        // revocation checks; a failed handshake raises AuthenticationException,
                        // caught below.
                        sslStream.AuthenticateAsServer(serverCertificate, true, SslProtocols.Tls12 | SslProtocols.Tls13, checkCertificateRevocation: false);
                        ApplyProtocol(authorizationResult, client.Client.RemoteEndPoint, clientThumbprint, sslStream);
                    }
                }
            }
            catch (AuthenticationException e)
            {
                Log.Error(e, "Client failed authentication");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unhandled error when processing request from client");
            }
            finally
            {
                // One request per connection: the client is closed once ApplyProtocol returns or
                // anything throws.
                client.Close();
            }
        }

        private void ApplyProtocol(
            AuthorizationResult authorizationResult,
            EndPoint clientEndPoint,
            string clientThumbprint,
            Stream clientStream)
        {
            if (clientStream == null)
            {
                throw new ArgumentNullException("clientStream");
            }

            // Preset to the default so the error branches can still format a response when parsing
            // fails before the protocol is known.
            var protocol = ProtocolParser.DefaultProtocol;
            bool responseSent = false;
            try
            {
                Method method;
                Uri uri;
                RequestHeaders requestHeaders;
                ProtocolParser.ParseRequest(clientStream, out method, out uri, out requestHeaders, out protocol);
                // Request content is limited to Content-Length bytes, or to none when the header
                // is absent, so handlers cannot read past the body.
                var request = new IncomingRequest(
                    clientEndPoint,
                    method,
                    uri,
                    authorizationResult,
                    clientThumbprint,
                    requestHeaders,
                    new FixedLengthStream(clientStream, requestHeaders.ContentLength ?? 0));
                var response = new OutgoingResponse(
                    (statusCode, headers, writeContent) =>
                    {
                        if (headers == null)
                        {
                            throw new ArgumentNullException("headers");
                        }

                        if (writeContent == null)
                        {
                            throw new ArgumentNullException("writeContent");
                        }

                        // Only one response per request; a second Send throws.
                        if (responseSent)
                        {
                            throw new InvalidOperationException("The response has been sent");
                        }
                        
                        // Flagged before anything is written so that, if writing fails part way,
                        // the catch blocks do not add a second status line to a partial response.
                        responseSent = true;
                        // The "R" format gives the RFC 1123 form that HTTP Date headers use.
                        headers["Date"] = DateTime.UtcNow.ToString("R");
                        Action<Stream> writeResponseContent = writeContent;
                        long? contentLength = headers.ContentLength;
                        // Without a length, the content is written to memory first to measure it;
                        // the empty fallback response below, for example, ends up with
                        // ContentLength 0 and copies nothing.
                        if (contentLength == null)
                        {
                            var memoryStream = new MemoryStream();
                            writeContent(memoryStream);
                            headers.ContentLength = memoryStream.Length;
                            memoryStream.Position = 0;
                            writeResponseContent = memoryStream.CopyTo;
                        }

                        ProtocolParser.FormatResponse(clientStream, statusCode, headers, protocol);
                        // Headers are flushed before the content is written.
                        clientStream.Flush();
                        writeResponseContent(clientStream);
                        clientStream.Flush();
                    });

                handleClient(request, response);

                // If no response was written, the received content may have been left half read. Attempt to write an empty response to compensate.
                if (!responseSent)
                {
                    response.Send(_ => { });
                }
            }
            catch (ProtocolViolationException e)
            {
                Log.Error(e, "Invalid request");
                // Written only when no response was started; the exception message becomes the
                // plain-text body.
                if (!responseSent)
                {
                    var responseHeaders = new ResponseHeaders { ContentType = "text/plain" };
                    ProtocolParser.FormatResponse(clientStream, StatusCode.BadRequest, responseHeaders, protocol);
                    var responseContent = Encoding.UTF8.GetBytes(e.Message);
                    clientStream.Write(responseContent, 0, responseContent.Length);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed applying protocol");
                if (!responseSent)
                {
                    // A zero length keeps the 500 reply free of a body.
                    var responseHeaders = new ResponseHeaders { ContentLength = 0 };
                    ProtocolParser.FormatResponse(clientStream, StatusCode.InternalServerError, responseHeaders, protocol);
                }
            }
        }

        private static void EnsureCertificateIsValidForListening(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentException("No certificate was provided.");
            }

            // A TLS server must use the certificate's private key during the handshake, so a
            // certificate without one is rejected at construction rather than at the first
            // connection.
            if (!certificate.HasPrivateKey)
            {
                throw new ArgumentException("The X509 certificate provided does not have a private key, and so it cannot be used for listening.");
            }
        }

        public void Dispose()
        {
            // Set before stopping so the pending accept callback sees it and does not re-arm on
            // the stopped listener; requests already being served run to completion.
            this.isStopped = true;
            if (this.listener != null)
            {
                this.listener.Stop();
            }
        }
    }
}
