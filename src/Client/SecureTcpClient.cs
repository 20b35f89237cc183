using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Pipefish.Diagnostics;

namespace Pipefish.Transport.SecureTcp.Client
{
	/// <summary>
	/// Client enables initiating HTTP requests directly to non-HTTP sockets and expects only to negotiate a SSL stream.
	/// Some relevant standards:
	/// http://www.w3.org/Protocols/rfc2616/rfc2616.html
	/// </summary>
	public class SecureTcpClient
	{
		private readonly X509Certificate2 clientCertificate;
		private readonly Action<string> log;

		/// <summary>
		/// Create client based on the given certificate authentication principal.
		/// </summary>
		public SecureTcpClient(X509Certificate2 clientCertificate, Action<string> log = null)
		{
			this.clientCertificate = clientCertificate;
			this.log = log;
		}

		private void WriteToLog(string message, Exception ex = null)
		{
            if (log != null)
            {
                log(message);
                if (ex != null)
                {
                    log(ex.ToString());
                }
            }

			if (ex != null)
			{
                Log.Debug(ex.ToString());
			}
		}

	    /// <summary>
		///   Sends an outgoing message to our remote, connects and reads the response. This is a synchronous call that can take an
		///   indeterminate amount of time to finish and will put the thread into a 'blocking' state.
		/// </summary>
		/// <param name="request">Details about the message to send.</param>
		/// <param name="response">The response is ready for read only after this method completes, so this callback is an escape hatch.</param>
		public void Send(SecureTcpRequest request, Action<SecureTcpResponse> response)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}

			RemoteCertificateValidationCallback validationCallback = null;
			// This is declared outside the try so the AuthenticationException handler can read the
			// reason the validation callback set. It stays at the default (denied, null reason) if
			// the callback never ran.
			AuthorizationResult authorizationResult = new AuthorizationResult();

			try
			{
				using (var tcp = new TcpClient())
				{
					// 3 minutes for small messages / something much larger for bigger messages
					var timeoutIntervalForSendAndReceive = SelectAppropriateTimeoutBasedOnMessageSize(request);
					// Both directions get the same span. The int cast fits because the longest
					// span, 180 minutes, is 10,800,000 ms.
					tcp.SendTimeout = (int)timeoutIntervalForSendAndReceive.TotalMilliseconds;
					tcp.ReceiveTimeout = (int)timeoutIntervalForSendAndReceive.TotalMilliseconds;
					
					tcp.Connect(request.Uri.Host, request.Uri.Port);

					if (validationCallback == null)
					{
						validationCallback = (sender, certificate, chain, sslpolicyerrors) =>
						{
							// Do not use X509CertificateEx, or an SslStream exception will be thrown.
							var cert = new X509Certificate2(certificate);

							// The result is kept so the AuthenticationException handler below can
							// report its ReasonForFailure.
							authorizationResult = request.CertificateValidation(cert);
							if (!authorizationResult.IsAuthorized)
							{
								WriteToLog("Server identified itself with thumbprint " + cert.Thumbprint);
								WriteToLog("Server certificate authorization result: " + authorizationResult);
							}
							
							return authorizationResult.IsAuthorized;
						};
					}

					using (var tcpStream = tcp.GetStream())
					using (var sslStream = new SslStream(tcpStream, false, validationCallback, UserCertificateSelectionCallback))
					{
						// Only TLS 1.2 and TLS 1.3 are offered, and the server name checked is the
						// request host.
						sslStream.AuthenticateAsClient(request.Uri.Host,
							new X509Certificate2Collection(clientCertificate), SslProtocols.Tls12 | SslProtocols.Tls13, false);

						// The order matters: request line and headers, then the body, then Flush.
						// Without the flush, buffered request bytes may not reach the server
						// before the response is read.
						ProtocolParser.FormatRequest(sslStream, request.Method, request.Uri, request.Headers,
							ProtocolParser.DefaultProtocol);

						request.Content(sslStream);

						sslStream.Flush();

						WriteToLog("Outgoing request sent");

						StatusCode status;
						string reason;
						ResponseHeaders headers;
						string protocol;

						ProtocolParser.ParseResponse(sslStream, out status, out reason, out headers, out protocol);

						WriteToLog("Incoming response read");

						// The response wraps sslStream, which is disposed when the using block
						// exits. The callback must finish reading the body before it returns.
						var secureResponse = new SecureTcpResponse(status, reason, headers, sslStream);

						response(secureResponse);
					}
				}
			}
			catch (IOException ioe)
			{
				var socketException = ioe.InnerException as SocketException;
				if (socketException != null)
				{
					// Specific handling because these exceptions are frequently encountered
					// due to our remote's requiring the use of a client certificate.
					if (socketException.ErrorCode == (int)SocketError.ConnectionAborted || socketException.ErrorCode == (int)SocketError.ConnectionReset)
					{
						WriteToLog(@"The remote host aborted the connection. This can happen when the remote server does not trust the certificate that we provided.",
							ioe);

                        throw new PipefishException(@"The remote host aborted the connection. This can happen when the remote server does not trust the certificate that we provided.",
							ioe);
                    }
				}

				// This matches the runtime's exact message text, so a different wording falls
				// through to the generic rethrow.
				if (ioe.Message == "The handshake failed due to an unexpected packet format.")
				{
					// Suggest a potential fix to the developer
					var httpUrl = request.Uri.ToString().ToLowerInvariant().Replace("https://", "http://");

					var message = String.Format(@"The response from the remote host was not a valid SSL/TLS handshake. This can happen when a different service than expected is listening on the remote port. Visiting {0} in a web browser may assist with identifying the listening service.", httpUrl);

					WriteToLog(message, ioe);

                    throw new PipefishException(message, ioe);
                }

				WriteToLog(ioe.Message, ioe);

				// Other IO errors are rethrown unchanged, keeping the original stack trace.
				throw;
			}
			catch (AuthenticationException authException)
			{
				// The fallback text is used when the callback approved the certificate, never ran,
				// or gave no reason.
				var statusDescription = " " + (authorizationResult.ReasonForFailure
					?? "This happens when the remote host presents a different certificate from the one we expected.");

				WriteToLog(
					@"We aborted the connection because the remote host was not authenticated." + statusDescription,
					authException);

                throw new PipefishException(@"We aborted the connection because the remote host was not authenticated." + statusDescription, authException);
            }
		}

		private TimeSpan SelectAppropriateTimeoutBasedOnMessageSize(SecureTcpRequest request)
		{
			var timeout = TimeSpan.FromMinutes(3);

			var messageSize = request.Headers.ContentLength ?? 0;
			// The threshold is 1 MiB: 1,048,576 bytes or more gets 180 minutes. A missing
			// ContentLength counts as 0 and gets 3 minutes.
			if (messageSize >= (1024 * 1024))
			{
				timeout = TimeSpan.FromMinutes(180);
			}

			WriteToLog(string.Format("Connecting. Outgoing message is: {0:n0} bytes, timeout for send and receive will be: {1}",
				messageSize, timeout));

			return timeout;
		}

		/// <summary>
		/// Handle requests for a user certificate to do client certificate authentication for this connection.
		/// </summary>
		private X509Certificate UserCertificateSelectionCallback(
			object sender,
			string targetHost,
			X509CertificateCollection localCertificates,
			X509Certificate remoteCertificate,
			string[] acceptableIssuers)
		{
			// The same certificate is always returned, whatever issuers the server lists as
			// acceptable.
			return clientCertificate;
		}

	}
}
