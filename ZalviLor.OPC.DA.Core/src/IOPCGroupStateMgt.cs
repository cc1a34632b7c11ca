/*
 * Declares the first COM contract for reading and changing a data-access group's state, renaming
 * it, and cloning it. Every method returns its HRESULT as an int.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZalviLor.OPC.DA.Core
{
    [ComVisible(true), Guid("39C13A50-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCGroupStateMgt
    {
        /// <summary>
        /// The group name comes back as a raw string pointer that the caller converts and releases.
        /// pActive is a numeric BOOL, where nonzero means active.
        /// </summary>
        [PreserveSig]
        int GetState(
            out int pUpdateRate,
            out int pActive,
            out IntPtr ppName,
            out int pTimeBias,
            out float pPercentDeadband,
            out int pLCID,
            out int phClientGroup,
            out int phServerGroup);

        /// <summary>
        /// IntPtr.Zero for an input keeps that setting as it is. The update rate the server settled
        /// on always comes back in pRevisedUpdateRate.
        /// </summary>
        [PreserveSig]
        int SetState(
            IntPtr pRequestedUpdateRate,
            out int pRevisedUpdateRate,
            IntPtr pActive,
            IntPtr pTimeBias,
            IntPtr pPercentDeadband,
            IntPtr pLCID,
            IntPtr phClientGroup);

        [PreserveSig]
        int SetName([MarshalAs(UnmanagedType.LPWStr)] string szName);

        [PreserveSig]
        int CloneGroup(
            [MarshalAs(UnmanagedType.LPWStr)] string szName,
            [In] ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppUnk);
    }
}
