/*
 * Response status codes whose values match their HTTP numeric codes.
 */
namespace Pipefish.Transport.SecureTcp
{
    public enum StatusCode
    {
        OK = 200,
        BadRequest = 400,
        Unauthorized = 401,
        NotFound = 404,
        InternalServerError = 500
    }
}
