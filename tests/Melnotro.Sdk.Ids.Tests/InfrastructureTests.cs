/*
 * Tests the repository and scope types by handing them disposables that add their own name to a
 * shared list when disposed, so each assertion checks which resources were disposed and in what
 * order. The disposable repository must dispose a removed entry at once and the rest on Dispose,
 * with a second Dispose adding nothing. The plain repository never disposes. The scope runs its
 * callback first and disposes each resource once.
 */
using Melnotro.Sdk.Ids.Infrastructure.Scope;
using Melnotro.Sdk.Ids.Services.Repositories;
using Xunit;

namespace Melnotro.Sdk.Ids.Tests
{
    public class InfrastructureTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so this list starts empty in every
        /// test and collects names in disposal order.
        /// </summary>
        private readonly List<string> disposed = new();

        [Fact]
        public void DisposableObjectRepositoryDisposesWhatItRemovesAndWhatItStillHolds()
        {
            var repository = new DisposableObjectRepository<string, IDisposable>();
            repository.TryAdd("a", this.Resource("a"));
            repository.TryAdd("b", this.Resource("b"));
            // The duplicate key is refused, and the rejected a2 is never disposed, which the later
            // list assertions confirm.
            Assert.False(repository.TryAdd("a", this.Resource("a2")));

            Assert.True(repository.TryRemove("a"));
            Assert.False(repository.TryRemove("a"));
            Assert.Equal(new[] { "a" }, this.disposed);

            repository.Dispose();
            // A second Dispose must not dispose b again, or the list would end with a second b.
            repository.Dispose();
            Assert.Equal(new[] { "a", "b" }, this.disposed);
        }

        [Fact]
        public void KeyValueRepositoryNeverDisposes()
        {
            var repository = new KeyValueRepository<string, IDisposable>();
            repository.TryAdd("a", this.Resource("a"));

            Assert.True(repository.TryRemove("a"));
            Assert.False(repository.TryGet("a", out _));
            Assert.Empty(this.disposed);
        }

        [Fact]
        public void ScopeRunsItsCallbackBeforeItDisposesItsResourcesAndOnlyOnce()
        {
            var scope = new MultiDisposableScope(new[] { this.Resource("first") });
            scope.Add(this.Resource("second"));
            scope.Add(() => this.disposed.Add("callback"));

            scope.Dispose();
            // The repeated Dispose checks that no entry is recorded twice.
            scope.Dispose();

            Assert.Equal("callback", this.disposed[0]);
            // Sorting makes this check independent of the order the two resources are disposed in,
            // while the previous assertion pins the callback first.
            Assert.Equal(new[] { "callback", "first", "second" }, this.disposed.OrderBy(name => name));
        }

        private IDisposable Resource(string name) => new Disposable(() => this.disposed.Add(name));

        private sealed class Disposable : IDisposable
        {
            private readonly Action onDispose;

            public Disposable(Action onDispose) => this.onDispose = onDispose;

            public void Dispose() => this.onDispose();
        }
    }
}
