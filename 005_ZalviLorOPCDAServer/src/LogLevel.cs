/*
 * Orders log severities numerically; Trace and Prompt sort below Info.
 */
namespace ZalviLor.OPC.DAServer
{
    internal enum LogLevel
    {
        Trace = -2,
        Prompt = -1,
        Info = 0,
        Warning = 1,
        Error = 2,
        System = 99,
    }
}
