/*
 * Lets clients browse a one-level area tree: the root, plus a single area, RootArea, whose sources
 * are the current tag item IDs. ChangeBrowsePosition moves between these two positions under a
 * lock. BrowseOPCAreas reads the position once, lists areas or sources for it, then filters them
 * by prefix. The qualified-name methods return strings allocated with the COM task allocator.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ZalviLor.OPC.DA.Core
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("B4E33A6C-57D8-4F2A-8D0C-2F1A9B6E7C35")]
    public sealed class OpcDaEventAreaBrowser : IOPCEventAreaBrowser
    {
        internal const string RootArea = "ZalviLor";

        private readonly object _syncRoot = new object();
        /// <summary>
        /// Empty means the root; otherwise the value is RootArea, and no other value is ever
        /// stored.
        /// </summary>
        private string _position = string.Empty;

        public int ChangeBrowsePosition(int dwBrowseDirection, string szString)
        {
            lock (_syncRoot)
            {
                switch (dwBrowseDirection)
                {
                    // Moving up from RootArea returns to the root; moving up from the root fails.
                    case 1: // OPC_BROWSE_UP
                        if (_position.Length == 0)
                        {
                            return HResults.E_FAIL;
                        }
                        _position = string.Empty;
                        return 0;
                    case 2: // OPC_BROWSE_DOWN
                        // Only the root has a child area. The name is compared ignoring case, so
                        // "zalvilor" also succeeds, but the stored value always has RootArea's own
                        // casing.
                        if (_position.Length == 0 && string.Equals(szString, RootArea, StringComparison.OrdinalIgnoreCase))
                        {
                            _position = RootArea;
                            return 0;
                        }
                        return HResults.E_INVALIDARG;
                    case 3: // OPC_BROWSE_TO
                        // A null or blank string goes to the root and RootArea goes to the area.
                        // Anything else is rejected and leaves the position unchanged.
                        if (string.IsNullOrWhiteSpace(szString) || string.Equals(szString, RootArea, StringComparison.OrdinalIgnoreCase))
                        {
                            _position = string.IsNullOrWhiteSpace(szString) ? string.Empty : RootArea;
                            return 0;
                        }
                        return HResults.E_INVALIDARG;
                    default:
                        return HResults.E_INVALIDARG;
                }
            }
        }

        public int BrowseOPCAreas(int dwBrowseFilterType, string szFilterCriteria, out IEnumString ppIEnumString)
        {
            // The position is copied once, so a concurrent change can't affect this call partway
            // through.
            string position;
            lock (_syncRoot)
            {
                position = _position;
            }

            string[] names;
            if (dwBrowseFilterType == 1) // OPC_AREA
            {
                names = position.Length == 0 ? new[] { RootArea } : new string[0];
            }
            else if (dwBrowseFilterType == 2) // OPC_SOURCE
            {
                // Sources are listed at the root as well as inside RootArea, taken from a fresh
                // tag snapshot on every call.
                names = string.Equals(position, RootArea, StringComparison.OrdinalIgnoreCase) || position.Length == 0
                    ? OpcDaServerCom.GetTagSnapshots().Select(snapshot => snapshot.ItemId).ToArray()
                    : new string[0];
            }
            else
            {
                ppIEnumString = null;
                return HResults.E_INVALIDARG;
            }

            // Blank, "*" or "%" mean no filter. Otherwise trailing asterisks are stripped and the
            // rest is used as a case-insensitive prefix: "Tank*" keeps "TANK01" but not "MyTank",
            // and an asterisk elsewhere is matched literally.
            if (!string.IsNullOrWhiteSpace(szFilterCriteria) && szFilterCriteria != "*" && szFilterCriteria != "%")
            {
                var prefix = szFilterCriteria.TrimEnd('*');
                names = names.Where(name => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray();
            }

            ppIEnumString = new StringEnumerator(names);
            return 0;
        }

        public int GetQualifiedAreaName(string szAreaName, out IntPtr pszQualifiedAreaName)
        {
            pszQualifiedAreaName = IntPtr.Zero;
            if (string.IsNullOrWhiteSpace(szAreaName))
            {
                return HResults.E_INVALIDARG;
            }

            // Other names get the root prefix without any existence check, so "Zone1" becomes
            // "ZalviLor.Zone1".
            var qualifiedName = string.Equals(szAreaName, RootArea, StringComparison.OrdinalIgnoreCase)
                ? RootArea
                : RootArea + "." + szAreaName;
            pszQualifiedAreaName = Marshal.StringToCoTaskMemUni(qualifiedName);
            return 0;
        }

        public int GetQualifiedSourceName(string szSourceName, out IntPtr pszQualifiedSourceName)
        {
            pszQualifiedSourceName = IntPtr.Zero;
            if (string.IsNullOrWhiteSpace(szSourceName))
            {
                return HResults.E_INVALIDARG;
            }

            // Source names are returned unchanged, without the area prefix.
            pszQualifiedSourceName = Marshal.StringToCoTaskMemUni(szSourceName);
            return 0;
        }
    }
}
