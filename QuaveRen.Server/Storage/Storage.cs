using System.IO;

namespace QuaveRen.Server.Storage
{
    /// <summary>
    /// Defines behavior of a resource which can be stored into a storage.
    /// </summary>
    public interface IResource
    {
        /// <summary>
        /// Gets identifier of the resource.
        /// <remarks>The identifier should or may not be unique, depending on the storage provider. 
        /// File system storage provider, for example, will require the identifier to be unique.</remarks>
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Saves this instance.
        /// </summary>
        void Save();

        /// <summary>
        /// Loads the data stream.
        /// </summary>
        /// <returns>The data stream.</returns>
        Stream LoadData();

        /// <summary>
        /// Saves the data stream.
        /// </summary>
        /// <param name="data">The data.</param>
        void SaveData(Stream data);
    }

    /// <summary>
    /// Defines behavior of an agent which provides access to storages of different resources.
    /// </summary>
    public interface IStorageProvider
    {
        /// <summary>
        /// Gets an instance of storage of the specified type of resources.
        /// </summary>
        /// <typeparam name="TResource">The type of the resource.</typeparam>
        /// <returns>An instance of the storage object.</returns>
        IStorage<TResource> Get<TResource>() where TResource : IResource;
    }

    /// <summary>
    /// Defines behavior of a storage of resources.
    /// </summary>
    /// <typeparam name="TResource">The type of the resource in storage.</typeparam>
    public interface IStorage<TResource> where TResource : IResource
    {
        /// <summary>
        /// Executes a query and returns the result.
        /// </summary>
        /// <typeparam name="TResult">The type of query result.</typeparam>
        /// <param name="query">The query.</param>
        /// <returns>The data retrieved by the query.</returns>
        TResult Select<TResult>(IQuery<TResource, TResult> query);

        /// <summary>
        /// Inserts a new resource into the storage.
        /// </summary>
        /// <returns>The resource just created in the storage.</returns>
        /// <remarks>
        /// The storage doesn't prevent from creation of two different resources having 
        /// the same identifier <see cref="IResource.Id"/>. Determination of uniqueness is left to the storage providers.
        /// </remarks>
        TResource Insert();
        /// <summary>
        /// Removes a resource from the storage.
        /// </summary>
        /// <param name="resource">The resource to remove.</param>
        void Remove(TResource resource);
    }
}
