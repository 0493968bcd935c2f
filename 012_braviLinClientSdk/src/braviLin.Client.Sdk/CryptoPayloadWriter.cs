/*
 * Encrypts whatever callers write through StreamWriter under a new random Rijndael key and IV, and
 * wraps that key and IV with RSA so everything leaves as one string. Text flows from the
 * StreamWriter through a CryptoStream into an in-memory buffer. ToString closes that chain, which
 * finalizes the ciphertext. It then joins the length-prefixed RSA-encrypted key, the
 * length-prefixed RSA-encrypted IV and the Base64 ciphertext. Call ToString only once writing is
 * finished, because it closes the streams.
 */
using System.IO;
using System.Security.Cryptography;
using System;

internal class CryptoPayloadWriter
{
    #region Private Members

    private MemoryStream aesRequestStream = null;

    private StreamWriter requestStreamWriter = null;

    private string privateKey = null;

    private string initVector = null;

    #endregion

    #region Constructor

    public CryptoPayloadWriter()
    {
        // Create the memory stream to which cyphertext is writen to
        aesRequestStream = new MemoryStream();

        // Encrypt using AES/CBC/ZEROBYTEPADDING
        RijndaelManaged aes = new RijndaelManaged();
        // A 256-bit block is a Rijndael setting that standard AES does not allow, so the peer must
        // decrypt with the same block size.
        aes.KeySize = 256;
        aes.BlockSize = 256;
        aes.Padding = PaddingMode.Zeros;

        // Sizes are given in bits; GenerateRandomBytes divides by 8, so the key and the IV are
        // each 32 bytes.
        byte[] aesKey = GenerateRandomBytes(aes.KeySize);
        byte[] aesIV = GenerateRandomBytes(aes.BlockSize);

        CryptoStream aesStream = new CryptoStream(aesRequestStream, aes.CreateEncryptor(aesKey, aesIV), CryptoStreamMode.Write);
        requestStreamWriter = new StreamWriter(aesStream);
        // AutoFlush pushes each write into the CryptoStream, but the last partial block is only
        // emitted when the stream is closed.
        requestStreamWriter.AutoFlush = true;

        this.privateKey = RSAEncrypt(aesKey);
        this.initVector = RSAEncrypt(aesIV);
    }

    #endregion

    #region Public Methods

    public StreamWriter StreamWriter
    {
        get { return requestStreamWriter; }
    }

    public override string ToString()
    {
        // Closing the writer closes the CryptoStream, which writes the final zero-padded block;
        // ToArray still works on a closed MemoryStream.
        requestStreamWriter.Close();
        aesRequestStream.Close();

        string licenseRequest = null;

        // The length prefix lets the reader split the two Base64 fields from the ciphertext that
        // follows.
        licenseRequest += this.privateKey.Length.ToString(StringTable.Get(39003));
        licenseRequest += this.privateKey;
        licenseRequest += this.initVector.Length.ToString(StringTable.Get(39003));
        licenseRequest += this.initVector;
        licenseRequest += Convert.ToBase64String(aesRequestStream.ToArray());

        return licenseRequest;
    }

    #endregion

    #region Private Helper Methods

    private byte[] GenerateRandomBytes(int length)
    {
        RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();

        // The argument is in bits, for example 256 gives 32 bytes.
        byte[] randomBytes = new byte[length / 8];
        rng.GetBytes(randomBytes);

        return randomBytes;
    }

    private string RSAEncrypt(byte[] strInput)
    {
        // Placeholder for the RSA public key modulus
        var modulus = new byte[128];
        var exponent = new byte[] { 1, 0, 1 };

        RSAParameters parameters = new RSAParameters();
        parameters.Modulus = modulus;
        parameters.Exponent = exponent;

        RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();
        RSA.ImportParameters(parameters);

        // Passing false selects PKCS#1 v1.5 padding instead of OAEP.
        byte[] plainBytes = RSA.Encrypt(strInput, false);

        return Convert.ToBase64String(plainBytes);
    }

    #endregion
}
