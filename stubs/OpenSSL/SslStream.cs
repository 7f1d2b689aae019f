// Stand-in for the OpenSSL.NET wrapper (OpenSSL.SSL.SslStream), which no registry serves here.
// Only the members SocketClient calls; the TLS work is handed on to System.Net.Security.SslStream.
using System;
using System.IO;
using OpenSSL.X509;

namespace OpenSSL.SSL
{
    /// <summary>
    /// Decides whether the remote certificate is accepted; depth is the position in the chain.
    /// </summary>
    public delegate bool RemoteCertificateValidationHandler(object sender, X509Certificate cert, X509Chain chain, int depth, VerifyResult result);

    public class SslStream : Stream
    {
        readonly System.Net.Security.SslStream _inner;
        readonly RemoteCertificateValidationHandler _validate;

        public SslStream(Stream stream, bool leaveInnerStreamOpen, RemoteCertificateValidationHandler remoteCertificateValidationCallback)
        {
            _validate = remoteCertificateValidationCallback;
            _inner = new System.Net.Security.SslStream(stream, leaveInnerStreamOpen, Validate);
        }

        bool Validate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            if (_validate == null)
                return errors == System.Net.Security.SslPolicyErrors.None;
            VerifyResult result = errors == System.Net.Security.SslPolicyErrors.None ? VerifyResult.X509_V_OK : VerifyResult.X509_V_ERR_CERT_UNTRUSTED;
            return _validate(this, certificate == null ? null : new X509Certificate(certificate), new X509Chain(chain), 0, result);
        }

        public void AuthenticateAsClient(string targetHost)
        {
            _inner.AuthenticateAsClient(targetHost);
        }

        public override bool CanRead { get { return _inner.CanRead; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return _inner.CanWrite; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { _inner.Flush(); }
        public override int Read(byte[] buffer, int offset, int count) { return _inner.Read(buffer, offset, count); }
        public override void Write(byte[] buffer, int offset, int count) { _inner.Write(buffer, offset, count); }
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state) { return _inner.BeginRead(buffer, offset, count, callback, state); }
        public override int EndRead(IAsyncResult asyncResult) { return _inner.EndRead(asyncResult); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
