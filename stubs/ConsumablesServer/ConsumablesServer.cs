// Stand-in for the consumables server, a licence server: it refuses every call. It answers each SOAP call of the
// consumables service with errorCode 1, unsigned, and writes a line for each call it gets: the operation and
// whether the call came signed. A GET (or HEAD) answers the device certificate that its settings name.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Security;

static class ConsumablesServer
{
    // Tells whether a message carries a valid signature
    class SignatureCheck : ReceiveSecurityFilter
    {
        public bool Signed;

        public SignatureCheck() : base("", false)
        {
        }

        public override void ValidateMessageSecurity(SoapEnvelope envelope, Security security)
        {
            Signed = security.Elements.OfType<MessageSignature>().Any();
        }
    }

    static void Main()
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(string.Format("http://localhost:{0}/", ConfigurationManager.AppSettings["Port"]));
        listener.Start();
        Console.WriteLine("listening on " + listener.Prefixes.First());
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            byte[] answer;
            if (context.Request.HttpMethod != "POST")
            {
                answer = File.ReadAllBytes(ConfigurationManager.AppSettings["CertificateFile"]);
            }
            else
            {
                SoapEnvelope envelope = new SoapEnvelope();
                envelope.Load(context.Request.InputStream);
                string operation = envelope.Body.FirstChild.LocalName.Replace("Request", "");
                string signed;
                try
                {
                    SignatureCheck check = new SignatureCheck();
                    check.ProcessMessage(envelope);
                    signed = check.Signed ? "signed" : "unsigned";
                }
                catch (SecurityFault)
                {
                    signed = "bad signature";
                }
                Console.WriteLine("{0} {1}", operation, signed);
                answer = Encoding.UTF8.GetBytes(string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                    "<soap:Body><{0}Response xmlns=\"http://telrotia.zenridor.it/consumables\"><errorCode>1</errorCode><errorText>refused</errorText>" +
                    "</{0}Response></soap:Body></soap:Envelope>", operation));
                context.Response.ContentType = "text/xml; charset=utf-8";
            }
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }
    }
}
