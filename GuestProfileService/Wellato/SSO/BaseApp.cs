using System;
using System.Security.Cryptography;
using System.Text;

namespace Wellato.SSO
{
    /// <summary>
    /// Abstract consumer application class used to create the authentication signature
    /// </summary>
    public abstract class BaseApp
    {
        protected RSACryptoServiceProvider rsa;
        protected SHA256CryptoServiceProvider sha256;

        /// <summary>
        /// Public key for the consumer application
        /// </summary>
        public string PublicKey
        {
            // Only the public parameters are exported.
            get { return rsa == null ? null : rsa.ToXmlString(false); }
        }

        /// <summary>
        /// Indicates if a private key is available (i.e. not a public key only)
        /// </summary>
        public bool PrivateKeyAvailable
        {
            get { return rsa != null && !rsa.PublicOnly; }
        }

        /// <summary>
        /// Consumer application identifier
        /// </summary>
        public abstract string Id { get; }

        /// <summary>
        /// Constructor for a consunmer application
        /// </summary>
        protected BaseApp()
        {
            // Without a container name the provider holds its own new key pair, so each instance
            // signs with a different key.
            rsa = new RSACryptoServiceProvider();
            sha256 = new SHA256CryptoServiceProvider();
        }

        /// <summary>
        /// Constructor for a consunmer application
        /// </summary>
        /// <param name="keyContainerName">Key container to use</param>
        protected BaseApp(string keyContainerName)
            : this()
        {
            // This replaces the provider made by this().
            rsa = InitializeProvider(keyContainerName);
        }

        /// <summary>
        /// Generates a new signature using this application's private key.
        /// </summary>
        /// <returns>A new Signature instance with the SigningId, Base64EncodedSignature, and Base64EncodedNonce fields set.</returns>
        public Signature GenerateSignature()
        {
            string nonce;
            string sig = GenerateSignature(out nonce);
            Signature signature = new Signature { SigningId = Id, Base64EncodedNonce = nonce, Base64EncodedSignature = sig };
            return signature;
        }

        /// <summary>
        /// Generates a new signature using this application's private key.
        /// </summary>
        /// <param name="nonce">Resulting Nonce (encryption salt)</param>
        /// <returns>A Base64-encoded strig containing the result of the signature</returns>
        public string GenerateSignature(out string nonce)
        {
            //Generate the nonce (salt)
            byte[] saltBytes = new byte[16];
            using (RandomNumberGenerator rand = RandomNumberGenerator.Create())
            {
                rand.GetBytes(saltBytes);
            }
            // 16 random bytes encode to a 24-character Base64 nonce ending in "==".
            nonce = Convert.ToBase64String(saltBytes);

            //Get nounce bytes
            byte[] nonceBytes = saltBytes;

            //Get the appid bytes
            byte[] appIdBytes = Encoding.UTF8.GetBytes(Id);

            //Concatenate the nonce bytes with the appid bytes
            byte[] message = new byte[appIdBytes.Length + nonceBytes.Length];
            // The message is the nonce bytes followed by the UTF-8 app id, and a verifier must
            // rebuild it in that order. For Id "ab" it is 18 bytes: 16 nonce bytes, then 0x61,
            // 0x62.
            Array.Copy(nonceBytes, message, nonceBytes.Length);
            Array.Copy(appIdBytes, 0, message, nonceBytes.Length, appIdBytes.Length);

            //Hash the result
            byte[] hash = sha256.ComputeHash(message);

            //Generate the signature using the hashed value
            byte[] sigBytes = rsa.SignHash(hash, CryptoConfig.MapNameToOID("SHA256"));
            string sig = Convert.ToBase64String(sigBytes);
            return sig;
        }

        /// <summary>
        /// Initializes a new RSACryptoServiceProvider
        /// </summary>
        /// <param name="keyContainerName">Key container to use</param>
        /// <returns>The initialized provider</returns>
        private RSACryptoServiceProvider InitializeProvider(string keyContainerName)
        {
            RSACryptoServiceProvider rsa = null;
            try
            {
                CspParameters cspParams = new CspParameters();
                cspParams.KeyContainerName = keyContainerName;
                // UseExistingKey makes construction fail, rather than create a key, when the
                // container is empty. The container is looked up in the machine store.
                cspParams.Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey;
                rsa = new RSACryptoServiceProvider(cspParams);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("The RSACryptoServiceProvider could not be initialized ({0}): {1}", ex.GetType().Name, keyContainerName), ex);
            }
            return rsa;
        }
    }
}
