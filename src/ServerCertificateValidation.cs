/*
 * Delegate deciding authorization from the certificate a server presents.
 */
namespace Pipefish.Transport.SecureTcp
{
    using System.Security.Cryptography.X509Certificates;

    public delegate AuthorizationResult ServerCertificateValidation(X509Certificate2 provided);
}
