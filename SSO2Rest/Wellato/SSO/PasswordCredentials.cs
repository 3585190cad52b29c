using ServiceStack.DataAnnotations;
using System.Runtime.Serialization;

namespace Wellato.SSO
{
    /*
	 * The PasswordCredentials class holds the information about a user 
	 * that is submitted with a password reset or password update request.
	 */
	[DataContract]
	public class PasswordCredentials 
	{
		 
		/// <summary>
		/// This is the body of ResetPassword and UpdatePassword. Member names are the payload
		/// names, so renaming one changes the payload.
		/// </summary>
		[DataMember]
		public virtual string UserId { get; set; }
		 
		[DataMember]
		public virtual string ResetToken { get; set; }
		 
		[DataMember]
		public virtual string CurrentPassword { get; set; }
		 
		[DataMember]
		public virtual string NewPassword { get; set; }
	}

}
