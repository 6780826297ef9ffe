/*
 * Accepts incoming SOAP messages only if they carry an X.509 signature covering addressing,
 * timestamp and body, and raises a SecurityFault otherwise.
 */
using Telrotia.Validation;

internal sealed class SignatureValidationFilter : global::Microsoft.Web.Services3.Security.ReceiveSecurityFilter {
    
    /// <summary>
    /// Set to true in the constructor and never changed in this class, so a missing signature
    /// always leads to a fault.
    /// </summary>
    private bool signatureRequired;
    
    public SignatureValidationFilter(global::Microsoft.Web.Services3.Design.SecurityPolicyAssertion policy) : 
            base(policy.ServiceActor, true) {
        this.signatureRequired = true;
    }
    
    public override global::Microsoft.Web.Services3.SoapFilterResult ProcessMessage(global::Microsoft.Web.Services3.SoapEnvelope envelope) {
        // The base processing runs first, so the security header is read before RemoveAll strips
        // every header element; the base result is returned unchanged.
        global::Microsoft.Web.Services3.SoapFilterResult result = base.ProcessMessage(envelope);
        envelope.Header.RemoveAll();
        return result;
    }
    
    public override void ValidateMessageSecurity(global::Microsoft.Web.Services3.SoapEnvelope envelope, global::Microsoft.Web.Services3.Security.Security security) {
        bool signed = false;
        if ((security != null)) {
            foreach (global::Microsoft.Web.Services3.Security.ISecurityElement element in security.Elements) {
                if ((element is global::Microsoft.Web.Services3.Security.MessageSignature)) {
                    global::Microsoft.Web.Services3.Security.MessageSignature signature = ((global::Microsoft.Web.Services3.Security.MessageSignature)(element));
                    // All three flags must be present: for example, a signature with only
                    // IncludeSoapBody and IncludeTimestamp masks to those two, which differs from
                    // requiredOptions, so it is not counted.
                    global::Microsoft.Web.Services3.Security.SignatureOptions requiredOptions =
                        global::Microsoft.Web.Services3.Security.SignatureOptions.IncludeAddressing
                        | global::Microsoft.Web.Services3.Security.SignatureOptions.IncludeTimestamp
                        | global::Microsoft.Web.Services3.Security.SignatureOptions.IncludeSoapBody;
                    if (((signature.SignatureOptions & requiredOptions) 
                                == requiredOptions)) {
                        // One qualifying signature among the elements is enough to mark the
                        // message signed.
                        if ((signature.SigningToken is global::Microsoft.Web.Services3.Security.Tokens.X509SecurityToken)) {
                            signed = true;
                        }
                    }
                }
            }
        }
        if ((signed == false)) {
            if ((this.signatureRequired == true)) {
                // Also reached when security is null, because signed stays false.
                throw new global::Microsoft.Web.Services3.Security.SecurityFault(StringDecoder.Decode(-1984859653));
            }
        }
    }
}
