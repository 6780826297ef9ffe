// Stand-in for Microsoft WSE 3.0 (Microsoft.Web.Services3), which no registry serves here: the members that
// CertificateSigningFilter, SignatureValidationFilter and the consumables server proxy use.
// WebServicesClientProtocol adds the WS-Addressing headers to the outgoing SOAP envelope and runs its policy's
// client output filters on it, then runs the client input filters on the answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;
using Microsoft.Web.Services3.Design;

namespace Microsoft.Web.Services3
{
    public class SoapEnvelope : XmlDocument
    {
        internal const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        internal const string AddressingNamespace = "http://schemas.xmlsoap.org/ws/2004/08/addressing";

        public SoapEnvelope()
        {
            PreserveWhitespace = true;
        }

        public XmlElement Body
        {
            get { return DocumentElement["Body", SoapNamespace]; }
        }

        // The soap:Header element, made before the body when the envelope has none
        public XmlElement Header
        {
            get
            {
                XmlElement header = DocumentElement["Header", SoapNamespace];
                if (header == null)
                    header = (XmlElement)DocumentElement.InsertBefore(CreateElement("soap", "Header", SoapNamespace), Body);
                return header;
            }
        }

        internal static SoapEnvelope Read(byte[] message)
        {
            SoapEnvelope envelope = new SoapEnvelope();
            envelope.Load(new MemoryStream(message));
            return envelope;
        }

        internal byte[] ToBytes()
        {
            MemoryStream ms = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                WriteTo(writer);
            return ms.ToArray();
        }
    }

    public enum SoapFilterResult
    {
        Continue,
        Stop
    }

    public abstract class SoapFilter
    {
        public abstract SoapFilterResult ProcessMessage(SoapEnvelope envelope);
    }

    public class WebServicesClientProtocol : SoapHttpClientProtocol
    {
        private Policy policy = new Policy();

        public void SetPolicy(Policy policy)
        {
            this.policy = policy;
        }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            return new SoapWebRequest(base.GetWebRequest(uri), this);
        }

        internal byte[] FilterOutput(byte[] message, string action)
        {
            SoapEnvelope envelope = SoapEnvelope.Read(message);
            string[,] addressing = { { "Action", (action ?? "").Trim('"') }, { "MessageID", "urn:uuid:" + Guid.NewGuid() }, { "To", Url } };
            for (int i = 0; i < addressing.GetLength(0); i++)
                envelope.Header.AppendChild(envelope.CreateElement("wsa", addressing[i, 0], SoapEnvelope.AddressingNamespace)).InnerText = addressing[i, 1];
            foreach (PolicyAssertion assertion in policy.Assertions)
                assertion.CreateClientOutputFilter(new FilterCreationContext())?.ProcessMessage(envelope);
            return envelope.ToBytes();
        }

        internal byte[] FilterInput(byte[] message)
        {
            SoapEnvelope envelope = SoapEnvelope.Read(message);
            foreach (PolicyAssertion assertion in policy.Assertions)
                assertion.CreateClientInputFilter(new FilterCreationContext())?.ProcessMessage(envelope);
            return envelope.ToBytes();
        }
    }

    // Keeps the request that the SOAP client writes, and sends it through the output filters when the answer is asked for
    internal class SoapWebRequest : WebRequest
    {
        private readonly WebRequest inner;
        private readonly WebServicesClientProtocol protocol;
        private readonly MemoryStream body = new MemoryStream();

        public SoapWebRequest(WebRequest inner, WebServicesClientProtocol protocol)
        {
            this.inner = inner;
            this.protocol = protocol;
        }

        public override string Method { get { return inner.Method; } set { inner.Method = value; } }
        public override WebHeaderCollection Headers { get { return inner.Headers; } set { inner.Headers = value; } }
        public override string ContentType { get { return inner.ContentType; } set { inner.ContentType = value; } }

        public override Stream GetRequestStream()
        {
            return body;
        }

        public override WebResponse GetResponse()
        {
            byte[] message = protocol.FilterOutput(body.ToArray(), Headers["SOAPAction"]);
            inner.ContentLength = message.Length;
            using (Stream s = inner.GetRequestStream())
                s.Write(message, 0, message.Length);
            WebResponse response;
            try
            {
                response = inner.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = e.Response;
            }
            using (response)
            {
                MemoryStream answer = new MemoryStream();
                response.GetResponseStream().CopyTo(answer);
                return new SoapWebResponse(protocol.FilterInput(answer.ToArray()), response.ContentType, response.Headers);
            }
        }
    }

    internal class SoapWebResponse : WebResponse
    {
        private readonly byte[] message;
        private readonly string contentType;
        private readonly WebHeaderCollection headers;

        public SoapWebResponse(byte[] message, string contentType, WebHeaderCollection headers)
        {
            this.message = message;
            this.contentType = contentType;
            this.headers = headers;
        }

        public override string ContentType { get { return contentType; } set { } }
        public override long ContentLength { get { return message.Length; } set { } }
        public override WebHeaderCollection Headers { get { return headers; } }

        public override Stream GetResponseStream()
        {
            return new MemoryStream(message);
        }

        public override void Close()
        {
        }
    }
}

namespace Microsoft.Web.Services3.Design
{
    public class Policy
    {
        public List<PolicyAssertion> Assertions { get; } = new List<PolicyAssertion>();
    }

    // What a filter is created for; the filters of this stand-in need nothing of it
    public class FilterCreationContext
    {
    }

    public abstract class PolicyAssertion
    {
        public abstract SoapFilter CreateClientInputFilter(FilterCreationContext context);
        public abstract SoapFilter CreateClientOutputFilter(FilterCreationContext context);
    }

    public abstract class SecurityPolicyAssertion : PolicyAssertion
    {
        public string ServiceActor { get; set; } = "";
    }
}
