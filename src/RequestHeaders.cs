/*
 * Request headers with typed access to Content-Length and Content-Type, stored as strings in the
 * case-insensitive header dictionary.
 */
using System;

namespace Pipefish.Transport.SecureTcp
{
    public class RequestHeaders : HeaderDictionary
    {
        public static class Names
        {
            public const string ContentLength = "Content-Length";
            public const string ContentType = "Content-Type";
        }

        public long? ContentLength
        {
            get { return GetInt64(Names.ContentLength); }
            // Assigning null stores an empty string, which the getter then reads back as null
            // because it does not parse.
            set { this[Names.ContentLength] = value.ToString(); }
        }

        public string ContentType
        {
            get { return Get(Names.ContentType); }
            set { this[Names.ContentType] = value; }
        }
    }
}
