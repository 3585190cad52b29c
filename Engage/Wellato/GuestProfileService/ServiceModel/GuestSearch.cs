/*
 * Declares the /v1/Search request, which carries the same search fields as the path-based guest
 * routes plus the SigningId, Base64Nonce and Base64Signature strings. Its route has no
 * placeholders, so every field comes from the body or query string, and its response is a
 * GuestSearchResponse rather than a bare list.
 */
using System.Runtime.Serialization;
using Wellato.ProfileLib;
using ServiceStack;

namespace Wellato.GuestProfileService.ServiceModel
{
    [Route("/v1/Search")]
    [DataContract]
    public class GuestSearch : IReturn<GuestSearchResponse>
    {
        [DataMember]
        public virtual string SigningId{ get; set; }
        [DataMember]
        public virtual string Base64Nonce { get; set; }
        [DataMember]
        public virtual string Base64Signature { get; set; }
        [DataMember]
        public virtual GuestSearchType SearchType{ get; set; }
        [DataMember]
        public virtual string Identifier1{ get; set; }
        [DataMember]
        public virtual string Identifier2{ get; set; }
        [DataMember]
        public virtual string Identifier3{ get; set; }
        [DataMember]
        public virtual int ResultsLimit{ get; set; }
    }
}
