/*
 * Defines two sets of named constants, for the Qlik on-premises authentication method and the
 * certificate format, each pairing a lowercase name with an integer.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

public sealed class QlikOnPremAuthMethod(string name, int value) : SmartEnum<QlikOnPremAuthMethod>(name, value)
{
    public static readonly QlikOnPremAuthMethod Certificate = new("certificate", 1);

    public static readonly QlikOnPremAuthMethod Windows = new("windows", 2);
}

public sealed class QlikOnPremCertificateFormat(string name, int value) : SmartEnum<QlikOnPremCertificateFormat>(name, value)
{
    /// <summary>
    /// Integer values are unique only within each type, so Pem and Certificate both use 1.
    /// </summary>
    public static readonly QlikOnPremCertificateFormat Pem = new("pem", 1);

    public static readonly QlikOnPremCertificateFormat Pfx = new("pfx", 2);
}
