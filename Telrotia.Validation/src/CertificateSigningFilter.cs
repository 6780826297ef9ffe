/*
 * Signs outgoing SOAP messages with an X.509 certificate that is downloaded over the network and
 * joined to a device private key. The certificate is static, so every filter instance shares it,
 * and certificateLock guards it. SecureMessage first checks the cached certificate and rebuilds it
 * when it is empty. It then builds a token and signature for this instance and adds them to the
 * message's security header. ResetCertificateCache clears the shared certificate, but no more than
 * once per minute.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Telrotia.Validation;

internal sealed class CertificateSigningFilter : global::Microsoft.Web.Services3.Security.SendSecurityFilter {
    
    private global::Microsoft.Web.Services3.Security.Tokens.X509SecurityToken signingToken;
    
    private global::Microsoft.Web.Services3.Security.MessageSignature signature;
    
    private global::Microsoft.Web.Services3.Security.EncryptedData encryptedData;
    
    public CertificateSigningFilter(global::Microsoft.Web.Services3.Design.SecurityPolicyAssertion policy) : 
            base(policy.ServiceActor, true) {
    }
    
    /// <summary>
    /// Shared by all instances; null means the next SecureMessage call must download the
    /// certificate and attach the key again.
    /// </summary>
    private static System.Security.Cryptography.X509Certificates.X509Certificate2 certificate = null;

    private static object certificateLock = new object();

    /// <summary>
    /// Starts far in the past, so the first ResetCertificateCache call passes the one-minute check.
    /// </summary>
    private static DateTime lastReset = new DateTime(1970, 1, 1);

    private string GetPrivateKeyXml()
    {
        return AppState.GetInstance().DevicePrivateKeyXml();
    }
    
    /// <summary>
    /// Clears the certificate only if more than one minute has passed since the last clear, so a
    /// second call within that minute leaves the current certificate cached; SecureMessage calls it
    /// while holding certificateLock.
    /// </summary>
    public static void ResetCertificateCache()
    {
        if ((DateTime.Now - lastReset).TotalMinutes > 1)
        {
            certificate = null;
            lastReset = DateTime.Now;
        }
    }
    
    public override void SecureMessage(global::Microsoft.Web.Services3.SoapEnvelope envelope, global::Microsoft.Web.Services3.Security.Security security) {
        lock (certificateLock)
        {
            if (certificate != null)
            {
                // A certificate that fails chain verification or whose NotAfter has passed
                // triggers a reset, subject to the one-minute throttle.
                if (!certificate.Verify() || certificate.NotAfter < DateTime.Now)
                {
                    ResetCertificateCache();
                }
            }

            if (certificate == null)
            {
                // Adds TLS 1.2 to the enabled protocols for the download below and leaves the
                // others set.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                System.Security.Cryptography.RSACryptoServiceProvider rsa =
                    new System.Security.Cryptography.RSACryptoServiceProvider();
                // Loads the RSA key, including its private parts, from the XML that AppState
                // supplies.
                rsa.FromXmlString(GetPrivateKeyXml());

                WebClient client = new WebClient();
                Byte[] rawCert = client.DownloadData(StringDecoder.Decode(-1984859723));
                certificate = new X509Certificate2(rawCert);
                // CopyWithPrivateKey returns a new certificate joined to the key; the downloaded
                // one holds only the public key, so signing needs this copy.
                certificate = certificate.CopyWithPrivateKey(rsa);
            }

            // The token and signature are kept per instance and are built only once, from
            // whichever certificate is cached at that moment.
            if (signingToken == null && certificate != null)
            {
                signingToken = new global::Microsoft.Web.Services3.Security.Tokens.X509SecurityToken(certificate);
            }

            if (signature == null && signingToken != null)
            {
                signature = new global::Microsoft.Web.Services3.Security.MessageSignature(signingToken);
            }

            if (signingToken != null)
            {
                // The token is added to the header only when at least one element that refers to
                // it is added too.
                if (signature != null || encryptedData != null)
                {
                    security.Tokens.Add(signingToken);
                    if (signature != null)
                    {
                        security.Elements.Add(signature);
                    }
                    if (encryptedData != null)
                    {
                        security.Elements.Add(encryptedData);
                    }
                }
            }
        }
    }
}
