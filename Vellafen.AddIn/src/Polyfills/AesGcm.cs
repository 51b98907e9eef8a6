// net48 has no AesGcm: this stands in for System.Security.Cryptography.AesGcm with the members the
// add-in calls, over the GCM mode of the BouncyCastle.Cryptography package.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

/// <summary>
/// Every Encrypt and Decrypt call builds a fresh GcmBlockCipher from the stored key, so calls share
/// no cipher state; the nonce and associated data are copied into arrays for each call.
/// </summary>
internal sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagBytes;

    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (key.Length is not (16 or 24 or 32))
            throw new CryptographicException("The key is not a valid AES key size.");
        // Tag sizes of 12 to 16 bytes are accepted; the cipher receives the size in bits, so 16
        // becomes 128.
        if (tagSizeInBytes is < 12 or > 16)
            throw new ArgumentException("The tag size is not supported.", nameof(tagSizeInBytes));
        // The key is copied, so later changes to the caller's array do not reach this instance,
        // and Dispose clears only the copy.
        _key = (byte[])key.Clone();
        _tagBytes = tagSizeInBytes;
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag,
        ReadOnlySpan<byte> associatedData = default)
    {
        if (tag.Length != _tagBytes || ciphertext.Length != plaintext.Length)
            throw new ArgumentException("The ciphertext or tag length does not match.");
        var cipher = Cipher(true, nonce, associatedData);
        // The cipher writes the ciphertext and then the tag into one buffer. For a 20-byte
        // plaintext and a 16-byte tag, the buffer is 36 bytes, split into bytes 0 to 19 and 20 to
        // 35.
        var output = new byte[plaintext.Length + _tagBytes];
        var written = cipher.ProcessBytes(plaintext.ToArray(), 0, plaintext.Length, output, 0);
        cipher.DoFinal(output, written);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length, _tagBytes).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext,
        ReadOnlySpan<byte> associatedData = default)
    {
        if (tag.Length != _tagBytes || plaintext.Length != ciphertext.Length)
            throw new ArgumentException("The plaintext or tag length does not match.");
        var cipher = Cipher(false, nonce, associatedData);
        // Decryption takes the tag appended to the ciphertext, the same layout Encrypt produces.
        var input = new byte[ciphertext.Length + _tagBytes];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        // Output stays in a private buffer until DoFinal has checked the tag, so the caller's span
        // is written only on success.
        var output = new byte[ciphertext.Length];
        try
        {
            var written = cipher.ProcessBytes(input, 0, input.Length, output, 0);
            cipher.DoFinal(output, written);
        }
        catch (InvalidCipherTextException ex)
        {
            // Nothing of an input that fails its tag is handed back.
            plaintext.Clear();
            throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", ex);
        }

        output.CopyTo(plaintext);
    }

    private GcmBlockCipher Cipher(bool encrypt, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> associatedData)
    {
        var cipher = new GcmBlockCipher(new AesEngine());
        cipher.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagBytes * 8, nonce.ToArray(), associatedData.ToArray()));
        return cipher;
    }

    /// <summary>
    /// Zeroes the private key copy.
    /// </summary>
    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}
