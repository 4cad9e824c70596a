/*
 * Returns the simple name from a certificate's subject, not its issuer, and throws
 * NullReferenceException for a null certificate.
 */
namespace ObmeLia.Extensions;

using System;
using System.Security.Cryptography.X509Certificates;

public static class X509Certificate2Extensions
{
    public static string GetSubjectCommonName(this X509Certificate2 cert)
    {
        if (cert == null)
        {
            throw new NullReferenceException();
        }
        return cert.GetNameInfo(X509NameType.SimpleName, false);
    }
}
