// Stand-in for the outside core library's messages and their headers (namespace Pipefish.Core), which can't be had here.
namespace Pipefish.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using Newtonsoft.Json;

    public class ActorId
    {
        public ActorId(string name, string space)
        {
            if (name == null) throw new ArgumentNullException("name");
            if (space == null) throw new ArgumentNullException("space");

            this.Name = name;
            this.Space = space;
        }

        public string Name { get; private set; }

        public string Space { get; private set; }

        public override string ToString()
        {
            return this.Name + "@" + this.Space;
        }
    }

    public class Message
    {
        public Message(ActorId from, ActorId to, IMessage body)
            : this(Guid.NewGuid(), from, to, body, new Dictionary<string, string>())
        {
        }

        [JsonConstructor]
        private Message(Guid id, ActorId from, ActorId to, IMessage body, IDictionary<string, string> headers)
        {
            if (from == null) throw new ArgumentNullException("from");
            if (to == null) throw new ArgumentNullException("to");

            this.Id = id;
            this.From = from;
            this.To = to;
            this.Body = body;
            this.Headers = headers ?? new Dictionary<string, string>();
        }

        public Guid Id { get; private set; }

        public ActorId From { get; private set; }

        public ActorId To { get; private set; }

        public IMessage Body { get; private set; }

        public IDictionary<string, string> Headers { get; private set; }

        public Message Reply(IMessage body)
        {
            return new Message(this.To, this.From, body);
        }
    }

    public static class ProtocolExtensions
    {
        public const string ExpiresAtHeader = "Expires-At";
        public const string IsTrackedHeader = "Is-Tracked";

        public static void SetHeaderFlag(Message message, string header, bool value)
        {
            message.Headers[header] = value ? "true" : "false";
        }

        public static bool? TryGetHeaderFlag(Message message, string header)
        {
            string value;
            bool flag;
            if (!message.Headers.TryGetValue(header, out value) || !bool.TryParse(value, out flag))
                return null;

            return flag;
        }

        public static void SetExpiresAt(this Message message, DateTime expiresAtUtc)
        {
            message.Headers[ExpiresAtHeader] = expiresAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        }

        public static DateTime? TryGetExpiresAt(this Message message)
        {
            string value;
            DateTime expiresAt;
            if (!message.Headers.TryGetValue(ExpiresAtHeader, out value) ||
                !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expiresAt))
                return null;

            return expiresAt.ToUniversalTime();
        }

        public static void SetIsTracked(this Message message, bool isTracked)
        {
            SetHeaderFlag(message, IsTrackedHeader, isTracked);
        }

        public static bool? TryGetIsTracked(this Message message)
        {
            return TryGetHeaderFlag(message, IsTrackedHeader);
        }
    }
}
