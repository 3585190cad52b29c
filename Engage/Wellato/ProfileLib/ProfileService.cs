/*
 * Enums for guest search types and profile status. [EnumMember] makes each member serialize by
 * name under data-contract serialization.
 */
using ServiceStack;
using System.Runtime.Serialization;

namespace Wellato.ProfileLib
{
    [DataContract]
    public enum GuestSearchType
    {
        [EnumMember]
        Profile,
        [EnumMember]
        Email,
        [EnumMember]
        Phone,
        [EnumMember]
        Reservation,
        [EnumMember]
        Membership,
        [EnumMember]
        Name
    }
    [DataContract]
    public enum ProfileStatus
    {
        [EnumMember]
        Active,
        [EnumMember]
        Inactive
    }
}
