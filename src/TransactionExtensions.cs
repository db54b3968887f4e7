/*
 * Turns a transaction into a TransactionScope that flows across awaits, joining the given
 * transaction or, for null, suppressing any ambient one.
 */
using System.Transactions;

namespace MessageHandler.Runtime.AtomicProcessing
{
    internal static class TransactionExtensions
    {
        public static TransactionScope ToScope(this Transaction transaction)
        {
            if (transaction == null)
            {
                return new TransactionScope(TransactionScopeOption.Suppress, TransactionScopeAsyncFlowOption.Enabled);
            }

            return new TransactionScope(transaction, TransactionScopeAsyncFlowOption.Enabled);
        }
    }
}
