/*
 * Counts the self-test's checks and prints each one as it is recorded, so the console shows the
 * run as it goes. Summary is the closing line that OpcDaTestClient.Run prints.
 */
using System;
using System.Globalization;

namespace ZalviLor.OPC.DAServer
{
    internal sealed class SelfTestReport
    {
        internal int Passed { get; private set; }
        internal int Failed { get; private set; }

        internal void Check(string name, bool passed, string detail = null)
        {
            if (passed)
            {
                Passed++;
            }
            else
            {
                Failed++;
            }
            Console.WriteLine((passed ? "  [PASS] " : "  [FAIL] ") + name + (string.IsNullOrEmpty(detail) ? string.Empty : " — " + detail));
        }

        internal string Summary
        {
            get { return string.Format(CultureInfo.InvariantCulture, "自测{0}: passed={1}, failed={2}", Failed == 0 ? "通过" : "失败", Passed, Failed); }
        }
    }
}
