using ServiceStack;
using System.Runtime.Serialization;

namespace Wellato.ProfileLib
{
    /// <summary>
    /// Members are numbered from zero in order, so reordering or inserting one changes existing
    /// numeric values.
    /// </summary>
    [DataContract]
    public enum GuestSearchType
    {
        Profile,
        Email,
        Phone,
        Reservation,
        Membership,
        Name
    }
    [DataContract]
    public enum ProfileStatus
    {
        Active,
        Inactive
    }
}
