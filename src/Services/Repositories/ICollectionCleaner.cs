namespace Melnotro.Sdk.Ids.Services.Repositories
{
    /// <summary>
    /// Defines functionality for collection cleaning work.
    /// </summary>
    /// <typeparam name="TKey">The key type.</typeparam>
    public interface ICollectionCleaner<in TKey>
    {
        /// <summary>
        /// Attempts the removal of a key-value pair from the collection.
        /// </summary>
        /// <param name="key">The key to remove.</param>
        /// <returns>Whether the removal was successful.</returns>
        bool TryRemove(TKey key);
    }
}
