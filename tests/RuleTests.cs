/*
 * Checks three helpers without the namespace: equality of destinations, rotation and replacement
 * in the circular pool, and the scope made from a transaction that may be null.
 */
using System.Transactions;
using Xunit;

namespace MessageHandler.Runtime.AtomicProcessing.Tests
{
    public class DestinationTests
    {
        [Fact]
        public void QueueDestinationsAreEqualOnlyWithTheSamePathAndConnectionString()
        {
            var destination = new QueueDestination("orders", "Endpoint=sb://a");

            Assert.Equal(destination, new QueueDestination("orders", "Endpoint=sb://a"));
            Assert.Equal(destination.GetHashCode(), new QueueDestination("orders", "Endpoint=sb://a").GetHashCode());
            Assert.NotEqual(destination, new QueueDestination("invoices", "Endpoint=sb://a"));
            // Paths compare case-sensitively, and the next line shows connection strings do too.
            Assert.NotEqual(destination, new QueueDestination("Orders", "Endpoint=sb://a"));
            Assert.NotEqual(destination, new QueueDestination("orders", "Endpoint=sb://A"));
            // A queue and a topic with the same path and connection string are unequal from either
            // side.
            Assert.False(destination.Equals(new TopicDestination("orders", "Endpoint=sb://a")));
            Assert.False(new TopicDestination("orders", "Endpoint=sb://a").Equals(destination));
        }
    }

    public class CircularPoolTests
    {
        [Fact]
        public void GetRotatesThroughItsItems()
        {
            var created = 0;
            // Each created item is its creation number, so 1, 2, 1, 2 shows two items reused in
            // turn and none made beyond the capacity of 2.
            var pool = new CircularPool<int>(2, () => ++created, item => true);

            Assert.Equal(new[] { 1, 2, 1, 2 }, new[] { pool.Get(), pool.Get(), pool.Get(), pool.Get() });
        }

        [Fact]
        public void AnItemThatFailsValidationIsReplacedByANewOne()
        {
            var created = 0;
            // Item 1 fails validation, so the first Get replaces it with 3, the second gives 2,
            // and the third comes back to 3 in the slot item 1 held.
            var pool = new CircularPool<int>(2, () => ++created, item => item != 1);

            Assert.Equal(new[] { 3, 2, 3 }, new[] { pool.Get(), pool.Get(), pool.Get() });
        }

        [Fact]
        public void AnEmptyPoolGivesDefaultUnlessItCreatesOnOverflow()
        {
            Assert.Null(new CircularPool<object>(0, () => new object(), item => true).Get());
            Assert.NotNull(new CircularPool<object>(0, () => new object(), item => true, createOnOverflow: true).Get());
        }
    }

    public class TransactionExtensionsTests
    {
        [Fact]
        public void WithoutATransactionTheScopeSuppressesTheAmbientOne()
        {
            // An outer scope makes a transaction ambient, yet the scope made from null leaves
            // Transaction.Current empty.
            using (new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            using (((Transaction)null).ToScope())
                Assert.Null(Transaction.Current);
        }

        [Fact]
        public void WithATransactionTheScopeRunsInIt()
        {
            using var transaction = new CommittableTransaction();

            using (transaction.ToScope())
                Assert.Equal(transaction, Transaction.Current);
        }
    }
}
