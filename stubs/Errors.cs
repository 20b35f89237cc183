// Stand-in for the outside core library's errors and delivery events (namespaces Pipefish.Errors and
// Pipefish.Messages.Delivery), which can't be had here.
namespace Pipefish.Errors
{
    using System;

    public class Error
    {
        public Error(string message, string detail)
        {
            this.Message = message;
            this.Detail = detail;
        }

        public string Message { get; private set; }

        public string Detail { get; private set; }
    }

    public static class ErrorExtensions
    {
        public static Error ToError(this Exception exception, string message)
        {
            return new Error(message, exception == null ? null : exception.Message);
        }
    }
}

namespace Pipefish.Messages.Delivery
{
    using Pipefish.Core;
    using Pipefish.Errors;

    public class DeliveryFailureEvent : IMessage
    {
        public DeliveryFailureEvent(Message failedMessage, Error error)
        {
            this.FailedMessage = failedMessage;
            this.Error = error;
        }

        public Message FailedMessage { get; private set; }

        public Error Error { get; private set; }
    }
}
