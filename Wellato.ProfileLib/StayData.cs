/*
 * Holds one stay: property and reservation ids and codes, booking and market strings, status,
 * arrive and depart dates, a stay type, guest count, room and rate types, several revenue amounts
 * with currency strings, and brand, agent, company and group names. Every value is a stored field
 * set by the caller; no property derives anything from another.
 */
using System;

namespace Wellato.ProfileLib
{
    public class StayData
    {
        private string _WellatoPropertyId;
        /// <summary>
        /// PropertyCode is a second property identifier kept apart from WellatoPropertyId; nothing
        /// here ties the two together.
        /// </summary>
        private string _PropertyCode;
        private string _ReservationId;
        private string _BookingSource;
        private string _MarketSegment;
        private string _MarketSubSegment;
        /// <summary>
        /// Status and StatusCode are two independent strings; setting one leaves the other
        /// unchanged.
        /// </summary>
        private string _Status;
        private string _StatusCode;
        /// <summary>
        /// No check keeps DepartDate on or after ArriveDate: (DepartDate - ArriveDate).Days gives 3
        /// for arrival on day 1 and departure on day 4, but -3 if they are swapped, and 0 when both
        /// are unset.
        /// </summary>
        private DateTime _ArriveDate;
        private DateTime _DepartDate;
        private TypeOfStay _StayType;
        /// <summary>
        /// Defaults to 0; nothing here requires at least one guest.
        /// </summary>
        private int _NumberOfGuests;
        private string _RoomType;
        private string _RateType;
        private decimal _RoomRevenue;
        private decimal _OtherRevenue;
        /// <summary>
        /// TotalRevenue is stored, not summed: setting RoomRevenue to 100 and OtherRevenue to 20
        /// leaves TotalRevenue at 0 until it is set to 120 directly.
        /// </summary>
        private decimal _TotalRevenue;
        /// <summary>
        /// The _Corp and _USD totals are separate amounts from TotalRevenue with no conversion
        /// here; the caller must set each one.
        /// </summary>
        private decimal _TotalRevenue_Corp;
        private decimal _TotalRevenue_USD;
        /// <summary>
        /// CurrencyCode and CurrencyCode_Corp are independent strings; nothing here links either to
        /// a revenue field.
        /// </summary>
        private string _CurrencyCode;
        private string _CurrencyCode_Corp;
        /// <summary>
        /// The symbol is stored apart from the code, so the two can disagree if only one is set.
        /// </summary>
        private string _CurrencySymbol;
        private string _Brand;
        private string _TravelAgent;
        private string _CompanyName;
        /// <summary>
        /// Brand through GroupName are free strings that stay null when unset.
        /// </summary>
        private string _GroupName;


        public string WellatoPropertyId
        {
            get { return _WellatoPropertyId; }
            set { _WellatoPropertyId = value; }
        }

        public string PropertyCode
        {
            get { return _PropertyCode; }
            set { _PropertyCode = value; }
        }

        public string ReservationId
        {
            get { return _ReservationId; }
            set { _ReservationId = value; }
        }

        public string BookingSource
        {
            get { return _BookingSource; }
            set { _BookingSource = value; }
        }

        public string MarketSegment
        {
            get { return _MarketSegment; }
            set { _MarketSegment = value; }
        }

        public string MarketSubSegment
        {
            get { return _MarketSubSegment; }
            set { _MarketSubSegment = value; }
        }
        
        public string Status
        {
            get { return _Status; }
            set { _Status = value; }
        }

         public string StatusCode
        {
            get { return _StatusCode; }
            set { _StatusCode = value; }
        }

         
        public DateTime ArriveDate
        {
            get { return _ArriveDate; }
            set { _ArriveDate = value; }
        }

        public DateTime DepartDate
        {
            get { return _DepartDate; }
            set { _DepartDate = value; }
        }
        public TypeOfStay StayType
        {
            get { return _StayType; }
            set { _StayType = value; }
        }

        public int NumberOfGuests
        {
            get { return _NumberOfGuests; }
            set { _NumberOfGuests = value; }
        }

        public string RoomType
        {
            get { return _RoomType; }
            set { _RoomType = value; }
        }
        public string RateType
        {
            get { return _RateType; }
            set { _RateType = value; }

        }

        public decimal RoomRevenue
        {
            get { return _RoomRevenue; }
            set { _RoomRevenue = value; }

        }

        public decimal OtherRevenue
        {
            get { return _OtherRevenue; }
            set { _OtherRevenue = value; }

        }
        public decimal TotalRevenue
        {
            get { return _TotalRevenue; }
            set { _TotalRevenue = value; }
        }

        public decimal TotalRevenue_Corp
        {
            get { return _TotalRevenue_Corp; }
            set { _TotalRevenue_Corp = value; }
        }

        public decimal TotalRevenue_USD
        {
            get { return _TotalRevenue_USD; }
            set { _TotalRevenue_USD = value; }
        }

        public string CurrencyCode
        {
            get { return _CurrencyCode; }
            set { _CurrencyCode = value; }
        }

        public string CurrencyCode_Corp
        {
            get { return _CurrencyCode_Corp; }
            set { _CurrencyCode_Corp = value; }
        }

        public string CurrencySymbol
        {
            get { return _CurrencySymbol; }
            set { _CurrencySymbol = value; }
        }

        public string Brand
        {
            get { return _Brand; }
            set { _Brand = value; }
        }

        public string TravelAgent
        {
            get { return _TravelAgent; }
            set { _TravelAgent = value; }
        }

        public string CompanyName
        {
            get { return _CompanyName; }
            set { _CompanyName = value; }
        }

        public string GroupName
        {
            get { return _GroupName; }
            set { _GroupName = value; }
        }
    }
}
