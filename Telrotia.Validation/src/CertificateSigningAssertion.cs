using global::Microsoft.Web.Services3;
using global::Microsoft.Web.Services3.Design;

// Policy of the consumables service client: each request is signed with the device's certificate
// (CertificateSigningFilter) and each answer must come signed (SignatureValidationFilter).
internal sealed class CertificateSigningAssertion : SecurityPolicyAssertion {

    public override SoapFilter CreateClientOutputFilter(FilterCreationContext context) {
        return new CertificateSigningFilter(this);
    }

    public override SoapFilter CreateClientInputFilter(FilterCreationContext context) {
        return new SignatureValidationFilter(this);
    }
}
