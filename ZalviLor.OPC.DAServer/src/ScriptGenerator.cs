/*
 * Writes two batch files next to the executable that run it with /register or /unregister,
 * overwriting any existing copies.
 */
using System;
using System.IO;
using System.Text;

namespace ZalviLor.OPC.DAServer
{
    public static class ScriptGenerator
    {
        public static void Generate()
        {
            var executablePath = typeof(Program).Assembly.Location;
            // GetDirectoryName returns null for a root path, and the AppDomain base directory is
            // used in that case.
            var baseDirectory = Path.GetDirectoryName(executablePath) ?? AppDomain.CurrentDomain.BaseDirectory;
            var registerScriptPath = Path.Combine(baseDirectory, "register-opc-da-server.cmd");
            var unregisterScriptPath = Path.Combine(baseDirectory, "unregister-opc-da-server.cmd");

            var registerLines = new[]
            {
                "@echo off",
                "setlocal",
                "\"" + executablePath + "\" /register",
                "if errorlevel 1 exit /b %errorlevel%",
                "echo OPC DA server registered.",
                ""
            };

            var unregisterLines = new[]
            {
                "@echo off",
                "setlocal",
                "\"" + executablePath + "\" /unregister",
                "if errorlevel 1 exit /b %errorlevel%",
                "echo OPC DA server unregistered.",
                ""
            };

            // The trailing empty element makes Join end the text with CRLF.
            File.WriteAllText(registerScriptPath, string.Join("\r\n", registerLines), Encoding.ASCII);
            File.WriteAllText(unregisterScriptPath, string.Join("\r\n", unregisterLines), Encoding.ASCII);
        }
    }
}
