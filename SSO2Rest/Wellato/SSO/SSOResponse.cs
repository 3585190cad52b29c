using ServiceStack.DataAnnotations;

namespace Wellato.SSO
{
    /*
	 * This class models the information that is returned from the SSO Service that is generic 
	 * to most service calls. The two main properties are a status code and a human-readable message, 
	 * both of which can be informative to the user.
	 */
	public class SSOResponse 
	{
		/// <summary>
		/// There is no DataContract here, so every public property is serialized under its own
		/// name.
		/// </summary>
		public virtual SSOStatus Status { get; set; }
		 
		public virtual string Message { get; set; }
	}

}
