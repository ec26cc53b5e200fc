using System.Security.Cryptography;
using System.Text;

namespace TorbeNor.Services;

/// <summary>
/// Cryptobox hybride : Alice chiffre avec la clef publique de Bob, Bob dechiffre
/// avec sa clef privee.
///
/// Primitives : RSA-OAEP-SHA256 pour l'envoi de la cle de session + AES-256-GCM
/// pour le payload.
/// </summary>
public static class CryptoBox
{
    /// <summary>
    /// Chiffre <paramref name="plaintext"/> pour un destinataire dont on connait
    /// la clef publique. Le blob resultat est base64 : RSA_envelope.AES_nonce.AES_tag.AES_ciphertext
    /// </summary>
    public static string Encrypt(string plaintext, string publicKeyXml)
    {
        // 1. Session key (AES-256) + nonce
        using var aes = Aes.Create();
        aes.KeySize = 256;
        aes.GenerateKey();
        // The GCM nonce is 12 bytes and fresh for every message; since each message also gets its
        // own session key, nonce reuse under one key never occurs here.
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var plainBytes = Encoding.UTF8.GetBytes(plaintext);
        var cipher = new byte[plainBytes.Length];
        // The tag is 16 bytes; Decrypt takes its tag size from the received tag length, so both
        // sides must agree on this size.
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        using (var gcm = new AesGcm(aes.Key, tag.Length))
            gcm.Encrypt(nonce, plainBytes, cipher, tag);

        // 2. Session key encryptee par la clef publique RSA du destinataire
        using var rsa = RSA.Create();
        rsa.FromXmlString(publicKeyXml);
        // OAEP-SHA256 must match the padding in Decrypt, or unwrapping the session key fails and
        // Decrypt returns null.
        var envelope = rsa.Encrypt(aes.Key, RSAEncryptionPadding.OaepSHA256);

        // 3. Pack en base64 : envelope.nonce.tag.cipher
        return string.Join('.', new[]
        {
            Convert.ToBase64String(envelope),
            Convert.ToBase64String(nonce),
            Convert.ToBase64String(tag),
            Convert.ToBase64String(cipher),
        });
    }

    /// <summary>
    /// Dechiffre un blob produit par <see cref="Encrypt"/> avec ta clef privee.
    /// Retourne null si le blob est corrompu ou la cle privee ne correspond pas.
    /// </summary>
    public static string? Decrypt(string blob, string privateKeyXml)
    {
        try
        {
            // Base64 never contains '.', so splitting on it yields exactly the four packed fields
            // for a well-formed blob.
            var parts = blob.Trim().Split('.');
            if (parts.Length != 4) return null;
            var envelope = Convert.FromBase64String(parts[0]);
            var nonce    = Convert.FromBase64String(parts[1]);
            var tag      = Convert.FromBase64String(parts[2]);
            var cipher   = Convert.FromBase64String(parts[3]);

            // 1. Recupere la session key via clef privee RSA
            using var rsa = RSA.Create();
            rsa.FromXmlString(privateKeyXml);
            var sessionKey = rsa.Decrypt(envelope, RSAEncryptionPadding.OaepSHA256);

            // 2. Dechiffre le payload AES-GCM
            var plainBytes = new byte[cipher.Length];
            using var gcm = new AesGcm(sessionKey, tag.Length);
            // Throws when the tag does not verify, so tampered or misrouted blobs end in the catch
            // below and never yield partial plaintext.
            gcm.Decrypt(nonce, cipher, tag, plainBytes);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch
        {
            // Bad base64, a wrong key, a bad key XML or a failed tag check all collapse to null
            // here.
            return null;
        }
    }
}
