using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Wellato.SSO;


namespace Wellato.SSO
{
    /// <summary>
    /// The abstract class representing an external web site or enterprise component implementing the SSO service. 
    /// This class provides common methods that can be used to interface with the SSO service. Users should subclass 
    /// this class with their own components in order to use the SSO service. The subclass should be a thread-safe 
    /// singleton class that will be used for handling all calls to the SSO service.
    /// </summary>
    public abstract class BaseApp : IDisposable
    {
        /// <summary>
        /// Allows access to cryptographic services for signing tokens
        /// </summary>
        protected RSACryptoServiceProvider rsa;

        /// <summary>
        /// Allows access to SHA256 cryptographic services
        /// </summary>
        protected SHA256CryptoServiceProvider sha256;
        
        /// <summary>
        /// Holds the name of the key container for cryptographic operations
        /// </summary>
        protected string containerName;
        


        /// <summary>
        /// Must be overridden by the subclass
        /// </summary>
        public abstract string Id { get; }


        /// <summary>
        /// Get the public key for this application's keypair
        /// </summary>
        public string PublicKey
        {
            // ToXmlString(false) exports only the public part. Having no provider, or any export
            // failure, gives null.
            get
            {
                try
                {
                    return rsa == null ? null : rsa.ToXmlString(false);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Indicates whether the public and private key pair are available
        /// </summary>
        public bool PrivateKeyAvailable { get { return rsa != null && !rsa.PublicOnly; } }



        /// <summary>
        /// Protected constructor
        /// </summary>
        protected BaseApp()
        {
            // Without a container this provider holds a freshly generated key that is not stored
            // in any container.
            rsa = new RSACryptoServiceProvider();
            sha256 = new SHA256CryptoServiceProvider();
        }


        /// <summary>
        /// Protected constructor to accept the key container name
        /// </summary>
        /// <param name="keyContainerName"></param>
        protected BaseApp(string keyContainerName)
            : this()
        {
            containerName = keyContainerName;
            // A null or empty container name leaves rsa null. PrivateKeyAvailable is then false,
            // and GenerateSignature returns null.
            if (!string.IsNullOrEmpty(keyContainerName))
            {
                rsa.Dispose();
                rsa = InitializeProvider(keyContainerName);
            }
            else
            {
                rsa.Dispose();
                rsa = null;
            }
        }



        /// <summary>
        /// Generates a provider signature from the BaseApp class settings to be used to authenticate 
        /// an HTTP request to the SSO service. Calling this method will generate a new random nonce 
        /// value that will be unique to this signature.
        /// </summary>
        /// <returns>Provider Signature</returns>
        public Signature GenerateSignature()
        {
            string nonce;
            string Base64EncodedSignature = GenerateSignature(out nonce);

            // When there is no key, the result is null instead of a Signature with null fields.
            Signature signature = Base64EncodedSignature == null ? null : new Signature()
            {
                SigningId = Id,
                Base64EncodedNonce = nonce,
                Base64EncodedSignature = Base64EncodedSignature
            };

            return signature;
        }




        
        /// <summary>
        /// Generates a new signature and nonce pair and returns the signature data that can be used to authenticate
        /// access to the SSO service in either RESTful service calls and front-end interfaces. The nonce is an 
        /// output variable which contains the value that was used to sign the HTTP request.
        /// </summary>
        /// <param name="nonce">Out parameter containing the value that was used to sign the request</param>
        /// <returns>Digitally signed payload to send to the SSO service</returns>
        public string GenerateSignature(out string nonce)
        {
            string Base64EncodedSignature = null;
            nonce = null;

            // When rsa is null, both the signature and the nonce come back null.
            if (rsa != null)
            {
                // 16 random bytes give a 24-character base64 nonce that ends in "==".
                byte[] rnd = new byte[16];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(rnd);
                }

                nonce = Convert.ToBase64String(rnd);

                byte[] idBytes = System.Text.Encoding.UTF8.GetBytes(Id);
                // The signed data is the nonce bytes followed by the UTF-8 bytes of Id. For
                // example, Id "app1" gives 16 + 4 = 20 bytes. A verifier has to rebuild the same
                // order.
                byte[] combinedData = new byte[idBytes.Length + 16];

                Array.Copy(rnd, combinedData, rnd.Length);
                Array.Copy(idBytes, 0, combinedData, rnd.Length, idBytes.Length);

                // The hasher keeps state while it hashes, so callers sharing this instance take turns.
                byte[] hash;
                lock (sha256)
                    hash = sha256.ComputeHash(combinedData);
                // RSACryptoServiceProvider.SignHash uses PKCS#1 v1.5 padding. The OID tells it the
                // hash is SHA-256.
                byte[] signature = rsa.SignHash(hash, CryptoConfig.MapNameToOID("SHA256"));
                Base64EncodedSignature = Convert.ToBase64String(signature);
            }
            return Base64EncodedSignature;
        }



        /// <summary>
        /// Initializes the RSA cryptographic service provider for this instance using the specified key container name
        /// </summary>
        /// <param name="keyContainerName"></param>
        /// <returns></returns>
        private RSACryptoServiceProvider InitializeProvider(string keyContainerName)
        {
            RSACryptoServiceProvider provider = null;

            try
            {
                CspParameters csp = new CspParameters()
                {
                    KeyContainerName = keyContainerName,
                    Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey
                };
                provider = new RSACryptoServiceProvider(csp);

                // Exporting touches the key, so load failures are raised inside this try.
                provider.ToXmlString(false);
            }
            catch (Exception ex)
            {
                // The wrapper names the exception type and the container. The original error is
                // kept as the inner exception.
                throw new Exception(string.Format("The RSACryptoServiceProvider could not be initialized ({0}): {1}", ex.GetType().Name, keyContainerName), ex);
            }
            return provider;
        }



        /// <summary>
        /// Disposes of internal cryptographic resources
        /// </summary>
        public void Dispose()
        {
            // Fields are nulled, so a second Dispose does nothing. After disposal PublicKey gives
            // null and GenerateSignature gives null.
            if (sha256 != null)
            {
                sha256.Dispose();
                sha256 = null;
            }
            if (rsa != null)
            {
                rsa.Dispose();
                rsa = null;
            }
        }




    }  // class BaseApp




}  // namespace Wellato.SSO
