// Stand-in for the outside core library's message store contracts (namespace Pipefish), which can't be had here.
// The library's caller hands in the real store; InMemoryMessageStore serves the tests and the example.
namespace Pipefish
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Pipefish.Core;

    public interface IMessage
    {
    }

    public class PipefishException : Exception
    {
        public PipefishException(string message)
            : base(message)
        {
        }

        public PipefishException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public interface IMessageStoreSubscription
    {
        string Name { get; }

        bool CanAccept { get; }

        void Accept(Message message);

        bool TryRevoke(Guid messageId, out Message revokedMessage);
    }

    public interface IMessageStore
    {
        void Subscribe(IMessageStoreSubscription subscription);

        void Unsubscribe(string name);

        void Store(Message message);

        void ConfirmAccepted(Message message);
    }

    /// <summary>
    ///   Hands a message to the subscription named by its destination space when that subscription can accept it,
    ///   and otherwise keeps it for the local actors of that space.
    /// </summary>
    public class InMemoryMessageStore : IMessageStore
    {
        private readonly object sync = new object();
        private readonly Dictionary<string, IMessageStoreSubscription> subscriptions = new Dictionary<string, IMessageStoreSubscription>();
        private readonly List<Message> held = new List<Message>();

        public void Subscribe(IMessageStoreSubscription subscription)
        {
            if (subscription == null) throw new ArgumentNullException("subscription");

            lock (this.sync)
            {
                this.subscriptions.Add(subscription.Name, subscription);
            }
        }

        public void Unsubscribe(string name)
        {
            lock (this.sync)
            {
                this.subscriptions.Remove(name);
            }
        }

        public void Store(Message message)
        {
            if (message == null) throw new ArgumentNullException("message");

            IMessageStoreSubscription subscription;
            lock (this.sync)
            {
                this.subscriptions.TryGetValue(message.To.Space, out subscription);
            }

            if (subscription != null && subscription.CanAccept)
            {
                subscription.Accept(message);
                return;
            }

            lock (this.sync)
            {
                this.held.Add(message);
            }
        }

        public void ConfirmAccepted(Message message)
        {
            if (message == null) throw new ArgumentNullException("message");

            lock (this.sync)
            {
                this.held.RemoveAll(m => m.Id == message.Id);
            }
        }

        /// <summary>
        ///   The messages kept for the local actors of a space.
        /// </summary>
        public IList<Message> GetMessages(string space)
        {
            lock (this.sync)
            {
                return this.held.Where(m => m.To.Space == space).ToList();
            }
        }

        /// <summary>
        ///   Asks every subscription to give back a message that it has not sent yet.
        /// </summary>
        public bool TryRevoke(Guid messageId, out Message revokedMessage)
        {
            List<IMessageStoreSubscription> current;
            lock (this.sync)
            {
                current = this.subscriptions.Values.ToList();
            }

            foreach (var subscription in current)
            {
                if (subscription.TryRevoke(messageId, out revokedMessage))
                    return true;
            }

            revokedMessage = null;
            return false;
        }
    }
}
