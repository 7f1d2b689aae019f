// Stand-in for the OpenSSL.NET wrapper (OpenSSL.X509), which no registry serves here: the types
// the certificate callback of SocketClient takes, over System.Security.Cryptography.X509Certificates.
namespace OpenSSL.X509
{
    public enum VerifyResult
    {
        X509_V_OK = 0,
        X509_V_ERR_CERT_UNTRUSTED = 27
    }

    public class X509Certificate
    {
        public System.Security.Cryptography.X509Certificates.X509Certificate Certificate { get; private set; }

        public X509Certificate(System.Security.Cryptography.X509Certificates.X509Certificate certificate)
        {
            Certificate = certificate;
        }
    }

    public class X509Chain
    {
        public System.Security.Cryptography.X509Certificates.X509Chain Chain { get; private set; }

        public X509Chain(System.Security.Cryptography.X509Certificates.X509Chain chain)
        {
            Chain = chain;
        }
    }
}
