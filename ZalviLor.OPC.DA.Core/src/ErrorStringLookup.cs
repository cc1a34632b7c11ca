/*
 * Maps a 32-bit status code to a fixed English message, falling back to the code in hex when no
 * case matches. The fallback text uses the invariant culture, so it reads the same on every
 * machine.
 */
using System.Globalization;

namespace ZalviLor.OPC.DA.Core
{
    /// <summary>
    /// Returns a locale-agnostic English string for known HRESULT codes.
    /// </summary>
    internal static class ErrorStringLookup
    {
        /// <summary>
        /// Stateless switch, so it can be called from any thread; an unmatched code, including any
        /// negative one, takes the default branch instead of failing.
        /// </summary>
        public static string Get(int code)
        {
            switch (code)
            {
                case HResults.S_OK: return "Success";
                case HResults.S_FALSE: return "Partial success";
                case HResults.E_FAIL: return "Unspecified failure";
                case HResults.E_INVALIDARG: return "Invalid argument";
                case HResults.OPC_E_INVALIDHANDLE: return "Invalid server handle";
                case HResults.OPC_E_PUBLIC: return "The requested operation is not valid for a public group";
                case HResults.OPC_E_BADTYPE: return "Requested data type is not supported";
                case HResults.OPC_E_BADRIGHTS: return "The item does not support the requested access rights";
                case HResults.OPC_E_UNKNOWNITEMID: return "Unknown item id";
                case HResults.OPC_E_INVALIDITEMID: return "Invalid item id";
                case HResults.OPC_E_UNKNOWNPATH: return "Unknown item path";
                case HResults.OPC_E_DUPLICATENAME: return "Duplicate group name";
                case HResults.OPC_E_UNKNOWNPROPERTYID: return "Unknown property id";
                case HResults.CONNECT_E_CANNOTCONNECT: return "The sink does not support the required callback interface";
                case HResults.CONNECT_E_NOCONNECTION: return "No connection for the specified cookie or interface";
                case HResults.E_NOINTERFACE: return "No such interface supported";
                default:
                    // X8 pads to eight digits and shows negatives in two's complement: 16 gives
                    // HRESULT 0x00000010, and -1 gives HRESULT 0xFFFFFFFF.
                    return "HRESULT 0x" + code.ToString("X8", CultureInfo.InvariantCulture);
            }
        }
    }
}
