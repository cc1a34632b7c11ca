/*
 * Receives the server's COM callbacks for a subscribed group and hands each data-change push to
 * the delegate given at construction, as parallel arrays of client handles, values, qualities and
 * timestamps. Read, write and cancel completions are ignored.
 */
using System;
using System.Runtime.InteropServices;
using ZalviLor.OPC.DA.Core;

/// <summary>IOPCDataCallback 的客户端实现（COM ConnectionPoint 回调）。
/// 订阅 group 后服务器通过这些 callback 推送值，省去每次手动 SyncRead。
/// 
/// 关键参数的意义：
/// - phClientItems：本次回调中各 item 的 ClientHandle，即客户端添加 item 时传入的句柄
/// - pvValues / qcValues / ftTimeStamps：每个 item 的值 + Quality + OPC 服务器时间戳</summary>
[ComVisible(true)]
public sealed class DaDataSink : IOPCDataCallback
{
    private readonly Action<int[], object[], short[], OpcFileTime[]> _onDataChange;
    /// <summary>
    /// Goes up once per OnDataChange call, even when no delegate was supplied, so it counts
    /// callbacks rather than items.
    /// </summary>
    internal int DataChangeCount;

    public DaDataSink(Action<int[], object[], short[], OpcFileTime[]> onChanged)
    {
        _onDataChange = onChanged;
    }

    public void OnDataChange(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror,
        int dwCount, int[] phClientItems, object[] pvValues, short[] qcValues,
        OpcFileTime[] ftTimeStamps, int[] dwErrors)
    {
        DataChangeCount++;
        // Group handle, transaction id, dwCount and per-item error codes are not passed on; the
        // four arrays share one index per item.
        _onDataChange?.Invoke(phClientItems, pvValues, qcValues, ftTimeStamps);
    }

    public void OnReadComplete(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror,
        int dwCount, int[] phClientItems, object[] pvValues, short[] qcValues,
        OpcFileTime[] ftTimeStamps, int[] dwErrors) { }

    public void OnWriteComplete(int dwTransid, int hGroup, int hrMastererr,
        int dwCount, int[] pClientItems, int[] pwErrors) { }

    public void OnCancelComplete(int dwTransid, int hGroup) { }
}
