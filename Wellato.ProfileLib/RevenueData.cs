/*
 * Pairs a category string with a decimal spend and currency code and symbol strings; nothing
 * checks that the code and symbol agree.
 */
namespace Wellato.ProfileLib
{
    public class RevenueData
    {
        private string _Category;
        /// <summary>
        /// When unset, Spend reads 0m; negative values are accepted as given.
        /// </summary>
        private decimal _Spend;
        private string _CurrencyCode;
        private string _CurrencySymbol;
        public string Category
        {
            get { return _Category; }
            set { _Category = value; }
        }

        public decimal Spend
        {
            get { return _Spend; }
            set { _Spend = value; }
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
