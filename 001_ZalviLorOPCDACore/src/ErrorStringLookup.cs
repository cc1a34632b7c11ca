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
                case unchecked((int)0x0000_0000): return "Success";
                case unchecked((int)0x0000_0001): return "Partial success";
                // Codes are written as unsigned hex. `unchecked` lets values at or above
                // 0x8000_0000 wrap into negative ints, so they compare against the signed
                // parameter: 0x8000_4005 becomes -2147467259.
                case unchecked((int)0x8000_4005): return "Unspecified failure";
                case unchecked((int)0x8007_0057): return "Invalid argument";
                case unchecked((int)0xC004_0001): return "Invalid server handle";
                case unchecked((int)0xC004_0005): return "The requested operation is not valid for a public group";
                case unchecked((int)0xC004_0004): return "Requested data type is not supported";
                case unchecked((int)0xC004_0006): return "The item does not support the requested access rights";
                case unchecked((int)0xC004_0007): return "Unknown item id";
                case unchecked((int)0xC004_0008): return "Invalid item id";
                case unchecked((int)0xC004_000A): return "Unknown item path";
                case unchecked((int)0xC004_000C): return "Duplicate group name";
                case unchecked((int)0xC004_0203): return "Unknown property id";
                case unchecked((int)0x8004_0202): return "The sink does not support the required callback interface";
                case unchecked((int)0x8004_0200): return "No connection for the specified cookie or interface";
                case unchecked((int)0x8000_4002): return "No such interface supported";
                default:
                    // X8 pads to eight digits and shows negatives in two's complement: 16 gives
                    // HRESULT 0x00000010, and -1 gives HRESULT 0xFFFFFFFF.
                    return "HRESULT 0x" + code.ToString("X8", CultureInfo.InvariantCulture);
            }
        }
    }
}
