namespace Pipefish.Transport.SecureTcp.Routing
{
    public enum Intervention
    {
        /// <summary>
        /// Listed first, so it is the default value (zero).
        /// </summary>
        NotHandled,
        ExceptionHandled
    }
}
