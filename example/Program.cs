// The host's part, as the product's setup does it: Burn creates the bootstrapper application,
// which registers the extension, then raises the detect events, waits for the user and applies.
// Usage: Example.exe [Name=Value ...] [/majorupgrade] [/win64] [/upgradecode=CODE] [/hotfix=KB ...]
using System;
using System.Collections.Generic;
using System.Management;
using Burn;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

static class Program
{
    static void Main(string[] args)
    {
        // The engine keeps the bundle's variables in this dictionary. Command-line values go in
        // first, the extension writes into it during the events, and the loop at the end prints
        // all of it.
        BurnEngine engine = new BurnEngine(new Dictionary<string, string>());
        bool majorUpgrade = false, win64 = false;
        string upgradeCode = null;
        // Any argument other than the four switches must contain '='. The text before the first
        // '=' names the variable, so A=b=c sets A to b=c. /hotfix= can be repeated, and each use
        // adds one WMI update instance.
        foreach (string arg in args)
        {
            if (arg == "/majorupgrade")
                majorUpgrade = true;
            else if (arg == "/win64")
                win64 = true;
            else if (arg.StartsWith("/upgradecode="))
                upgradeCode = arg.Substring("/upgradecode=".Length);
            else if (arg.StartsWith("/hotfix="))
                ManagementObjectSearcher.AddInstance("Win32_QuickFixEngineering", new Dictionary<string, object> { { "HotFixID", arg.Substring("/hotfix=".Length) } });
            else
                engine.Variables[arg.Substring(0, arg.IndexOf('='))] = arg.Substring(arg.IndexOf('=') + 1);
        }

        Command command = default(Command);
        // Create builds the application named by the assembly's BootstrapperApplication attribute.
        // Its constructor sets the static SetupModel and SetupViewModel, so the settings below
        // must come after this call.
        IBootstrapperApplication application = new BootstrapperApplicationFactory().Create(engine, ref command);
        WixInstallBA.WixInstallBA.SetupViewModel.IsMajorUpgrade = majorUpgrade;
        WixInstallBA.WixInstallBA.SetupModel.IsWin64Bundle = win64;
        if (upgradeCode != null)
            WixInstallBA.WixInstallBA.SetupModel.BootstrapperApplicationData.WixBundleProperties = new WixInstallBA.WixBundleProperties { UpgradeCode = upgradeCode };
        new EnablerRegLookUp.enablerRegLookUp().Register((BootstrapperApplication)application);

        // The events are raised directly, in Burn's order. The zeros mean no packages and a
        // success status.
        application.OnDetectBegin(false, 0);
        application.OnDetectComplete(0);
        Console.WriteLine("Detect complete. Press Enter to apply.");
        Console.ReadLine();
        application.OnApplyComplete(0, ApplyRestart.None);

        foreach (KeyValuePair<string, string> variable in engine.Variables)
            Console.WriteLine("{0}={1}", variable.Key, variable.Value);
        Console.WriteLine("SharedConfigurationDirectoryText={0}", WixInstallBA.WixInstallBA.SetupViewModel.SharedConfigurationDirectoryText);
        Console.WriteLine("IsCustomPathPresent={0}", WixInstallBA.WixInstallBA.SetupViewModel.IsCustomPathPresent);
    }
}
