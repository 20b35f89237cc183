namespace Pipefish.Transport.SecureTcp
{
    public interface IDistributor
    {
        /// <summary>
        ///   Describes the connection with a remote space; false when the space is not known.
        /// </summary>
        bool TryGetConnectionStatus(string remoteSpace, out ConnectionStatus status);

        /// <summary>
        ///   A client that streams content to a remote space, or null when it cannot.
        /// </summary>
        IStreamClient GetStreamClient(string remoteSpace);
    }
}
