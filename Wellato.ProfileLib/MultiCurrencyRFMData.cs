/*
 * Groups RFMData entries per string key together with a string-to-string map and a default key;
 * both dictionaries start null and must be assigned before use.
 */
using System.Collections.Generic;

namespace Wellato.ProfileLib
{
    public class MultiCurrencyRFMData
    {
        private Dictionary<string, string> _SupportedCurrencies;
        private Dictionary<string, RFMData> _RFMData;
        private string _DefaultCurrency;

        public Dictionary<string, string> SupportedCurrencies
        {
            get { return _SupportedCurrencies; }
            set { _SupportedCurrencies = value; }
        }

        public Dictionary<string, RFMData> RFMData
        {
            get { return _RFMData; }
            set { _RFMData = value; }
        }

        /// <summary>
        /// Nothing here checks that this value is a key in either dictionary.
        /// </summary>
        public string DefaultCurrency
        {
            get { return this._DefaultCurrency; }
            set { _DefaultCurrency = value; }

        }
    }
}
