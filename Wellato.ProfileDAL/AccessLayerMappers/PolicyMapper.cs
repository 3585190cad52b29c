/*
 * Turns the current SqlDataReader row into a ProfilePolicies object, or into null when the row
 * carries no policy type. Database nulls in other text columns become empty strings, and a null
 * start date becomes a fixed date.
 */
using Wellato.ProfileLib;
using System;
using System.Data.SqlClient;

namespace Wellato.ProfileDAL.AccessLayerMappers
{
   public class PolicyMapper : ITypeMapper<ProfilePolicies>
    {
        /// <summary>
        /// Maps the SQLDataReader to the Policy and returns it
        /// </summary>
        /// <param name="reader">The SQLDataReader obj to map further.</param>
        /// <returns>A ProfilePolicies Obj.</returns>
        public ProfilePolicies LoadData(SqlDataReader reader)
        {
            // A DBNull policy type means the row holds no policy, so callers receive null instead
            // of an object and have to check for it.
            if (reader["FK_PolicyTypes"] == System.DBNull.Value)
            {
                return null;
            }

            // A null StartDate becomes 1 January 1900. FK_PolicyTypes and IntegerValue are unboxed
            // directly as int.
            return new ProfilePolicies
            {
                FK_PolicyTypes = (int)reader["FK_PolicyTypes"],
                AttributeName = (reader["AttributeName"] == System.DBNull.Value) ? "" : (string)reader["AttributeName"],
                IntegerValue = (int)reader["IntegerValue"],
                StringValue = (reader["StringValue"] == System.DBNull.Value) ? "" : (string)reader["StringValue"],
                StartDate = (reader["StartDate"] == System.DBNull.Value) ? new DateTime(1900, 1, 1) : (DateTime)reader["StartDate"],
                Comments = (reader["Comments"] == System.DBNull.Value) ? "" : (string)reader["Comments"]
            };
        }
    }
}
