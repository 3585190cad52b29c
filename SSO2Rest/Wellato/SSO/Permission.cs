using System;
using ServiceStack.DataAnnotations;
using System.Runtime.Serialization;

namespace Wellato.SSO
{
    /*
	 * The Permission class models all of the information needed to link a user with a 
	 * set of permissions (or feature flags) designated for their user id.
	 */
	[DataContract]
	public class Permission 
	{
		 
		[DataMember]
		public virtual string User { get; set; }
		 
		[DataMember]
		public virtual string Name { get; set; }
		 
		/// <summary>
		/// Comma-separated values. VerifyPermission splits on ',' without trimming, so spaces
		/// around entries stop them matching.
		/// </summary>
		[DataMember]
		public virtual string Permissions { get; set; }
		 
		[DataMember]
		public virtual string ApplicationId { get; set; }
	}

}
