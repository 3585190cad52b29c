using ServiceStack.DataAnnotations;
using System.Runtime.Serialization;

namespace Wellato.SSO
{
    /*
	 * The UserCredential class holds the user ID and password that a user 
	 * submits in order to log in.
	 */
	[DataContract]
	public class UserCredential 
	{
		/// <summary>
		/// This is the body type of the Login and UpdateUserId requests.
		/// </summary>
		[DataMember]
		public virtual string UserId { get; set; }
		 
		[DataMember]
		public virtual string Password { get; set; }
	}

}
