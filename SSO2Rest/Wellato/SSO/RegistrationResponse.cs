/*
 * Reply body for RegisterApplication and RegisterUser: a status value plus a human-readable
 * message.
 */
using ServiceStack.DataAnnotations;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Wellato.SSO
{
	[DataContract]
	public class RegistrationResponse 
	{
		[DataMember]
		public virtual ResponseStatus Status { get; set; }
		 
		[DataMember]
		public virtual string Message { get; set; }
	}
}
