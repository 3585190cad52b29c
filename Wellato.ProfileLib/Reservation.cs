/*
 * Flat record of one reservation alongside the guest's profile ids and name parts, with stay
 * dates, occupancy, room, rate, revenue figures, booking source and the agents involved.
 */
using System;

namespace Wellato.ProfileLib
{
	public class Reservation
	{
		public int ProfileInternalId { get; set; }
		public int ProfileGlobalId { get; set; }
		public string PMSProfileId { get; set; }
		public string FirstName { get; set; }
		public string MiddleName { get; set; }
		public string LastName { get; set; }
		public string Salutation { get; set; }
		public string Title { get; set; }

		public string WellatoPropertyId { get; set; }
		public string PropertyCode { get; set; }
		public string ReservationId { get; set; }
		public string Status { get; set; }
		/// <summary>
		/// Unset dates hold DateTime.MinValue rather than null, since these are not nullable.
		/// </summary>
		public DateTime ArriveDate { get; set; }
		public DateTime DepartDate { get; set; }
		public int NumberOfAdults { get; set; }
		public int NumberOfChildren { get; set; }
		public string RoomNumber { get; set; }
		public string RoomType { get; set; }
		public string RateType { get; set; }
		public decimal RoomRevenue { get; set; }
		public decimal OtherRevenue { get; set; }
		/// <summary>
		/// Stored on its own; nothing here sums RoomRevenue and OtherRevenue, so the three can
		/// disagree.
		/// </summary>
		public decimal TotalRevenue { get; set; }
		public DateTime ResCreationDate { get; set; }
		public string SourceOfBusiness { get; set; }
		public string MarketSegment { get; set; }
		/// <summary>
		/// Not derived from DepartDate minus ArriveDate here; it is whatever was assigned.
		/// </summary>
		public int StayNights { get; set; }
		public string ReservationAgent { get; set; }
		public string CheckinAgent { get; set; }
	}
}
