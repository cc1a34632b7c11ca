/*
 * Implements the COM enumerator pattern over fixed arrays of strings, COM objects and item
 * attribute records, each keeping a cursor into an array it never modifies. The shared helper
 * class holds the argument check for Next and the cursor arithmetic for Skip. As a result, the
 * string and object enumerators give the same results: 0 when the full count was produced, 1 when
 * the end cut it short, and E_INVALIDARG for bad arguments. Clone shares the array and copies the
 * cursor, so a clone resumes where its source stood and then moves on independently.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ZalviLor.OPC.DA.Core
{
    internal sealed class ComEnumeratorBehavior
    {
        /// <summary>
        /// True for a non-positive count, a buffer shorter than the count, or a count above one
        /// with no fetched-count pointer; a request for exactly one item may omit that pointer.
        /// </summary>
        public static bool IsNextRequestInvalid(int requestedCount, int bufferLength, IntPtr fetchedCountPointer)
        {
            return requestedCount <= 0 || bufferLength < requestedCount || (requestedCount != 1 && fetchedCountPointer == IntPtr.Zero);
        }

        /// <summary>
        /// Advances index by at most the items left and returns 0 when all count items were
        /// skipped, or 1 when the end came first. Example: index 8, total 10, count 5 gives
        /// remaining 2, index 10 and result 1. A negative count returns E_INVALIDARG and leaves
        /// index untouched.
        /// </summary>
        public static int GetSkipResult(ref int index, int count, int totalCount)
        {
            if (count < 0)
            {
                return HResults.E_INVALIDARG;
            }

            var remaining = Math.Max(0, totalCount - index);
            var skipped = Math.Min(count, remaining);
            index += skipped;
            return skipped == count ? 0 : 1;
        }
    }

    /// <summary>
    /// COM 枚举器：字符串序列（IEnumString）。
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("DD6A2B99-BFD8-4E0B-B8F4-3F51E979A6E8")]
    public class StringEnumerator : IEnumString
    {
        private readonly string[] _values;
        private int _index;

        public StringEnumerator(string[] values)
        {
            // A null array becomes empty, so every call reaches the end at once instead of
            // failing.
            _values = values ?? new string[0];
        }

        public void Clone(out IEnumString ppEnum)
        {
            var clone = new StringEnumerator(_values);
            clone._index = _index;
            ppEnum = clone;
        }

        public int Next(int celt, string[] rgelt, IntPtr pceltFetched)
        {
            if (rgelt == null || ComEnumeratorBehavior.IsNextRequestInvalid(celt, rgelt.Length, pceltFetched))
            {
                return HResults.E_INVALIDARG;
            }

            int count = 0;
            // Copies until the request, the remaining values or the buffer runs out; the check
            // above already ensures the buffer holds celt entries. Example: celt 3 with 2 values
            // left copies 2, writes 2 to pceltFetched and returns 1.
            while (count < celt && _index < _values.Length && count < rgelt.Length)
            {
                rgelt[count] = _values[_index];
                _index++;
                count++;
            }

            if (pceltFetched != IntPtr.Zero)
            {
                Marshal.WriteInt32(pceltFetched, count);
            }

            return count == celt ? 0 : 1;
        }

        public void Reset()
        {
            _index = 0;
        }

        public int Skip(int celt)
        {
            return ComEnumeratorBehavior.GetSkipResult(ref _index, celt, _values.Length);
        }
    }

    /// <summary>
    /// COM 枚举器：IUnknown 列表（IOPCEnumUnknown）。
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("A0EFD65F-D2F2-4A74-9870-EDC2B63FF5CB")]
    public class UnknownEnumerator : IOpcEnumUnknown
    {
        private readonly object[] _values;
        private int _index;

        public UnknownEnumerator(object[] values)
        {
            _values = values ?? new object[0];
        }

        public void Clone(out IOpcEnumUnknown ppEnum)
        {
            var clone = new UnknownEnumerator(_values);
            clone._index = _index;
            ppEnum = clone;
        }

        public int Next(int celt, object[] rgelt, IntPtr pceltFetched)
        {
            if (rgelt == null || ComEnumeratorBehavior.IsNextRequestInvalid(celt, rgelt.Length, pceltFetched))
            {
                return HResults.E_INVALIDARG;
            }

            int count = 0;
            while (count < celt && _index < _values.Length && count < rgelt.Length)
            {
                rgelt[count] = _values[_index];
                _index++;
                count++;
            }

            if (pceltFetched != IntPtr.Zero)
            {
                Marshal.WriteInt32(pceltFetched, count);
            }

            return count == celt ? 0 : 1;
        }

        public void Reset()
        {
            _index = 0;
        }

        public int Skip(int celt)
        {
            return ComEnumeratorBehavior.GetSkipResult(ref _index, celt, _values.Length);
        }
    }

    /// <summary>
    /// COM 枚举器：条目属性列表（IEnumOPCItemAttributes）。
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("C6F3D176-5515-43F2-8706-496D3406F24F")]
    public class OpcItemAttributesEnumerator : IEnumOPCItemAttributes
    {
        private readonly OpcItemAttributes[] _values;
        private int _index;

        public OpcItemAttributesEnumerator(OpcItemAttributes[] values)
        {
            _values = values ?? new OpcItemAttributes[0];
        }

        public void Clone(out IEnumOPCItemAttributes ppEnum)
        {
            var clone = new OpcItemAttributesEnumerator(_values);
            clone._index = _index;
            ppEnum = clone;
        }

        public int Next(int celt, out IntPtr ppItemArray, out int pceltFetched)
        {
            ppItemArray = IntPtr.Zero;
            pceltFetched = 0;

            // This Next returns an allocated block instead of filling a caller buffer, so only the
            // count needs checking.
            if (celt <= 0)
            {
                return HResults.E_INVALIDARG;
            }

            // The items still available, capped at celt; this is zero once the cursor is at or
            // past the end.
            int count = Math.Min(celt, Math.Max(0, _values.Length - _index));
            if (count > 0)
            {
                var slice = new OpcItemAttributes[count];
                Array.Copy(_values, _index, slice, 0, count);
                try
                {
                    // The block comes from the server's allocator and is handed to the caller
                    // along with the count.
                    ppItemArray = OpcDaServerCom.AllocateItemAttributesArray(slice);
                }
                catch
                {
                    // On failure any partial block is released and the cursor is not moved, so a
                    // retry returns the same items.
                    OpcDaServerCom.FreeItemAttributesArray(ref ppItemArray, count);
                    return HResults.E_FAIL;
                }

                _index += count;
            }

            pceltFetched = count;
            // When count is zero the pointer stays IntPtr.Zero and the result is 1.
            return count == celt ? 0 : 1;
        }

        public void Reset()
        {
            _index = 0;
        }

        public int Skip(int celt)
        {
            return ComEnumeratorBehavior.GetSkipResult(ref _index, celt, _values.Length);
        }
    }
}
