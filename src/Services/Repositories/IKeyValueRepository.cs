namespace Melnotro.Sdk.Ids.Services.Repositories
{
    /// <summary>
    /// Key-value storage provider repository.
    /// </summary>
    /// <typeparam name="TKey">The key type.</typeparam>
    /// <typeparam name="TValue">The value type.</typeparam>
    public interface IKeyValueRepository<in TKey, TValue> : ICollectionCleaner<TKey>
    {
        /// <summary>
        /// Tries to add a new key-value pair to the collection.
        /// </summary>
        /// <param name="key">The key to add. May not be null.</param>
        /// <param name="value">The value to add. May not be null.</param>
        /// <returns>Whether the addition was successful.</returns>
        bool TryAdd(TKey key, TValue value);

        /// <summary>
        /// Attempts the retrieval of a value from the key-value repository.
        /// </summary>
        /// <param name="key">The key to use.</param>
        /// <param name="value">The value obtained.</param>
        /// <returns>Whether the read was successful.</returns>
        bool TryGet(TKey key, out TValue value);
    }
}
