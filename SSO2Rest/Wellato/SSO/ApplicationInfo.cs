/*
 * Data contract for an application's settings, sent as the body of RegisterApplication; with
 * [DataContract] on the class, only [DataMember] properties are serialized, and every property
 * here carries one.
 */
using System;
using ServiceStack.DataAnnotations;
using System.Runtime.Serialization;

namespace Wellato.SSO
{
    /*
	 * The ApplicationInfo class models all of the properties for the SSO Application.
	 */
	[DataContract]
	public class ApplicationInfo 
	{
		 [DataMember]
		public virtual string ApplicationId { get; set; }
		 
		[DataMember]
		public virtual string DomainName { get; set; }
		 
		[DataMember]
		public virtual string ContactEmail { get; set; }
		 
		/// <summary>
		/// Same XML form that BaseApp.PublicKey produces with ToXmlString(false), which holds only
		/// the public RSA parameters and never the private key.
		/// </summary>
		[DataMember]
		public virtual string PublicKeyXml { get; set; }
		 
		[DataMember]
		public virtual bool RequirePCILogin { get; set; }
		 
		[DataMember]
		public virtual ApplicationStatus Status { get; set; }
		 
		/// <summary>
		/// Created and LastUpdated are plain DateTime values, so an unset one serializes as
		/// DateTime.MinValue rather than null.
		/// </summary>
		[DataMember]
		public virtual DateTime Created { get; set; }
		 
		[DataMember]
		public virtual DateTime LastUpdated { get; set; }
		 
		[DataMember]
		public virtual int SessionTimeout { get; set; }
		 
		[DataMember]
		public virtual bool AllowPasswordResetByEmail { get; set; }
		 
		[DataMember]
		public virtual int PasswordLockoutCount { get; set; }
		 
		[DataMember]
		public virtual int LockoutMinutes { get; set; }
		 
		[DataMember]
		public virtual int PasswordNoReuseCount { get; set; }
		 
		[DataMember]
		public virtual object IssuerUrl { get; set; }
		 
		[DataMember]
		public virtual bool CanAdminister { get; set; }
	}

}
