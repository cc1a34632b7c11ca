/*
 * Decides whether a requested interface ID is one the group object reports as supported, by
 * comparing it against a fixed table of GUIDs. The fields are built once when the class is first
 * used and never change afterwards. So the check has no shared mutable state and can run on many
 * threads at once.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalviLor.OPC.DA.Core
{
    /// <summary>
    /// Answers "which COM interfaces does OPCServer.OPCGroup advertise?" from a fixed
    /// list of interface IDs.
    /// </summary>
    internal static class ComInterfaceSupport
    {
        /// <summary>
        /// Each GUID is parsed from its string once, at type initialization, and is used only in
        /// equality tests against riid.
        /// </summary>
        private static readonly Guid GroupStateMgtGuid       = new Guid("39C13A50-011E-11D0-9675-0020AFD8ADB3");
        private static readonly Guid GroupStateMgt2Guid      = new Guid("8E368666-D72E-4F78-87ED-647611C61C9F");
        private static readonly Guid PublicGroupStateMgtGuid = new Guid("39C13A51-011E-11D0-9675-0020AFD8ADB3");
        private static readonly Guid ItemMgtGuid             = new Guid("39C13A54-011E-11D0-9675-0020AFD8ADB3");
        private static readonly Guid SyncIoGuid              = new Guid("39C13A52-011E-11D0-9675-0020AFD8ADB3");
        private static readonly Guid AsyncIo2Guid            = new Guid("39C13A71-011E-11D0-9675-0020AFD8ADB3");
        private static readonly Guid SyncIo2Guid             = new Guid("730F5F0F-55B1-4C81-9E18-FF8A0904E1FA");
        private static readonly Guid AsyncIo3Guid            = new Guid("0967B97B-36EF-423E-B6F8-6BFF1E40D39D");
        private static readonly Guid ItemDeadbandMgtGuid     = new Guid("5946DA93-8B39-4EC8-AB3D-AA73DF5BC86F");
        private static readonly Guid ItemSamplingMgtGuid     = new Guid("3E22D313-F08B-41A5-86C8-95E95CB49FFC");
        private static readonly Guid ConnectionPointContainerGuid = new Guid("B196B284-BAB4-101A-B69C-00AA00341D07");
        internal static readonly Guid IUnknownGuid           = new Guid("00000000-0000-0000-C000-000000000046");

        /// <summary>
        /// Returns true only for Guid.Empty or an exact match with one of the twelve fields; every
        /// other ID returns false. The comparisons short-circuit at the first match, and their
        /// order does not change the result.
        /// </summary>
        public static bool IsSupportedGroupInterface(Guid riid) =>
            riid == Guid.Empty ||
            riid == IUnknownGuid ||
            riid == GroupStateMgtGuid ||
            riid == GroupStateMgt2Guid ||
            riid == PublicGroupStateMgtGuid ||
            riid == ItemMgtGuid ||
            riid == SyncIoGuid ||
            riid == AsyncIo2Guid ||
            riid == SyncIo2Guid ||
            riid == AsyncIo3Guid ||
            riid == ItemDeadbandMgtGuid ||
            riid == ItemSamplingMgtGuid ||
            riid == ConnectionPointContainerGuid;
    }
}
