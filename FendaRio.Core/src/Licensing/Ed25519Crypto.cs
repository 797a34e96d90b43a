/*
 * Creates, signs and verifies Ed25519 signatures through BouncyCastle, and builds a canonical JSON
 * form so that signer and verifier work on identical bytes. The Base64 helpers trim their input,
 * convert text as UTF-8 and hand off to the byte-array methods. The verify paths turn malformed
 * input into false instead of throwing. CanonicalJson rebuilds a JSON tree with object keys in
 * ordinal order, keeps array order as it is, and writes the result compactly. Two trees holding
 * the same members in a different key order therefore produce the same string.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace FendaRio.Core.Licensing;

/// <summary>
/// Cryptographie Ed25519 (BouncyCastle) — vérification par clé publique intégrée dans l'EXE.
/// </summary>
public static class Ed25519Crypto
{
    /// <summary>
    /// Returns both keys as Base64 of their raw 32-byte encodings; the private one is the form
    /// SignDetached expects.
    /// </summary>
    public static (string PublicKeyBase64, string PrivateKeyBase64) GenerateKeyPair()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        var priv = (Ed25519PrivateKeyParameters)pair.Private;
        var pub = (Ed25519PublicKeyParameters)pair.Public;
        return (Convert.ToBase64String(pub.GetEncoded()), Convert.ToBase64String(priv.GetEncoded()));
    }

    public static byte[] SignDetached(byte[] message, byte[] privateKey)
    {
        // Only a 32-byte raw private key is accepted; a wrong length throws, unlike the verify
        // path, which returns false.
        if (privateKey.Length != 32)
            throw new ArgumentException("Ed25519 private key must be 32 bytes.", nameof(privateKey));
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateKey, 0));
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    public static string SignDetachedBase64(string message, string privateKeyBase64)
    {
        var privateKey = Convert.FromBase64String(privateKeyBase64.Trim());
        var sig = SignDetached(Encoding.UTF8.GetBytes(message), privateKey);
        return Convert.ToBase64String(sig);
    }

    public static bool VerifyDetached(byte[] message, byte[] signature, byte[] publicKey)
    {
        // Wrong sizes return false before the library is called, since Ed25519 public keys are 32
        // bytes and signatures are 64.
        if (publicKey.Length != 32 || signature.Length != 64) return false;
        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch
        {
            // Any exception from the library counts as a failed verification, so callers only ever
            // see true or false.
            return false;
        }
    }

    public static bool VerifyDetachedBase64(string message, string signatureBase64, string publicKeyBase64)
    {
        try
        {
            // Invalid Base64 in either argument throws FormatException here, and the catch below
            // maps it to false.
            var sig = Convert.FromBase64String(signatureBase64.Trim());
            var pub = Convert.FromBase64String(publicKeyBase64.Trim());
            return VerifyDetached(Encoding.UTF8.GetBytes(message), sig, pub);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Tri ordinal récursif des clés — sérialisation déterministe.</summary>
    public static string CanonicalJson(JsonNode? node)
    {
        // Sorting works on deep clones, so the caller's node is left unchanged.
        var sorted = SortNode(node);
        var opts = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            WriteIndented = false
        };
        return sorted?.ToJsonString(opts) ?? "null";
    }

    /// <summary>
    /// Serialises with the license options first so property names match their attributed names
    /// before sorting.
    /// </summary>
    public static string CanonicalJsonFromObject<T>(T value) =>
        CanonicalJson(JsonSerializer.SerializeToNode(value, LicenseJsonOptions.Default));

    /// <summary>
    /// Objects get their keys re-inserted in ordinal order, arrays keep their element order with
    /// each element sorted, and scalars are cloned unchanged. Cloning is needed because a JsonNode
    /// can belong to only one parent.
    /// </summary>
    private static JsonNode? SortNode(JsonNode? node)
    {
        if (node == null) return null;
        if (node is JsonObject obj)
        {
            var sortedObj = new JsonObject();
            // Ordinal comparison keeps the order independent of culture; for example, "Zeta" sorts
            // before "alpha" because uppercase letters have lower code points.
            foreach (var kv in obj.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                sortedObj[kv.Key] = SortNode(kv.Value?.DeepClone());
            }
            return sortedObj;
        }
        if (node is JsonArray arr)
        {
            var sortedArr = new JsonArray();
            foreach (var item in arr)
            {
                sortedArr.Add(SortNode(item?.DeepClone()));
            }
            return sortedArr;
        }
        return node.DeepClone();
    }
}
