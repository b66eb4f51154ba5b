using System.Security.Cryptography.X509Certificates;

namespace eeszt
{
    /// <summary>
    /// One stored SAML ticket: the assertion XML, the certificate it was issued with and the
    /// samlId the practice software names it by.
    /// </summary>
    public class samls
    {
        public int samlId;
        public string saml;
        public X509Certificate2 privateCert;
    }
}
