/*
 * XML-serializable authentication payload of three string elements under a fixed root namespace.
 */
using System.Xml.Serialization;

namespace EkasaAuth;

[XmlRoot("AuthData", Namespace = "http://financnasprava.sk/ekasa/udaje/schema/v2")]
public class AuthData
{
    public string KeyStoreType { get; set; }
    public string Data { get; set; }
    public string CertificateAlias { get; set; }
}
