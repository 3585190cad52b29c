using Wellato.ProfileLib;
using System;
using System.Data.SqlClient;

namespace Wellato.ProfileDAL.AccessLayerMappers
{
    /// <summary>
    /// This class is provides a given SqlDataReader object and
    /// maps it to the correct return type in the dictionary.
    /// </summary>
    public class PreferenceMapper : ITypeMapper<Preference>
    {
        /// <summary>
        /// Maps the SQLDataReader to the Preference and returns it
        /// </summary>
        /// <param name="reader">The SQLDataReader obj to map further.</param>
        /// <returns>A Preference Obj.</returns>
        public Preference LoadData(SqlDataReader reader)
        {
            // A row without a RequestCode maps to null, so callers must allow for null results.
            if (reader["RequestCode"] == System.DBNull.Value)
            {
                return null;
            }

            // ArrivalDate stays null when absent instead of taking a default date. PrefType is
            // cast directly and throws on DBNull.
            return new Preference
            {
                PreferenceName = (string)reader["RequestCode"],
                PreferenceValue = (reader["RequestComments"] == System.DBNull.Value) ? "" : (string)reader["RequestComments"],
                ArrivalDate = (reader["ArrivalDate"] == System.DBNull.Value) ? null : (DateTime?)reader["ArrivalDate"],
                PreferenceSource = (string)reader["PrefType"]
            };
        }

    }
}
