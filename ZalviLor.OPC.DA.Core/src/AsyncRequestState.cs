/*
 * Lists the three states an asynchronous request can be in.
 */
namespace ZalviLor.OPC.DA.Core
{
    internal enum AsyncRequestState
    {
        Pending = 0,
        Completed = 1,
        Cancelled = 2
    }
}
