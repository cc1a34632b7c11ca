/*
 * Holds the bookkeeping records for asynchronous group requests. Each record pairs the cancel ID
 * handed back to the client with the client's transaction ID. The context types add what a later
 * completion needs, such as the items, per-item errors, values or maximum ages. Read and refresh
 * contexts take a data source, while the write and max-age contexts fix it to Device in their
 * constructors. Every constructor that takes arrays turns null into an empty array, so completion
 * code can use them without null checks.
 */
namespace ZalviLor.OPC.DA.Core
{
    /// <summary>
    /// Tracks one request's lifecycle; State starts at Pending and is the only property that can
    /// change after construction.
    /// </summary>
    internal sealed class AsyncRequest
    {
        public AsyncRequest(int cancelId, int transactionId)
        {
            CancelId = cancelId;
            TransactionId = transactionId;
            State = AsyncRequestState.Pending;
        }

        public int CancelId { get; private set; }
        public int TransactionId { get; private set; }
        public AsyncRequestState State { get; set; }
    }

    internal class AsyncRequestContext
    {
        public AsyncRequestContext(int cancelId, int transactionId, OpcDataSource dataSource, GroupItem[] items, int[] errors)
        {
            CancelId = cancelId;
            TransactionId = transactionId;
            DataSource = dataSource;
            // Non-null arrays are stored as given, not copied, so they stay shared with the
            // caller.
            Items = items ?? new GroupItem[0];
            Errors = errors ?? new int[0];
        }

        public int CancelId { get; private set; }
        public int TransactionId { get; private set; }
        public OpcDataSource DataSource { get; private set; }
        public GroupItem[] Items { get; private set; }
        public int[] Errors { get; private set; }
    }

    internal sealed class AsyncWriteContext : AsyncRequestContext
    {
        public AsyncWriteContext(int cancelId, int transactionId, GroupItem[] items, object[] values, int[] errors)
            : base(cancelId, transactionId, OpcDataSource.Device, items, errors)
        {
            Values = values ?? new object[0];
        }

        public object[] Values { get; private set; }
    }

    internal sealed class AsyncReadMaxAgeContext : AsyncRequestContext
    {
        public AsyncReadMaxAgeContext(int cancelId, int transactionId, GroupItem[] items, int[] errors, int[] maxAges)
            : base(cancelId, transactionId, OpcDataSource.Device, items, errors)
        {
            // One array of maximum ages held alongside Items; null becomes an empty array.
            MaxAges = maxAges ?? new int[0];
        }

        public int[] MaxAges { get; private set; }
    }

    internal sealed class AsyncWriteVqtContext : AsyncRequestContext
    {
        public AsyncWriteVqtContext(int cancelId, int transactionId, GroupItem[] items, OpcItemVqt[] values, int[] errors)
            : base(cancelId, transactionId, OpcDataSource.Device, items, errors)
        {
            Values = values ?? new OpcItemVqt[0];
        }

        public OpcItemVqt[] Values { get; private set; }
    }

    /// <summary>
    /// Refresh contexts hold no item list, only the two IDs and the data source.
    /// </summary>
    internal sealed class AsyncRefreshContext
    {
        public AsyncRefreshContext(int cancelId, int transactionId, OpcDataSource dataSource)
        {
            CancelId = cancelId;
            TransactionId = transactionId;
            DataSource = dataSource;
        }

        public int CancelId { get; private set; }
        public int TransactionId { get; private set; }
        public OpcDataSource DataSource { get; private set; }
    }

    internal sealed class AsyncRefreshMaxAgeContext
    {
        public AsyncRefreshMaxAgeContext(int cancelId, int transactionId, int maxAge)
        {
            CancelId = cancelId;
            TransactionId = transactionId;
            // A single maximum age covers the whole refresh, unlike the per-item array in the read
            // context.
            MaxAge = maxAge;
        }

        public int CancelId { get; private set; }
        public int TransactionId { get; private set; }
        public int MaxAge { get; private set; }
    }
}
