/*
 * Declares the second group-state COM contract, which adds keep-alive control. It swaps the raw
 * pointers of the first version for typed one-element arrays and a marshaled bool.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZalviLor.OPC.DA.Core
{
    [ComVisible(true), Guid("8E368666-D72E-4F78-87ED-647611C61C9F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCGroupStateMgt2
    {
        [PreserveSig]
        int GetState(
            out int pUpdateRate,
            [MarshalAs(UnmanagedType.Bool)] out bool pActive,
            out IntPtr ppName,
            out int pTimeBias,
            out float pPercentDeadband,
            out int pLCID,
            out int phClientGroup,
            out int phServerGroup);

        /// <summary>
        /// Each one-element array stands in for an optional pointer, and a null array reaches the
        /// server as a null pointer, leaving that setting unchanged. For example, passing new int[]
        /// { 1000 } only in pRequestedUpdateRate requests just a new rate, and the granted rate is
        /// read from pRevisedUpdateRate.
        /// </summary>
        [PreserveSig]
        int SetState(
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 1)] int[] pRequestedUpdateRate,
            out int pRevisedUpdateRate,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Bool, SizeConst = 1)] bool[] pActive,
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 1)] int[] pTimeBias,
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 1)] float[] pPercentDeadband,
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 1)] int[] pLCID,
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 1)] int[] phClientGroup);

        [PreserveSig]
        int SetName([MarshalAs(UnmanagedType.LPWStr)] string szName);

        [PreserveSig]
        int CloneGroup(
            [MarshalAs(UnmanagedType.LPWStr)] string szName,
            [In] ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppUnk);

        /// <summary>
        /// The server may adjust the requested keep-alive time, so the value it applied is returned
        /// separately.
        /// </summary>
        [PreserveSig]
        int SetKeepAlive(
            int dwKeepAliveTime,
            out int pdwRevisedKeepAliveTime);

        [PreserveSig]
        int GetKeepAlive(out int pdwKeepAliveTime);
    }
}
