// A plain stand-in for Burn, the native Windows engine that hosts the setup application, so that
// the parts without WPF can run in tests. It keeps the variables in memory, keeps each log line and
// answers Detect with the installed bundle versions it was given; every other call is not supported.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace UISetup.Bootstrapper.Stubs
{
    public class BurnEngine : IBootstrapperEngine
    {
        #region Members

        private const int E_NOTFOUND = unchecked((int)0x80070490);
        private const int E_MOREDATA = unchecked((int)0x800700EA);

        private readonly IBootstrapperApplication application;

        private readonly Version[] installedVersions;

        private readonly Dictionary<string, object> variables = new Dictionary<string, object>();

        #endregion

        #region Constructor

        /// <summary>
        /// Gives the application its Engine, as Burn's managed host does.
        /// </summary>
        public BurnEngine(BootstrapperApplication application, params Version[] installedVersions)
        {
            this.application = application;
            this.installedVersions = installedVersions;
            LogLines = new List<string>();
            Engine engine = (Engine)Activator.CreateInstance(typeof(Engine), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { this }, null);
            typeof(BootstrapperApplication).GetProperty("Engine").GetSetMethod(true).Invoke(application, new object[] { engine });
        }

        #endregion

        #region Properties

        public List<string> LogLines { get; private set; }

        #endregion

        #region IBootstrapperEngine Members

        /// <summary>
        /// Detect calls back at once on the caller's thread and reports only one upgrade related
        /// bundle for each given version, whereas Burn detects on its own engine thread and also
        /// reports packages.
        /// </summary>
        public void Detect(IntPtr hwndParent)
        {
            application.OnDetectBegin(false, 0);
            foreach (Version version in installedVersions)
            {
                application.OnDetectRelatedBundle(Guid.Empty.ToString("B"), RelationType.Upgrade, string.Empty, true, Engine.VersionToLong(version), RelatedOperation.None);
            }
            application.OnDetectComplete(0);
        }

        /// <summary>
        /// The level is ignored and each message is only added to LogLines, whereas Burn writes it
        /// to the bundle's log file.
        /// </summary>
        public void Log(LogLevel level, string wzMessage)
        {
            LogLines.Add(wzMessage);
        }

        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            object value;
            if (!variables.TryGetValue(wzVariable, out value))
            {
                return E_NOTFOUND;
            }

            string text = value.ToString() + '\0';
            if ((wzValue == IntPtr.Zero) || (pcchValue < text.Length))
            {
                pcchValue = text.Length;
                return E_MOREDATA;
            }
            Marshal.Copy(text.ToCharArray(), 0, wzValue, text.Length);
            return 0;
        }

        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            variables[wzVariable] = Marshal.PtrToStringUni(wzValue);
        }

        /// <summary>
        /// Only a variable stored as a number is found, whereas Burn also converts string and
        /// version variables to numbers.
        /// </summary>
        public int GetVariableNumeric(string wzVariable, out long pllValue)
        {
            return Find(wzVariable, out pllValue);
        }

        public void SetVariableNumeric(string wzVariable, long llValue)
        {
            variables[wzVariable] = llValue;
        }

        public int GetVariableVersion(string wzVariable, out long pqwValue)
        {
            Version version;
            int result = Find(wzVariable, out version);
            pqwValue = (result == 0) ? Engine.VersionToLong(version) : 0;
            return result;
        }

        public void SetVariableVersion(string wzVariable, long qwValue)
        {
            variables[wzVariable] = Engine.LongToVersion(qwValue);
        }

        /// <summary>
        /// Apply, Plan and every call below throw NotSupportedException in this stub, whereas Burn
        /// carries them out.
        /// </summary>
        public void Apply(IntPtr hwndParent) { throw new NotSupportedException(); }
        public void CloseSplashScreen() { throw new NotSupportedException(); }
        public int Elevate(IntPtr hwndParent) { throw new NotSupportedException(); }
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotSupportedException(); }
        public void EvaluateCondition(string wzCondition, out bool pf) { throw new NotSupportedException(); }
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotSupportedException(); }
        public void GetPackageCount(out int pcPackages) { throw new NotSupportedException(); }
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) { throw new NotSupportedException(); }
        public void Plan(LaunchAction action) { throw new NotSupportedException(); }
        public void Quit(int dwExitCode) { throw new NotSupportedException(); }
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) { throw new NotSupportedException(); }
        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) { throw new NotSupportedException(); }
        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) { throw new NotSupportedException(); }
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) { throw new NotSupportedException(); }
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) { throw new NotSupportedException(); }

        #endregion

        /// <summary>
        /// A variable of the asked type answers S_OK; an unknown one, or one of another type, E_NOTFOUND.
        /// </summary>
        private int Find<T>(string name, out T value)
        {
            object stored;
            bool found = variables.TryGetValue(name, out stored) && (stored is T);
            value = found ? (T)stored : default(T);
            return found ? 0 : E_NOTFOUND;
        }
    }
}
