// Stand-in for Microsoft WSE 3.0's message security (Microsoft.Web.Services3.Security): SendSecurityFilter writes
// a WS-Security header (timestamp, the X.509 tokens and an XML signature made with the token's private key over
// the body, the addressing headers and the timestamp); ReceiveSecurityFilter reads it back into a Security,
// checking each signature, that its signer is trusted and that it has not expired, and hands it to
// ValidateMessageSecurity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Web.Services.Protocols;
using System.Xml;
using Microsoft.Web.Services3.Security.Tokens;

namespace Microsoft.Web.Services3.Security
{
    public interface ISecurityElement
    {
    }

    [Flags]
    public enum SignatureOptions
    {
        IncludeNone = 0,
        IncludeAddressing = 1,
        IncludeTimestamp = 2,
        IncludeSoapBody = 4
    }

    public class MessageSignature : ISecurityElement
    {
        public MessageSignature(SecurityToken token)
        {
            SigningToken = token;
            SignatureOptions = SignatureOptions.IncludeAddressing | SignatureOptions.IncludeTimestamp | SignatureOptions.IncludeSoapBody;
        }

        public SecurityToken SigningToken { get; private set; }

        public SignatureOptions SignatureOptions { get; set; }
    }

    // Encryption is not part of this stand-in: nothing creates encrypted data
    public class EncryptedData : ISecurityElement
    {
    }

    public class Security
    {
        public List<SecurityToken> Tokens { get; } = new List<SecurityToken>();

        public List<ISecurityElement> Elements { get; } = new List<ISecurityElement>();
    }

    public class SecurityFault : SoapHeaderException
    {
        public SecurityFault(string message) : base(message, new XmlQualifiedName("InvalidSecurity", WsSecurity.Wsse))
        {
        }
    }

    public abstract class SendSecurityFilter : SoapFilter
    {
        protected SendSecurityFilter(string serviceActor, bool clientSide)
        {
        }

        public abstract void SecureMessage(SoapEnvelope envelope, Security security);

        public override SoapFilterResult ProcessMessage(SoapEnvelope envelope)
        {
            Security security = new Security();
            SecureMessage(envelope, security);

            XmlElement header = (XmlElement)envelope.Header.AppendChild(envelope.CreateElement("wsse", "Security", WsSecurity.Wsse));
            header.SetAttribute("mustUnderstand", SoapEnvelope.SoapNamespace, "1");
            XmlElement timestamp = (XmlElement)header.AppendChild(envelope.CreateElement("wsu", "Timestamp", WsSecurity.Wsu));
            timestamp.AppendChild(envelope.CreateElement("wsu", "Created", WsSecurity.Wsu)).InnerText = XmlConvert.ToString(DateTime.UtcNow, "yyyy-MM-ddTHH:mm:ssZ");
            timestamp.AppendChild(envelope.CreateElement("wsu", "Expires", WsSecurity.Wsu)).InnerText = XmlConvert.ToString(DateTime.UtcNow.AddMinutes(5), "yyyy-MM-ddTHH:mm:ssZ");

            foreach (X509SecurityToken token in security.Tokens.OfType<X509SecurityToken>())
            {
                XmlElement bst = (XmlElement)header.AppendChild(envelope.CreateElement("wsse", "BinarySecurityToken", WsSecurity.Wsse));
                bst.SetAttribute("ValueType", WsSecurity.X509v3);
                bst.InnerText = Convert.ToBase64String(token.Certificate.RawData);
                token.Id = WsSecurity.IdOf(bst);
            }

            foreach (MessageSignature signature in security.Elements.OfType<MessageSignature>())
            {
                X509SecurityToken token = (X509SecurityToken)signature.SigningToken;
                List<XmlElement> parts = new List<XmlElement>();
                if ((signature.SignatureOptions & SignatureOptions.IncludeSoapBody) != 0)
                    parts.Add(envelope.Body);
                if ((signature.SignatureOptions & SignatureOptions.IncludeTimestamp) != 0)
                    parts.Add(timestamp);
                if ((signature.SignatureOptions & SignatureOptions.IncludeAddressing) != 0)
                    parts.AddRange(envelope.Header.ChildNodes.OfType<XmlElement>().Where(e => e.NamespaceURI == SoapEnvelope.AddressingNamespace));

                WsSecurity signed = new WsSecurity(envelope) { SigningKey = token.Certificate.PrivateKey };
                signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
                foreach (XmlElement part in parts)
                {
                    Reference reference = new Reference("#" + WsSecurity.IdOf(part));
                    reference.AddTransform(new XmlDsigExcC14NTransform());
                    signed.AddReference(reference);
                }
                XmlElement tokenReference = envelope.CreateElement("wsse", "SecurityTokenReference", WsSecurity.Wsse);
                ((XmlElement)tokenReference.AppendChild(envelope.CreateElement("wsse", "Reference", WsSecurity.Wsse))).SetAttribute("URI", "#" + token.Id);
                signed.KeyInfo.AddClause(new KeyInfoNode(tokenReference));
                signed.ComputeSignature();
                header.AppendChild(envelope.ImportNode(signed.GetXml(), true));
            }
            return SoapFilterResult.Continue;
        }
    }

    public abstract class ReceiveSecurityFilter : SoapFilter
    {
        protected ReceiveSecurityFilter(string actor, bool clientSide)
        {
        }

        public abstract void ValidateMessageSecurity(SoapEnvelope envelope, Security security);

        public override SoapFilterResult ProcessMessage(SoapEnvelope envelope)
        {
            Security security = new Security();
            XmlElement header = envelope.Header["Security", WsSecurity.Wsse];
            if (header != null)
            {
                Dictionary<string, X509SecurityToken> tokens = new Dictionary<string, X509SecurityToken>();
                foreach (XmlElement bst in header.GetElementsByTagName("BinarySecurityToken", WsSecurity.Wsse))
                {
                    X509SecurityToken token = new X509SecurityToken(new X509Certificate2(Convert.FromBase64String(bst.InnerText))) { Id = WsSecurity.IdOf(bst) };
                    tokens[token.Id] = token;
                    security.Tokens.Add(token);
                }
                foreach (XmlElement element in header.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
                {
                    WsSecurity signed = new WsSecurity(envelope);
                    signed.LoadXml(element);
                    XmlElement tokenReference = (XmlElement)element.GetElementsByTagName("Reference", WsSecurity.Wsse)[0];
                    X509SecurityToken token;
                    if (tokenReference == null || !tokens.TryGetValue(tokenReference.GetAttribute("URI").TrimStart('#'), out token)
                        || !signed.CheckSignature(token.Certificate.PublicKey.Key))
                        throw new SecurityFault("The message signature is not valid");
                    X509Chain chain = new X509Chain();
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    if (!chain.Build(token.Certificate))
                        throw new SecurityFault("The signer's certificate is not trusted");

                    SignatureOptions covered = SignatureOptions.IncludeNone;
                    foreach (Reference reference in signed.SignedInfo.References)
                    {
                        XmlElement part = signed.GetIdElement(envelope, reference.Uri.TrimStart('#'));
                        if (part == envelope.Body) covered |= SignatureOptions.IncludeSoapBody;
                        else if (part.LocalName == "Timestamp" && part.NamespaceURI == WsSecurity.Wsu) covered |= SignatureOptions.IncludeTimestamp;
                        else if (part.NamespaceURI == SoapEnvelope.AddressingNamespace) covered |= SignatureOptions.IncludeAddressing;
                    }
                    security.Elements.Add(new MessageSignature(token) { SignatureOptions = covered });
                }
                XmlElement expires = (XmlElement)header.GetElementsByTagName("Expires", WsSecurity.Wsu)[0];
                if (expires != null && XmlConvert.ToDateTime(expires.InnerText, XmlDateTimeSerializationMode.Utc) < DateTime.UtcNow)
                    throw new SecurityFault("The message has expired");
            }
            ValidateMessageSecurity(envelope, security);
            return SoapFilterResult.Continue;
        }
    }

    // XML signature whose references name elements by their wsu:Id
    internal class WsSecurity : SignedXml
    {
        public const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        public const string Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        public const string X509v3 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";

        public WsSecurity(XmlDocument document) : base(document)
        {
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            foreach (XmlElement e in document.GetElementsByTagName("*"))
                if (e.GetAttribute("Id", Wsu) == idValue)
                    return e;
            return null;
        }

        // The element's wsu:Id, given one when it has none
        public static string IdOf(XmlElement element)
        {
            if (!element.HasAttribute("Id", Wsu))
                element.SetAttributeNode(element.OwnerDocument.CreateAttribute("wsu", "Id", Wsu)).Value = "Id-" + Guid.NewGuid();
            return element.GetAttribute("Id", Wsu);
        }
    }
}

namespace Microsoft.Web.Services3.Security.Tokens
{
    public abstract class SecurityToken
    {
        internal string Id { get; set; }
    }

    public class X509SecurityToken : SecurityToken
    {
        public X509SecurityToken(X509Certificate2 certificate)
        {
            Certificate = certificate;
        }

        public X509Certificate2 Certificate { get; private set; }
    }
}
