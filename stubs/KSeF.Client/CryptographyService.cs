// Replacement for the KSeF.Client library: the encryption of invoices for KSeF sessions.
using System.Net.Http.Json;
using System.Security.Cryptography;
using KSeF.Client.Clients;
using KSeF.Client.Core.Interfaces.Services;
using KSeF.Client.Core.Models;

namespace KSeF.Client.Api.Services
{
    public enum CryptographyServiceWarmupMode
    {
        /// <summary>The host's start waits for the KSeF public key.</summary>
        Eager,
        /// <summary>The host's start fetches the key without waiting; a failure is left to later calls.</summary>
        NonBlocking
    }

    public class CryptographyService : ICryptographyService
    {
        private readonly KSeFClient client;
        private RSA publicKey;

        public CryptographyService(KSeFClient client)
        {
            this.client = client;
        }

        /// <summary>Fetches KSeF's public key, which wraps the session's symmetric key.</summary>
        public async Task WarmupAsync(CancellationToken cancellationToken = default)
        {
            var response = await client.CallAsync<PublicKeyResponse>(HttpMethod.Get, "v2/security/public-key", null, null, cancellationToken);
            var rsa = RSA.Create();
            rsa.ImportFromPem(response.PublicKeyPem);
            publicKey = rsa;
        }

        /// <summary>A fresh AES-256 key and IV, the key wrapped with RSA-OAEP (SHA-256) under KSeF's public key.</summary>
        public EncryptionData GetEncryptionData()
        {
            if (publicKey == null) WarmupAsync().GetAwaiter().GetResult();
            byte[] key = RandomNumberGenerator.GetBytes(32);
            byte[] iv = RandomNumberGenerator.GetBytes(16);
            return new EncryptionData
            {
                CipherKey = key,
                CipherIv = iv,
                EncryptionInfo = new EncryptionInfo
                {
                    EncryptedSymmetricKey = Convert.ToBase64String(publicKey.Encrypt(key, RSAEncryptionPadding.OaepSHA256)),
                    InitializationVector = Convert.ToBase64String(iv)
                }
            };
        }

        public byte[] EncryptBytesWithAES256(byte[] content, byte[] key, byte[] iv)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            return aes.EncryptCbc(content, iv, PaddingMode.PKCS7);
        }

        public byte[] DecryptBytesWithAES256(byte[] content, byte[] key, byte[] iv)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            return aes.DecryptCbc(content, iv, PaddingMode.PKCS7);
        }

        public FileMetadata GetMetaData(byte[] content) => new FileMetadata { HashSHA = Convert.ToBase64String(SHA256.HashData(content)), FileSize = content.Length };

        private class PublicKeyResponse
        {
            public string PublicKeyPem { get; set; }
        }
    }
}
