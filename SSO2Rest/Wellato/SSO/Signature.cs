/*
 * Signature that a provider sends to prove its identity; CSSOAuth writes its three parts into the
 * CSSO Authorization header.
 */
using System.Runtime.Serialization;


namespace Wellato.SSO
{    
    [DataContract]
    public class Signature
    {   
        [DataMember]
        public virtual string SigningId { get; set; }

        /// <summary>
        /// Base64 of 16 random bytes; those bytes, followed by the UTF-8 SigningId, are
        /// SHA256-hashed and RSA-signed.
        /// </summary>
        [DataMember]
        public virtual string Base64EncodedNonce { get; set; }

        [DataMember]
        public virtual string Base64EncodedSignature { get; set; }


    } // Signature class


}  // namespace Wellato.SSO
