// Stand-in for Burn, WiX's native bootstrapper engine, which does not run here. It keeps the
// bundle's string variables in memory and writes the log to the console; what no caller uses
// throws NotSupportedException.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Burn
{
    public class BurnEngine : IBootstrapperEngine
    {
        const int E_NOTFOUND = unchecked((int)0x80070490);
        const int E_MOREDATA = unchecked((int)0x800700EA);

        public readonly Dictionary<string, string> Variables;

        public BurnEngine(Dictionary<string, string> variables)
        {
            Variables = variables;
        }

        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            string value;
            if (!Variables.TryGetValue(wzVariable, out value))
                return E_NOTFOUND;
            if (wzValue == IntPtr.Zero || pcchValue <= value.Length)
            {
                pcchValue = value.Length + 1;
                return E_MOREDATA;
            }
            Marshal.Copy((value + "\0").ToCharArray(), 0, wzValue, value.Length + 1);
            pcchValue = value.Length;
            return 0;
        }

        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            Variables[wzVariable] = Marshal.PtrToStringUni(wzValue);
        }

        /// <summary>
        /// Burn writes these messages to the bundle's log file, but this stub prints them to the
        /// console.
        /// </summary>
        public void Log(LogLevel level, string wzMessage)
        {
            Console.WriteLine("{0}: {1}", level, wzMessage);
        }

        /// <summary>
        /// This member and every one below throw NotSupportedException, where Burn would carry out
        /// the request. Detect, Plan, Apply and Quit therefore cannot drive a run here, and the
        /// host raises the application's events itself.
        /// </summary>
        public void GetPackageCount(out int pcPackages) { throw new NotSupportedException(); }
        public int GetVariableNumeric(string wzVariable, out long pllValue) { throw new NotSupportedException(); }
        public int GetVariableVersion(string wzVariable, out long pqwValue) { throw new NotSupportedException(); }
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotSupportedException(); }
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotSupportedException(); }
        public void EvaluateCondition(string wzCondition, out bool pf) { throw new NotSupportedException(); }
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) { throw new NotSupportedException(); }
        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) { throw new NotSupportedException(); }
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) { throw new NotSupportedException(); }
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) { throw new NotSupportedException(); }
        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) { throw new NotSupportedException(); }
        public void SetVariableNumeric(string wzVariable, long llValue) { throw new NotSupportedException(); }
        public void SetVariableVersion(string wzVariable, long qwValue) { throw new NotSupportedException(); }
        public void CloseSplashScreen() { throw new NotSupportedException(); }
        public void Detect(IntPtr hwndParent) { throw new NotSupportedException(); }
        public void Plan(LaunchAction action) { throw new NotSupportedException(); }
        public int Elevate(IntPtr hwndParent) { throw new NotSupportedException(); }
        public void Apply(IntPtr hwndParent) { throw new NotSupportedException(); }
        public void Quit(int dwExitCode) { throw new NotSupportedException(); }
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) { throw new NotSupportedException(); }
    }
}
