/*
 * Builds an EmailSubscriptions object from the current SqlDataReader row. The address and the two
 * ids are read with direct casts. Database nulls in the list code, list name and subscription flag
 * are replaced with empty strings or false.
 */
using Wellato.ProfileLib;
using System.Data.SqlClient;

namespace Wellato.ProfileDAL.AccessLayerMappers
{
    public class EmailSubscriptionsMapper : ITypeMapper<EmailSubscriptions>
    {
        public EmailSubscriptions LoadData(SqlDataReader reader)
        {
            EmailSubscriptions es = new EmailSubscriptions();
            es.email_address = (string)reader["email_address"];
            es.email_id = (int)reader["email_id"];
            // The column arrives boxed as a short, so it is unboxed to short first and then
            // widened to int; unboxing straight to int would throw InvalidCastException.
            es.mailing_list_id =(int) (short)reader["mailing_list_id"];

            //  Not all returns will have these.
            es.mailing_list_code = (reader["mailing_list_code"] == System.DBNull.Value) ? "" : (string)reader["mailing_list_code"];
            es.mailing_list_name = (reader["mailing_list_name"] == System.DBNull.Value) ? "" : (string)reader["mailing_list_name"];
            es.is_subscribed = (reader["is_subscribed"] == System.DBNull.Value) ? false : (bool)reader["is_subscribed"];
            
            return es;
        }
    }
}
