/*
 * Request verbs carried by secure TCP requests and matched by routes.
 */
namespace Pipefish.Transport.SecureTcp
{
    public enum Method
    {
        Get,
        Put,
        Post,
        Delete
    }
}
