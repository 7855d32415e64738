// Replacement for the KSeF.Client library: the ECDSA-SHA256 signature method of XML signatures.
using System.Security.Cryptography;
using KSeF.Client.Api.Services;

namespace KSeF.Client.Extensions
{
    public static class CryptographyConfigInitializer
    {
        /// <summary>Registers Ecdsa256SignatureDescription for the ecdsa-sha256 XML signature method.</summary>
        public static void EnsureInitialized()
        {
            CryptoConfig.AddAlgorithm(typeof(Ecdsa256SignatureDescription), SignatureService.EcdsaSha256Url);
        }
    }

    /// <summary>ECDSA with SHA-256, the signature as r and s side by side, as XML signatures hold it.</summary>
    public class Ecdsa256SignatureDescription : SignatureDescription
    {
        public Ecdsa256SignatureDescription()
        {
            KeyAlgorithm = typeof(ECDsa).AssemblyQualifiedName;
            DigestAlgorithm = typeof(SHA256).AssemblyQualifiedName;
        }

        public override HashAlgorithm CreateDigest() => SHA256.Create();

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key) => new Signer { Key = (ECDsa)key };

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key) => new Verifier { Key = (ECDsa)key };

        private class Signer : AsymmetricSignatureFormatter
        {
            public ECDsa Key;
            public override void SetKey(AsymmetricAlgorithm key) => Key = (ECDsa)key;
            public override void SetHashAlgorithm(string strName) { }
            public override byte[] CreateSignature(byte[] rgbHash) => Key.SignHash(rgbHash);
        }

        private class Verifier : AsymmetricSignatureDeformatter
        {
            public ECDsa Key;
            public override void SetKey(AsymmetricAlgorithm key) => Key = (ECDsa)key;
            public override void SetHashAlgorithm(string strName) { }
            public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature) => Key.VerifyHash(rgbHash, rgbSignature);
        }
    }
}
