/*
 * XML-serializable identity record for XmlSerializer: a namespaced root holding identifier and
 * name strings, a nested organization unit and an address. Each public property maps to an element
 * of the same name.
 */
using System.Xml.Serialization;

namespace EkasaIdentity;

[XmlRoot("IdentityData", Namespace = "http://financnasprava.sk/ekasa/udaje/schema/v2")]
public class IdentityData
{
    public string Dic { get; set; }
    public string Ico { get; set; }
    public string IcDph { get; set; }
    public string CorporateBodyFullName { get; set; }
    /// <summary>
    /// The same PhysicalAddress type is also used inside OrganizationUnit, so both addresses share
    /// one shape.
    /// </summary>
    public OrganizationUnit OrganizationUnit { get; set; }
    public PhysicalAddress PhysicalAddress { get; set; }
}
public class OrganizationUnit
{
    public string OrganizationUnitName { get; set; }
    public PhysicalAddress PhysicalAddress { get; set; }
    public string CashRegisterCode { get; set; }
    public string CashRegisterType { get; set; }
}

public class PhysicalAddress
{
    public string Country { get; set; }
    public string Municipality { get; set; }
    public string StreetName { get; set; }
    public string BuildingNumber { get; set; }
    public string PropertyRegistrationNumber { get; set; }
    /// <summary>
    /// Holds only a postal code. As with the other reference properties, XmlSerializer omits the
    /// element when the property is null.
    /// </summary>
    public DeliveryAddress DeliveryAddress { get; set; }
}

public class DeliveryAddress
{
    public string PostalCode { get; set; }
}
