/*
 * Records one spend line: property and reservation ids, a bucket string, a decimal amount, a
 * description, a date and currency code and symbol. Values are stored as set, with no checks.
 */
using System;

namespace Wellato.ProfileLib
{
    public class SpendData
    {
        private string _WellatoPropertyId;
        private string _ReservationId;
        /// <summary>
        /// A free string; nothing here limits it to a fixed set of buckets.
        /// </summary>
        private string _SpendBucket;
        /// <summary>
        /// Decimal, so the amount holds exact base-ten cents; it defaults to 0m and may be
        /// negative.
        /// </summary>
        private decimal _Spend;
        private string _Description;
        /// <summary>
        /// Defaults to DateTime.MinValue when never set.
        /// </summary>
        private DateTime _DateOfSpend;
        /// <summary>
        /// Code and symbol are stored separately, so a caller must set both to keep them matching.
        /// </summary>
        private string _CurrencyCode;
        private string _CurrencySymbol;

        public string WellatoPropertyId
        {
            get { return _WellatoPropertyId; }
            set { _WellatoPropertyId = value; }

        }
        public string ReservationId
        {
            get { return _ReservationId; }
            set { _ReservationId = value; }

        }
        public string SpendBucket
        {
            get { return _SpendBucket; }
            set { _SpendBucket = value; }

        }

        public decimal Spend
        {
            get { return _Spend; }
            set { _Spend = value; }

        }
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }

        }

        public DateTime DateOfSpend
        {
            get { return _DateOfSpend; }
            set { _DateOfSpend = value; }

        }
        public string CurrencyCode
        {
            get { return _CurrencyCode; }
            set { _CurrencyCode = value; }

        }

        public string CurrencySymbol
        {
            get { return _CurrencySymbol; }
            set { _CurrencySymbol = value; }

        }

    }
}
