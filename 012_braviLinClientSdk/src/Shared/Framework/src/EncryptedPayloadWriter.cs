/*
 * Encrypts text written through a StreamWriter with a fresh random AES key and IV, and encrypts
 * that key and IV with an RSA public key. The constructor builds the whole chain: random key and
 * IV, a CryptoStream over an in-memory buffer, an auto-flushing writer on top, and the
 * RSA-encrypted Base64 key and IV. Callers write through StreamWriter, then call ToString once,
 * which closes the writer and joins key, IV and ciphertext into one string.
 */
using System;
using System.Linq;
using System.Text;

/// <summary>
/// Payload writer with hybrid (AES + RSA) encryption
/// </summary>
internal class EncryptedPayloadWriter
{
    /// <summary>
    /// Holds the AES ciphertext; ToArray still works after it is closed, which ToString relies on.
    /// </summary>
    private System.IO.MemoryStream EncryptedBuffer = null;
    private System.IO.StreamWriter EncryptedWriter = null;
    private string EncryptedSymmetricKey = null;
    private string EncryptedSymmetricIV = null;

    public EncryptedPayloadWriter()
    {
        this.EncryptedBuffer = new System.IO.MemoryStream();

        var SymmetricKey = System.Security.Cryptography.Aes.Create();
        SymmetricKey.KeySize = 256;
        SymmetricKey.BlockSize = 128;
        SymmetricKey.Padding = System.Security.Cryptography.PaddingMode.Zeros;

        // GetRandomBytes takes a size in bits, so 256 gives a 32-byte key and 128 a 16-byte IV.
        var EncryptorKey = this.GetRandomBytes(SymmetricKey.KeySize);
        var EncryptorIV = this.GetRandomBytes(SymmetricKey.BlockSize);

        var EncryptorTransformer = new System.Security.Cryptography.CryptoStream(this.EncryptedBuffer, SymmetricKey.CreateEncryptor(EncryptorKey, EncryptorIV), System.Security.Cryptography.CryptoStreamMode.Write);
        this.EncryptedWriter = new System.IO.StreamWriter(EncryptorTransformer);
        // AutoFlush pushes each write into the CryptoStream, but the final block only reaches the
        // buffer when the stream is closed in ToString.
        this.EncryptedWriter.AutoFlush = true;

        this.EncryptedSymmetricKey = this.RSAEncrypt(EncryptorKey);
        this.EncryptedSymmetricIV = this.RSAEncrypt(EncryptorIV);
    }

    public System.IO.StreamWriter StreamWriter
    {
        get
        {
            return this.EncryptedWriter;
        }
    }

    /// <summary>
    /// Convert security payload to string
    /// </summary>
    public override string ToString()
    {
        // Closing the writer closes the CryptoStream, which writes the last padded block; this
        // must happen before the buffer is read.
        this.EncryptedWriter.Close();
        this.EncryptedBuffer.Close();

        string ret = "";

        // Key and IV each get a length prefix so a reader can split them off.
        ret += this.EncryptedSymmetricKey.Length.ToString(StringTable.Get(38953));
        ret += this.EncryptedSymmetricKey;

        ret += this.EncryptedSymmetricIV.Length.ToString(StringTable.Get(38953));
        ret += this.EncryptedSymmetricIV;

        // The ciphertext comes last and takes the rest of the string, so it needs no prefix.
        ret += System.Convert.ToBase64String(this.EncryptedBuffer.ToArray());

        return ret;
    }

    /// <summary>
    /// Get random data
    /// </summary>
    private byte[] GetRandomBytes(int Length)
    {
        var RNGTrasformer = new System.Security.Cryptography.RNGCryptoServiceProvider();

        byte[] RNGBytes = new byte[Length / 8];
        RNGTrasformer.GetBytes(RNGBytes);

        return RNGBytes;
    }

    /// <summary>
    /// Encrypt data
    /// </summary>
    private string RSAEncrypt(byte[] Source)
    {
        // RSA parameters
        byte[] RSAParametersModulus = new byte[128]; // placeholder: server RSA public key modulus
        // Big-endian bytes of the exponent 65537.
        byte[] RSAParametersExponent = new byte[] { 1, 0, 1 };

        if (RSAParametersModulus.All(b => b == 0)) return string.Empty; // no server key: the key is not written

        System.Security.Cryptography.RSAParameters RSAParameters = new System.Security.Cryptography.RSAParameters();
        RSAParameters.Modulus = RSAParametersModulus;
        RSAParameters.Exponent = RSAParametersExponent;

        var RSATransformer = new System.Security.Cryptography.RSACryptoServiceProvider();
        RSATransformer.ImportParameters(RSAParameters);

        // false selects PKCS#1 v1.5 padding.
        byte[] RSABytes = RSATransformer.Encrypt(Source, false);
        var RSAString = System.Convert.ToBase64String(RSABytes);

        return RSAString;
    }
}
