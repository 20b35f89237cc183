/*
 * A string dictionary of header names to values whose keys compare case-insensitively, so
 * "content-type" and "Content-Type" are one entry. The typed request and response header classes
 * build on it.
 */
using System;
using System.Collections.Generic;

namespace Pipefish.Transport.SecureTcp
{
    public class HeaderDictionary : Dictionary<string, string>
    {
        public HeaderDictionary()
            : base(StringComparer.InvariantCultureIgnoreCase)
        { }

        public string Get(string name)
        {
            string value;
            // A missing name leaves value null, and that null is returned as is.
            TryGetValue(name, out value);
            return value;
        }

        public long? GetInt64(string name)
        {
            var valueString = Get(name);
            if(valueString == null) return null;

            long valueInt64;
            // A missing header and a value that does not parse as a 64-bit integer, such as "12x"
            // or an empty string, both give null rather than an error.
            if (long.TryParse(valueString, out valueInt64) == false) return null;

            return valueInt64;
        }
    }    
}
