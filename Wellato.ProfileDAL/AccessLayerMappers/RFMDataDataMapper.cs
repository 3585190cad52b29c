using Wellato.ProfileLib;
using System;
using System.Data.SqlClient;

namespace Wellato.ProfileDAL.AccessLayerMappers
{
    /// <summary>
    /// This class is provides a given SqlDataReader object and
    /// maps it to the correct return type in the dictionary.
    /// </summary>
    public class RFMDataDataMapper : ITypeMapper<RFMData>
    {
        /// <summary>
        /// Maps the SQLDataReader to the RFMData and returns it
        /// </summary>
        /// <param name="reader">The SQLDataReader obj to map further.</param>
        /// <returns>An RFMData Obj.</returns>
        public RFMData LoadData(SqlDataReader reader)
        {
            // LTDTotalRev is read as a double, converted to decimal and rounded to cents using
            // banker's rounding. For example, 1234.5678 gives 1234.57 and 0.125 gives 0.12. A null
            // total becomes 0.
            return new RFMData
            {
                CurrencyCode    = (string)reader["CurrencyCode"],
                TotalSpend      = Math.Round((decimal)((reader["LTDTotalRev"] != System.DBNull.Value) ? (Double)reader["LTDTotalRev"] : 0), 2)
            };
        }

    }
}
