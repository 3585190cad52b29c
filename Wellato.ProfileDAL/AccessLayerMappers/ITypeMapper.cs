using System.Data.SqlClient;

namespace Wellato.ProfileDAL.AccessLayerMappers
{
    /// <summary>
    /// The ITypeMapper provides an interface which allows one to define
    /// a class to create the expected return type from a given 
    /// SqlDataReader.
    /// </summary>
    /// <typeparam name="T">The type that this defined interface class will return.</typeparam>
    public interface ITypeMapper<out T>
    {
        /// <summary>
        /// Maps the object to the proper type for output.
        /// </summary>
        /// <param name="reader">The SqlDataReader to be loaded into a mapped object.</param>
        /// <returns>The hydrated object.</returns>
        T LoadData(SqlDataReader reader);
    }
}
