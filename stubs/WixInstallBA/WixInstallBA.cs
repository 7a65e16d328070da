// Stand-in for the product's own bootstrapper application (WixInstallBA), which loads this
// extension and is not in this repository. It holds only the members that src/ uses; the host
// (the example program or a test) sets the values that the real application would detect.
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(WixInstallBA.WixInstallBA))]

namespace WixInstallBA
{
    public interface IBeBootstrapperApplication
    {
        void Register(BootstrapperApplication baApplication);
    }

    public class WixInstallBA : BootstrapperApplication
    {
        public static SetupModel SetupModel { get; private set; }
        public static SetupViewModel SetupViewModel { get; private set; }

        public WixInstallBA()
        {
            SetupModel = new SetupModel(this);
            SetupViewModel = new SetupViewModel();
        }

        protected override void Run()
        {
        }
    }

    public class SetupModel
    {
        readonly BootstrapperApplication m_application;

        public SetupModel(BootstrapperApplication application)
        {
            m_application = application;
        }

        public Command Command { get { return m_application.Command; } }
        public bool IsWin64Bundle { get; set; }
        public BootstrapperApplicationData BootstrapperApplicationData { get; } = new BootstrapperApplicationData();

        /// <summary>The bundle's string variable, or an empty string when it is not set.</summary>
        public string SafeStringVariable(string name)
        {
            Engine engine = m_application.Engine;
            return engine.StringVariables.Contains(name) ? engine.StringVariables[name] : string.Empty;
        }

        public void SetStringVariable(string name, string value)
        {
            m_application.Engine.StringVariables[name] = value;
        }
    }

    public class BootstrapperApplicationData
    {
        public WixBundleProperties WixBundleProperties { get; set; }
    }

    public class WixBundleProperties
    {
        public string UpgradeCode { get; set; }
    }

    public class SetupViewModel
    {
        public bool IsMajorUpgrade { get; set; }
        public string SharedConfigurationDirectoryText { get; set; }
        public bool IsCustomPathPresent { get; set; }
    }
}
