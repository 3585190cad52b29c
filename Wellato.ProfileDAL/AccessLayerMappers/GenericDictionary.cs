using System;
using System.Collections.Generic;

namespace Wellato.ProfileDAL.AccessLayerMappers
{
    /// <summary>
    /// A generic dictionary that can hold infinite types.
    /// </summary>
    public class GenericDictionary
    {
        private Dictionary<Type, object> _dict = new Dictionary<Type, object>();

        /// <summary>
        /// This generic method adds a value to dictionary stored with the a specified key.
        /// </summary>
        /// <typeparam name="T">The type of the value cast as Type.</typeparam>
        /// <param name="key">The type of the key. The type of this parameter will be used to reference an already 
        /// existing entry in the dictionary.</param>
        /// <param name="value">The value to add to the dictionary.</param>
        public void Add<T>(Type key, T value) where T : class
        {
            // A duplicate key throws ArgumentException and a null key throws
            // ArgumentNullException. An entry can never be replaced.
            _dict.Add(key, value);
        }

        /// <summary>
        /// Gets a value from an already created dictionary.
        /// </summary>
        /// <typeparam name="T">The expected output of the value in the dictionary.</typeparam>
        /// <param name="key">The type of a key that has already been entered into the dictionary. 
        /// This type will be used to retrieve the key in the dictionary</param>
        /// <returns>An Object of type T.</returns>
        public T GetValue<T>(Type key) where T : class
        {
            // A missing key throws KeyNotFoundException. A stored value that is not a T gives null
            // rather than an exception, so a wrong T shows up later as a NullReferenceException.
            return _dict[key] as T;
        }
    }
}
