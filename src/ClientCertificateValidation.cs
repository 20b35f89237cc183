/*
 * Delegate that decides a client's authorization from its remote endpoint and the certificate it
 * presented.
 */
namespace Pipefish.Transport.SecureTcp
{
    using System.Net;
    using System.Security.Cryptography.X509Certificates;

    public delegate AuthorizationResult ClientCertificateValidation(EndPoint clientEndPoint, X509Certificate2 provided);
}
