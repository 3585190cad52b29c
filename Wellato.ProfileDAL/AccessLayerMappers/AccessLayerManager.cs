using Wellato.ProfileLib;
using System.Data.SqlClient;

namespace Wellato.ProfileDAL.AccessLayerMappers
{
    public static class AccessLayerManager
    {
        private static readonly GenericDictionary Mappers;

        /// <summary>
        /// Runs once, on first use of the class. Each record type may be registered only once: a
        /// second Add for the same type throws inside the type initializer, and every later call
        /// then fails.
        /// </summary>
        static AccessLayerManager()
        {
            Mappers = new GenericDictionary();
            Add(new StayDataMapper());
            Add(new PreferenceMapper());
            Add(new PolicyMapper());
            Add(new EmailSubscriptionsMapper());
            Add(new ActivityDataMapper());
            Add(new RFMDataDataMapper());
        }

        private static void Add<T>(ITypeMapper<T> mapper)
        {
            Mappers.Add(typeof(T), mapper);
        }

        private static ITypeMapper<T> Get<T>()
        {
            return Mappers.GetValue<ITypeMapper<T>>(typeof(T));
        }

        /// <summary>
        /// Provides the method DataMap which takes no parameters to map a 
        /// SqlDataReader object to a defined type in the dictionary.
        /// </summary>
        /// <typeparam name="T">The type output.</typeparam>
        /// <param name="reader">The SqlDataReader that will be mapped to the defined type.</param>
        /// <returns>An object of type <typeparamref name="T"/>.</returns>
        public static T DataMap<T>(this SqlDataReader reader)
        {
            // Throws KeyNotFoundException when no mapper is registered for T. It maps only the row
            // the reader is currently on, so the caller must call Read first.
            return Get<T>().LoadData(reader);
        }

        
    }
}
