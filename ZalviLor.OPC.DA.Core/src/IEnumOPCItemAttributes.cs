/*
 * Declares a COM-visible item-attribute enumerator with a fixed interface ID and IUnknown-only
 * binding; PreserveSig keeps the HRESULTs of Next and Skip as return values, while Reset and Clone
 * return theirs through the runtime, a failure as an exception.
 */
using System.Runtime.InteropServices;

namespace ZalviLor.OPC.DA.Core
{
    [Guid("39C13A55-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    public interface IEnumOPCItemAttributes
    {
        [PreserveSig] int Next(int celt, out System.IntPtr ppItemArray, out int pceltFetched);
        [PreserveSig] int Skip(int celt);
        void Reset();
        void Clone(out IEnumOPCItemAttributes ppEnum);
    }
}
