/*
 * Holds one logged record of a lookup, trigger or search: the requesting SSO user and session,
 * subscription identifiers and group, the search type with three parameters and property ids, the
 * result count, the time received, and the matched profile's id and name. Fields are plain
 * properties with no serialization attributes applied.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;
using Wellato.ProfileLib;

namespace Wellato.ProfileLib
{
	public class SearchHistory
	{
		public Int32 RecordId { get; set; }

		public HistoryRecordType RecordType { get; set; }

		public String SSOUserId { get; set; }

		/// <summary>
		/// Unset sessions hold Guid.Empty, since the property is not nullable.
		/// </summary>
		public Guid SSOSessionId { get; set; }

		public String SubscriptionIdentifier1 { get; set; }

		public String SubscriptionIdentifier2 { get; set; }

		public Int32 GroupId { get; set; }

		public GuestSearchType SearchType { get; set; }

		public String SearchParameter1 { get; set; }

		public String SearchParameter2 { get; set; }

		public String SearchParameter3 { get; set; }

		public String SearchWellatoPropertyId { get; set; }

		public String RequestorCendynpropertyId { get; set; }

		public Int32 ResultCount { get; set; }

		public DateTime TimeReceived { get; set; }

		/// <summary>
		/// Zero when unassigned, as the property is a non-nullable integer.
		/// </summary>
		public Int32 ProfileId { get; set; }

		public String FirstName { get; set; }

		public String LastName { get; set; }

		public String RequestOrigin { get; set; }
	}
}
