using System.Collections.Generic;

namespace QuaveRen.Server.Security
{
    /// <summary>
	/// Provides the methods to interact with the user data and database. 
	/// </summary>
    public interface IExtensibleMembershipProvider
    {
        /// <summary>
        /// Gets the specific data from the key-data list using the specified user name and key.
        /// </summary>
        /// <param name="username">User name.</param>
        /// <param name="key">Key object.</param>
        /// <returns>User data as an array of bytes.</returns>
        byte[] GetUserData(string username, string key);

        /// <summary>
        /// Gets all data from the key-data list using the specified user name.
        /// </summary>
        /// <param name="username">User name.</param>
        /// <returns>List of key-data sets.</returns>
        IDictionary<string, byte[]> FindUserDataByName(string username);

        /// <summary>
        /// Gets all the name-data sets using the specified key object.
        /// </summary>
        /// <param name="key">Key object.</param>
        /// <returns>List of name-data sets.</returns>
        IDictionary<string, byte[]> FindUserDataByKey(string key);

        /// <summary>
        /// Updates the data the specified key-data set using the user name and key.
        /// </summary>
        /// <param name="username">User name.</param>
        /// <param name="key">Key object.</param>
        /// <param name="data">Data to update.</param>
        void UpdateUserData(string username, string key, byte[] data);
    }
}
