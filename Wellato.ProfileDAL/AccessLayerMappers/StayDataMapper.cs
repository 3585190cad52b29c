/*
 * Maps one SqlDataReader row of stay data into a StayData object. Property id, reservation number,
 * status and dates are read with direct casts. Optional columns are checked for DBNull first: room
 * and rate type fall back to empty strings, guest count to 0, and revenues to 0.0m. Property code,
 * booking source, market segments, currency, travel agent, company and group fall back to null.
 * The stay type text is turned into the TypeOfStay enum through one shared EnumConverter.
 */
using Wellato.ProfileLib;
using System;
using System.ComponentModel;
using System.Data.SqlClient;

namespace Wellato.ProfileDAL.AccessLayerMappers
{
    /// <summary>
    /// This class is provides a given SqlDataReader object and
    /// maps it to the correct return type in the dictionary.
    /// </summary>
    public class StayDataMapper : ITypeMapper<StayData>
    {
        /// <summary>
        /// Static, so one converter is created for the type and shared by every instance.
        /// ConvertFromString parses the text as a TypeOfStay value and throws FormatException when
        /// it matches no member, which stops the whole row from mapping.
        /// </summary>
        static EnumConverter stayTypeCvt = new EnumConverter(typeof(TypeOfStay));
       
        /// <summary>
        /// Maps the SQLDataReader to the StayData and returns it
        /// </summary>
        /// <param name="reader">The SQLDataReader obj to map further.</param>
        /// <returns>A StayData Obj.</returns>
        public StayData LoadData(SqlDataReader reader)
        {
            // Several properties come from differently named columns: ReservationId from
            // ReservationNumber, NumberOfGuests from TotalPersons, BookingSource from
            // SourceOfBusiness and TravelAgent from IATA. The three revenue columns are defaulted
            // independently, so a null TotalRevenue gives 0.0m even when RoomRevenue and
            // OtherRevenue hold values.
            return new StayData
            {
                WellatoPropertyId = (string)reader["WellatoPropertyId"],
                PropertyCode = (reader["PropertyCode"] == System.DBNull.Value) ? null : (String)reader["PropertyCode"],
                ReservationId = (string)reader["ReservationNumber"],
                Status = (string)reader["StayStatusDes"],
                StatusCode = (string)reader["StayStatus"],
                ArriveDate = (DateTime)reader["ArrivalDate"],
                DepartDate = (DateTime)reader["DepartureDate"],
                StayType = (TypeOfStay)stayTypeCvt.ConvertFromString((string)reader["StayType"]),
                NumberOfGuests = (reader["TotalPersons"] == System.DBNull.Value) ? 0 : (int)reader["TotalPersons"],
                RoomType = (reader["RoomTypeCode"] == System.DBNull.Value) ? "" : (string)reader["RoomTypeCode"],
                RateType = (reader["RateType"] == System.DBNull.Value) ? "" : (string)reader["RateType"],
                RoomRevenue = (reader["RoomRevenue"] == System.DBNull.Value) ? 0.0m : (decimal)reader["RoomRevenue"],
                OtherRevenue = (reader["OtherRevenue"] == System.DBNull.Value) ? 0.0m : (decimal)reader["OtherRevenue"],
                TotalRevenue = (reader["TotalRevenue"] == System.DBNull.Value) ? 0.0m : (decimal)reader["TotalRevenue"],
                BookingSource = (reader["SourceOfBusiness"] == System.DBNull.Value ? null : (String)reader["SourceOfBusiness"]),
                MarketSegment = (reader["MarketSeg"] == System.DBNull.Value) ? null : (string)reader["MarketSeg"],
                MarketSubSegment = (reader["MarketSubSeg"] == System.DBNull.Value) ? null : (string)reader["MarketSubSeg"],
                CurrencyCode = (reader["CurrencyCode"] == System.DBNull.Value) ? null : (string)reader["CurrencyCode"],
                CurrencySymbol = (reader["CurrencySymbol"] == System.DBNull.Value) ? null : (string)reader["CurrencySymbol"],
                TravelAgent = (reader["IATA"] == System.DBNull.Value) ? null : (string)reader["IATA"],
                CompanyName = (reader["CompanyName"] == System.DBNull.Value) ? null : (string)reader["CompanyName"],
                GroupName = (reader["GroupName"] == System.DBNull.Value) ? null : (string)reader["GroupName"]
            };
        }
    }
}
