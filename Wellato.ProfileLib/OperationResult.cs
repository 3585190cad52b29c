/*
 * Carries an operation's outcome as a status code plus a message, both exposed to the data
 * contract serializer.
 */
using System.Runtime.Serialization;

namespace Wellato.ProfileLib
{
	[DataContract]
    public class OperationResult
    {
		[DataMember]
		public OperationStatus Status { get; set; }
		[DataMember]
		public string Message { get; set; }
	}
	
	[DataContract]
	public enum OperationStatus
	{
		[EnumMember]
		Success,
		[EnumMember]
		Failure,
		[EnumMember]
		InvalidProfile,
		[EnumMember]
		NotAuthorized,
		[EnumMember]
		Error,
		/// <summary>
		/// Forbidden is an alias holding NotAuthorized's value, so either name matches the same
		/// status.
		/// </summary>
		Forbidden = NotAuthorized
	}
}
