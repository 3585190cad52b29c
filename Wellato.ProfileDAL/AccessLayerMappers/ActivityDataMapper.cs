using Wellato.ProfileLib;
using System;
using System.Data.SqlClient;

namespace Wellato.ProfileDAL.AccessLayerMappers
{
    /// <summary>
    /// This class is provides a given SqlDataReader object and
    /// maps it to the correct return type in the dictionary.
    /// </summary>
    internal class ActivityDataMapper : ITypeMapper<ActivityData>
    {
        /// <summary>
        /// Maps the SQLDataReader to the ActivityData and returns it
        /// </summary>
        /// <param name="reader">The SQLDataReader obj to map further.</param>
        /// <returns>An ActivityData Obj.</returns>
        public ActivityData LoadData(SqlDataReader reader)
        {
            // Every column is cast directly, so a DBNull in any of them throws
            // InvalidCastException. SourceStayId must hold an int, which becomes text, e.g. 1234
            // gives "1234".
            return new ActivityData
            {
                ActivityName = (string)reader["ActivityName"],
                ActivityDate = (DateTime)reader["StartDate"],
                WellatoPropertyId = (string)reader["WellatoPropertyID"],
                Description = (string)reader["ActivityDescription"],
                ReservationId = ((int)reader["SourceStayId"]).ToString()
            };
        }

    }
}
