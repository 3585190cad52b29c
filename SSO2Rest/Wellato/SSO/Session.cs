/*
 * Session returned by Login, SAML and SSO federated logins, and session verification; only
 * [DataMember] properties are serialized.
 */
using System;
using System.Runtime.Serialization;

namespace Wellato.SSO
{
	[DataContract]
	public class Session 
	{
		/// <summary>
		/// Guid.Empty means no valid session: AuthenticationHelper returns a Session with this
		/// value on any failure and reports success only when it differs.
		/// </summary>
		[DataMember]
		public virtual Guid SessionId { get; set; }
		 
		[DataMember]
		public virtual DateTime SessionCreated { get; set; }
		 
		[DataMember]
		public virtual DateTime SessionExpiration { get; set; }
		 
		[DataMember]
		public virtual string FirstName { get; set; }
		 
		[DataMember]
		public virtual string LastName { get; set; }
		 
		[DataMember]
		public virtual string UserId { get; set; }
		 
		[DataMember]
		public virtual string ExternalProfileId { get; set; }
		 
		[DataMember]
		public virtual string ExternalProfileSource { get; set; }
		 
		[DataMember]
		public virtual string ApplicationName { get; set; }
		 
		[DataMember]
		public virtual string LoginStatus { get; set; }
		 
		[DataMember]
		public virtual SSOStatus LoginCode { get; set; }
	}

}
