/*
 * Tests for the enablerRegLookUp extension. Each test builds the application through the Burn and
 * WixInstallBA stubs, raises its detect and apply events directly, and checks the bundle's
 * variables, the view model, files in its own scratch folder and backups in the temp folder. Start
 * comes first in each test, because it replaces the static models that later settings write to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Burn;
using EnablerRegLookUp;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using Xunit;

// The extension and the host stand-in keep their state in statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class EnablerRegLookUpTests : IDisposable
{
    static readonly string s_scratch = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scratch");
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, and Dispose
    /// deletes it again.
    /// </summary>
    readonly string m_dir = Path.Combine(s_scratch, Guid.NewGuid().ToString());
    Dictionary<string, string> m_variables;

    /// <summary>
    /// Runs once, before the first test. It deletes any scratch tree and points Mono's file
    /// registry into it, so the registry starts empty on each run. This has to happen before any
    /// registry access.
    /// </summary>
    static EnablerRegLookUpTests()
    {
        if (Directory.Exists(s_scratch))
            Directory.Delete(s_scratch, true);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(s_scratch, "registry"));
    }

    /// <summary>
    /// Only this test's folder is removed. Registry keys, backups in the temp folder and WMI
    /// instances remain.
    /// </summary>
    public void Dispose()
    {
        if (Directory.Exists(m_dir))
            Directory.Delete(m_dir, true);
    }

    /// <summary>Creates the application as Burn does and registers the extension with it.</summary>
    IBootstrapperApplication Start(bool majorUpgrade, params string[] variables)
    {
        // Each argument is split at its first '='. A repeated name makes ToDictionary throw. The
        // engine writes into this same dictionary, so the asserts read the extension's results
        // from m_variables.
        m_variables = variables.ToDictionary(v => v.Substring(0, v.IndexOf('=')), v => v.Substring(v.IndexOf('=') + 1));
        Command command = default(Command);
        IBootstrapperApplication application = new BootstrapperApplicationFactory().Create(new BurnEngine(m_variables), ref command);
        WixInstallBA.WixInstallBA.SetupViewModel.IsMajorUpgrade = majorUpgrade;
        new enablerRegLookUp().Register((BootstrapperApplication)application);
        return application;
    }

    /// <summary>
    /// The file's content is m_dir itself, so BackupsOfWorkSpaceSetupCfg can pick out this test's
    /// backups by content. The returned text is a Start argument.
    /// </summary>
    string WriteWorkSpaceSetupCfg()
    {
        Directory.CreateDirectory(Path.Combine(m_dir, "Configuration"));
        File.WriteAllText(Path.Combine(m_dir, "Configuration", "WorkSpaceSetup.cfg"), m_dir);
        return "ConfigurationDirectory_V1=" + m_dir;
    }

    string[] BackupsOfWorkSpaceSetupCfg()
    {
        string bentley = Path.Combine(Path.GetTempPath(), "Bentley");
        // A missing backup folder gives an empty array.
        return Directory.Exists(bentley) ? Directory.GetFiles(bentley).Where(f => File.ReadAllText(f) == m_dir).ToArray() : new string[0];
    }

    /// <summary>
    /// Adds an installed-product entry under a random key and gives the current bundle the same
    /// upgrade code in braced form, so the two match. Call it after Start.
    /// </summary>
    void InstalledProduct(string configurationPath)
    {
        string upgradeCode = Guid.NewGuid().ToString("B");
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Bentley\Installed_Products\" + Guid.NewGuid()))
        {
            key.SetValue("BundleUpgradeCode", upgradeCode);
            key.SetValue("ConfigurationPath", configurationPath);
        }
        WixInstallBA.WixInstallBA.SetupModel.BootstrapperApplicationData.WixBundleProperties = new WixInstallBA.WixBundleProperties { UpgradeCode = upgradeCode };
    }

    [Fact]
    public void DetectCompleteBacksUpWorkSpaceSetupCfgOnMajorUpgrade()
    {
        Start(true, WriteWorkSpaceSetupCfg()).OnDetectComplete(0);

        string[] backups = BackupsOfWorkSpaceSetupCfg();
        Assert.Single(backups);
        // Dispose leaves the temp folder alone, so the test deletes its backup itself.
        File.Delete(backups[0]);
    }

    [Fact]
    public void ApplyCompleteRestoresWorkSpaceSetupCfgAndDeletesBackup()
    {
        IBootstrapperApplication application = Start(true, WriteWorkSpaceSetupCfg());
        application.OnDetectComplete(0);
        // Removing the folder after detect imitates the upgrade. Apply complete must then write
        // the file back and delete the backup.
        Directory.Delete(Path.Combine(m_dir, "Configuration"), true);

        application.OnApplyComplete(0, ApplyRestart.None);

        Assert.Equal(m_dir, File.ReadAllText(Path.Combine(m_dir, "Configuration", "WorkSpaceSetup.cfg")));
        Assert.Empty(BackupsOfWorkSpaceSetupCfg());
    }

    [Fact]
    public void NotMajorUpgradeTakesNoBackupAndNoConfigurationPath()
    {
        // The product matches the bundle, but without a major upgrade there is no backup.
        // SharedConfigurationDirectoryText also stays at the null that Start's fresh view model
        // holds.
        IBootstrapperApplication application = Start(false, WriteWorkSpaceSetupCfg());
        InstalledProduct(m_dir);

        application.OnDetectComplete(0);

        Assert.Empty(BackupsOfWorkSpaceSetupCfg());
        Assert.Null(WixInstallBA.WixInstallBA.SetupViewModel.SharedConfigurationDirectoryText);
    }

    [Fact]
    public void DetectCompleteWarnsOnUninstallWhenObjectEnablerListsProduct()
    {
        string productCode = "{00000000-0000-0000-0000-000000000001}";
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Autodesk\Enablers\Civil3D\" + productCode).Dispose();
        // The warning text is read from the extension's resources. The non-empty assert keeps the
        // equality check meaningful.
        string warning = new System.Resources.ResourceManager("ObjectEnablerLookUpExtension.objectEnablerExtResource", typeof(enablerRegLookUp).Assembly).GetString("warnAutoCivilInstalled");

        Start(false, "BeVarProductCode_PowerProductPackage=" + productCode).OnDetectComplete(0);
        Assert.False(string.IsNullOrEmpty(warning));
        Assert.Equal(warning, m_variables["BeWarningOnUninstall"]);

        // An existing warning is kept, and a product code that is not listed leaves the variable
        // unset.
        Start(false, "BeVarProductCode_PowerProductPackage=" + productCode, "BeWarningOnUninstall=kept").OnDetectComplete(0);
        Assert.Equal("kept", m_variables["BeWarningOnUninstall"]);

        Start(false, "BeVarProductCode_PowerProductPackage={0}").OnDetectComplete(0);
        Assert.False(m_variables.ContainsKey("BeWarningOnUninstall"));
    }

    [Fact]
    public void DetectCompleteFindsConfigurationPathOfThisBundle()
    {
        IBootstrapperApplication application = Start(true, "ConfigurationDirectory_V1=" + m_dir);
        InstalledProduct(Path.Combine(m_dir, "Configuration"));
        application.OnDetectComplete(0);
        Assert.Equal(Path.Combine(m_dir, @"Configuration\"), WixInstallBA.WixInstallBA.SetupViewModel.SharedConfigurationDirectoryText);

        string custom = Path.Combine(m_dir, "custom");
        Directory.CreateDirectory(custom);
        // The line starting with # is skipped. The other line, with spaces around '=' trimmed and
        // slashes turned into backslashes, gives C:\Custom\Config\.
        File.WriteAllLines(Path.Combine(custom, "ConfigurationSetup.cfg"), new[] { "#_USTN_CUSTOM_CONFIGURATION=C:/old/", "_USTN_CUSTOM_CONFIGURATION = C:/Custom/Config/" });
        application = Start(true, "ConfigurationDirectory_V1=" + Path.Combine(m_dir, "default"));
        InstalledProduct(custom);
        application.OnDetectComplete(0);
        Assert.Equal(@"C:\Custom\Config\", WixInstallBA.WixInstallBA.SetupViewModel.SharedConfigurationDirectoryText);

        // An empty value gives an empty string, not null.
        File.WriteAllLines(Path.Combine(custom, "ConfigurationSetup.cfg"), new[] { "_USTN_CUSTOM_CONFIGURATION = " });
        application = Start(true, "ConfigurationDirectory_V1=" + Path.Combine(m_dir, "default"));
        InstalledProduct(custom);
        application.OnDetectComplete(0);
        Assert.Equal("", WixInstallBA.WixInstallBA.SetupViewModel.SharedConfigurationDirectoryText);
    }

    [Fact]
    public void DetectBeginSetsBeKBNotFoundWhenUpdateIsMissing()
    {
        // A set BeLayoutGUID, or BeSkipKBCheck=1, skips the update check.
        Start(false, "BeLayoutGUID={1}").OnDetectBegin(false, 0);
        Assert.False(m_variables.ContainsKey("BeKBNotFound"));
        Start(false, "BeSkipKBCheck=1").OnDetectBegin(false, 0);
        Assert.False(m_variables.ContainsKey("BeKBNotFound"));

        Start(false).OnDetectBegin(false, 0);
        Assert.True(m_variables.ContainsKey("BeKBNotFound") && m_variables["BeKBNotFound"] == "KB2919355",
            "BeKBNotFound is not KB2919355; the check runs only where Environment.OSVersion (under Mono, the Linux kernel's version) lies between 6.2 and 7.0, currently " + Environment.OSVersion.Version);

        // The stub keeps this instance for the rest of the run, so later tests see it as well.
        ManagementObjectSearcher.AddInstance("Win32_QuickFixEngineering", new Dictionary<string, object> { { "HotFixID", "KB2919355" } });
        Start(false).OnDetectBegin(false, 0);
        Assert.False(m_variables.ContainsKey("BeKBNotFound"));
    }
}
