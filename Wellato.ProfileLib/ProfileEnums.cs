/*
 * Declares enumerations for profile status, history record kinds, special request sources, stay
 * kinds, search filter scope and reservation reference kinds; only SearchFilterType carries
 * serialization names.
 */
namespace Wellato.ProfileLib
{
    public enum ProfileStatus
    {
        Active,
        Inactive
    }

    public enum HistoryRecordType
	{
        Lookup,
        Trigger,
        Search
	}

    public enum SpecialRequestSource
    {
        norreRio,
        eNgage,
        /// <summary>
        /// Wellato is an alias with eNgage's value, so the two compare equal and a switch cannot
        /// list both as separate cases.
        /// </summary>
        Wellato = eNgage
	}

    public enum TypeOfStay
    {
        Past,
        Current,
        Pending,
        Future,
        Stay,
        PreRegistered
	}

    public enum SearchFilterType
    {
        [System.Runtime.Serialization.EnumMember(Value = "Network")]
        Network,

        [System.Runtime.Serialization.EnumMember(Value = "System")]
        System,

        [System.Runtime.Serialization.EnumMember(Value = "Hotel")]
        Hotel,

        [System.Runtime.Serialization.EnumMember(Value = "MergeTree")]
        MergeTree
    }

    /// <summary>
    /// Which kind of reference number a reservation search carries: the CRM's own or the PMS's.
    /// </summary>
    public enum SearchIdType
    {
        Internal,
        PMS
    }
}
