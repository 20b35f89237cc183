/*
 * Writes and reads the plain-text framing used over the TLS stream, in the style of HTTP/1.x: a
 * start line, "Name: value" header lines and a blank line, all in UTF-8. The format methods write
 * only this prelude, and the caller writes or reads any body afterwards on the same stream. The
 * parse methods read the prelude byte by byte up to the blank line, so no body bytes are consumed,
 * then split it into lines and share one header parser. Every violation is raised as a
 * ProtocolViolationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;
using Pipefish.Diagnostics;

namespace Pipefish.Transport.SecureTcp
{
    internal static class ProtocolParser
    {
        private const string NewLine = "\r\n";
        /// <summary>
        /// Upper bound of 65536 bytes on the prelude, counting the terminating blank line.
        /// </summary>
        private const int MaximumPreludeLength = 64 * 1024;

        public static IEnumerable<string> AcceptedProtocols
        {
            // ParseRequest matches against this list by exact, case-sensitive string comparison.
            get { return new[] { "HTTP/1.0", "HTTP/1.1", "OCTO/1.0" }; }
        }

        public static string DefaultProtocol
        {
            get { return "HTTP/1.0"; }
        }

        // request

        public static void FormatRequest(SslStream requestStream, Method method, Uri uri, RequestHeaders headers, string protocol)
        {
            if (requestStream == null) throw new ArgumentNullException("requestStream");
            if (uri == null) throw new ArgumentNullException("uri");
            if (headers == null) throw new ArgumentNullException("headers");
            if (protocol == null) throw new ArgumentNullException("protocol");
            
            var text = new StringBuilder(50);

            // Produces a start line such as "POST /mx/v1 HTTP/1.0". PathAndQuery needs an absolute
            // URI, and the scheme, host and port are not sent.
            text.AppendFormat("{0} {1} {2}{3}", method.ToString().ToUpper(), uri.PathAndQuery, protocol, NewLine);
            foreach (var pair in headers)
                text.AppendFormat("{0}: {1}{2}", pair.Key, pair.Value, NewLine);
            // The empty line ends the prelude; ReadPrelude looks for the CRLF CRLF pair this
            // forms.
            text.Append(NewLine);

            var bytes = Encoding.UTF8.GetBytes(text.ToString());
            requestStream.Write(bytes, 0, bytes.Length);
        }

        public static void ParseRequest(Stream clientStream, out Method method, out Uri uri, out RequestHeaders headers, out string protocol)
        {
            if (clientStream == null) throw new ArgumentNullException("clientStream");

            var header = ReadPrelude(clientStream);

            // Removing empty entries also drops the trailing blank line, leaving the start line
            // followed by one entry per header.
            var parts = header.Split(new[] { NewLine }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 1)
                throw new ProtocolViolationException("At least one request line is required");

            // request line
            var requestLine = parts[0];
            // Runs of spaces count as one separator, and exactly three parts must remain: method,
            // target and protocol.
            var request = requestLine.Split(new [] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (request.Length != 3)
                throw new ProtocolViolationException("Request line should have three parts");
            // Method names match case-insensitively, so "post" is accepted.
            if (Enum.TryParse(request[0], true, out method) == false)
                throw new ProtocolViolationException("Unrecognised method");
            if (Uri.TryCreate(request[1], UriKind.RelativeOrAbsolute, out uri) == false)
                throw new ProtocolViolationException("Invalid request URI");
            protocol = request[2];
            if (AcceptedProtocols.Contains(protocol) == false)
                throw new ProtocolViolationException("Unsupported protocol");

            // headers
            headers = new RequestHeaders();
            ParseHeaders(headers, parts.Skip(1));
        }

        private static void ParseHeaders(HeaderDictionary headers, IEnumerable<string> headerLines)
        {
            // headers
            foreach(var headerLine in headerLines)
            {
                // Splits on the first colon followed by a space, so "Name:value" without the space
                // is malformed.
                var headerSplitterIndex = headerLine.IndexOf(": ", StringComparison.Ordinal);
                if (headerSplitterIndex < 0)
                    throw new ProtocolViolationException("Header is malformed");
                var name = headerLine.Substring(0, headerSplitterIndex);
                // Names may contain only letters and hyphens, so a name with a digit or an
                // underscore is rejected.
                if (String.IsNullOrWhiteSpace(name) ||
                    name.All(c => char.IsLetter(c) || c == '-') == false
                    )
                    throw new ProtocolViolationException("Header name is malformed");
                // Duplicates are detected through the dictionary's case-insensitive comparer, so
                // "content-type" after "Content-Type" fails.
                if (headers.ContainsKey(name))
                    throw new ProtocolViolationException("Header already specified");
                string value = null;
                // A line that ends right after the separator stores a null value: for "Foo: " the
                // index is 3 and the length 5, and 3 < 3 is false.
                if (headerSplitterIndex < headerLine.Length - 2)
                    value = headerLine.Substring(headerSplitterIndex + 2);
                headers.Add(name, value);
            }
        }

        /// reads until it finds two newlines together
        private static string ReadPrelude(Stream clientStream)
        {
            const string delimitter = "\r\n\r\n";
            var doubleNewLine = Encoding.UTF8.GetBytes(delimitter);
            int delimitterIndex = 0;
            var bytes = new MemoryStream(100);
            // Reading one byte at a time stops exactly after the delimiter, leaving any body in
            // the stream.
            for (; ; )
            {
                int value = clientStream.ReadByte();
                if (value == -1) break;

                byte b = (byte)value;
                bytes.WriteByte(b);
                // The size limit is checked before the delimiter, so even a well-formed prelude
                // longer than 65536 bytes fails.
                if (bytes.Length > MaximumPreludeLength)
                    throw new ProtocolViolationException("Header block is too long");
                // delimitterIndex counts how many delimiter bytes have matched in a row, and any
                // non-matching byte resets it to zero.
                if (b == doubleNewLine[delimitterIndex])
                {
                    ++delimitterIndex;
                    if (delimitterIndex == doubleNewLine.Length)
                    {
                        return Encoding.UTF8.GetString(bytes.ToArray());
                    }
                }
                else
                    delimitterIndex = 0;
            }

            // Reached only when the stream ends before the delimiter. Up to 1024 characters are
            // logged, and any failure while logging is swallowed so that the protocol exception
            // below is what the caller sees.
            try
            {
                string s = Encoding.UTF8.GetString(bytes.ToArray());
                if (s.Length > 1024) s = s.Substring(0, 1024);
                Log.DebugFormat("Read an invalid prelude, first 1024 chars:{0}{1}",Environment.NewLine, s);
            }
            catch
            { // ignore
            }
            throw new ProtocolViolationException("Request syntax was invalid");
        }

        // response

        public static void FormatResponse(Stream clientStream, StatusCode statusCode, ResponseHeaders headers, string protocol)
        {
            if (clientStream == null) throw new ArgumentNullException("clientStream");
            if (headers == null) throw new ArgumentNullException("headers");
            if (protocol == null) throw new ArgumentNullException("protocol");

            var text = new StringBuilder(100);

            // The reason phrase is the StatusCode enum member's name, written after its numeric
            // value.
            text.AppendFormat("{0} {1} {2}{3}", protocol, (int)statusCode, statusCode, NewLine);
            foreach (var pair in headers)
                text.AppendFormat("{0}: {1}{2}", pair.Key, pair.Value, NewLine);
            text.Append(NewLine);

            var bytes = Encoding.UTF8.GetBytes(text.ToString());
            clientStream.Write(bytes, 0, bytes.Length);
        }

        public static void ParseResponse(SslStream responseStream, out StatusCode statusCode, out string statusText, out ResponseHeaders headers, out string protocol)
        {
            if (responseStream == null) throw new ArgumentNullException("responseStream");

            var header = ReadPrelude(responseStream);

            var parts = header.Split(new[] { NewLine }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 1)
                throw new ProtocolViolationException("At least one response line is required");

            // status line
            var statusLine = parts[0];
            // Unlike the request line, this split keeps empty entries, so every single space
            // separates a part; at least three parts are needed.
            var firstLine = statusLine.Split(new[] { ' ' });
            if (firstLine.Length < 3)
                throw new ProtocolViolationException("Malformed status line");
            protocol = firstLine[0];
            int codeValue;
            if (int.TryParse(firstLine[1], out codeValue) == false)
                throw new ProtocolViolationException("Invalid status code");
            // Any integer is accepted and cast to StatusCode.
            statusCode = (StatusCode)codeValue;
            // Everything after the code is rejoined, so "HTTP/1.1 404 Not Found" gives the status
            // text "Not Found". The protocol part is not checked against the accepted list.
            statusText = String.Join(" ", firstLine.Skip(2));

            // headers
            headers = new ResponseHeaders();
            ParseHeaders(headers, parts.Skip(1));
        }
    }
}
