/*
 * Holds totals of spend, stays and nights, a days-since-last-stay count, and currency code and
 * symbol strings; each value is stored as set, with nothing derived from another.
 */
namespace Wellato.ProfileLib
{
    public class RFMData
    {
        /// <summary>
        /// TotalSpend is decimal, so amounts keep exact base-ten digits; for example 0.1m + 0.2m is
        /// exactly 0.3m.
        /// </summary>
        private decimal _TotalSpend;
        private int _TotalStays;
        private int _TotalNights;
        /// <summary>
        /// Defaults to 0, which reads the same as a stay today; nothing here marks that no stay
        /// exists.
        /// </summary>
        private int _DaysSinceLastStay;
        private string _CurrencyCode;
        private string _CurrencySymbol;

        public decimal TotalSpend
        {
            get { return _TotalSpend; }
            set { _TotalSpend = value; }
        }

        public int TotalStays
        {
            get { return _TotalStays; }
            set { _TotalStays = value; }
        }

        public int TotalNights
        {
            get { return _TotalNights; }
            set { _TotalNights = value; }
        }
        public int DaysSinceLastStay
        {
            get { return _DaysSinceLastStay; }
            set { _DaysSinceLastStay = value; }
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
