namespace FendaRio.Core.Licensing;

/// <summary>
/// Embedded vendor public key (Base64).
/// </summary>
public static class VendorPublicKey
{
    /// <summary>
    /// This is Base64 text that decodes to 32 bytes; the string is 44 characters with one padding
    /// sign.
    /// </summary>
    public const string EmbeddedBase64 = "bipPXRkb8QHWH9MMoIlSCpVDnN+OH3afpw/3WJmp/rQ=";
}
