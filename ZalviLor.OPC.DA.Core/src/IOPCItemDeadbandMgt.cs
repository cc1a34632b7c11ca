/*
 * Declares the COM contract for giving individual items their own percent deadband instead of the
 * one set on the group. All three methods take dwCount server handles and return one error per
 * handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace ZalviLor.OPC.DA.Core
{
    [ComVisible(true), Guid("5946DA93-8B39-4EC8-AB3D-AA73DF5BC86F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCItemDeadbandMgt
    {
        /// <summary>
        /// Each handle phServer[i] is paired with pPercentDeadband[i], which is marshaled as a
        /// four-byte float.
        /// </summary>
        [PreserveSig]
        int SetItemDeadband(
            int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R4, SizeParamIndex = 0)] float[] pPercentDeadband,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out int[] ppErrors);

        [PreserveSig]
        int GetItemDeadband(
            int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R4, SizeParamIndex = 0)] out float[] ppPercentDeadband,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out int[] ppErrors);

        /// <summary>
        /// Clearing an item's deadband removes the per-item value set by SetItemDeadband.
        /// </summary>
        [PreserveSig]
        int ClearItemDeadband(
            int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out int[] ppErrors);
    }
}
