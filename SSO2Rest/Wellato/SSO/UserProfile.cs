/*
 * Profile body sent with RegisterUser and UpdateUser; every property is a DataMember, so all of
 * them travel in the request body.
 */
using ServiceStack.DataAnnotations;
using System.Runtime.Serialization;

namespace Wellato.SSO
{
    /*
	 * The UserProfile class models all of the User properties for the SSO Service.
	 */
	[DataContract]
	public class UserProfile 
	{
		[DataMember]
		public virtual string FirstName { get; set; }
		 
		[DataMember]
		public virtual string LastName { get; set; }
		 
		[DataMember]
		public virtual string Email { get; set; }
		 
		/// <summary>
		/// UserProperties, the read side returned by GetUser, has no Password or
		/// PasswordResetAnswer; only this request type carries them.
		/// </summary>
		[DataMember]
		public virtual string Password { get; set; }
		 
		[DataMember]
		public virtual string CellPhoneNumber { get; set; }
		 
		[DataMember]
		public virtual string PasswordResetQuestion { get; set; }
		 
		[DataMember]
		public virtual string PasswordResetAnswer { get; set; }
		 
		[DataMember]
		public virtual string ExtProfileId { get; set; }
		 
		[DataMember]
		public virtual string ExtProfileSource { get; set; }

	}

}
