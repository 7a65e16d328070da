/*
 * Plugs extra checks into a WiX bootstrapper. Register stores the engine and subscribes handlers
 * to the detect and apply events, and each handler reads or writes shared setup state through the
 * static SetupModel and SetupViewModel. Before detection, it may set BeKBNotFound when a required
 * Windows update is missing. After detection, it backs up the workspace configuration file on a
 * major upgrade, sets an uninstall warning if a given product code is registered under an enablers
 * registry key, and works out the shared configuration directory. After apply, it copies the
 * backed-up file back over the upgraded one and deletes the temporary copy.
 */
using System;
using System.Collections.Generic;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using WixInstallBA;

namespace EnablerRegLookUp
{
    /// <summary>
    /// Holds only the engine, the single pending workspace backup and the list of required KBs;
    /// every other piece of state lives in the static setup models.
    /// </summary>
    public class enablerRegLookUp : WixInstallBA.IBeBootstrapperApplication
    {
        private const string BE_SKIP_KB_CHECK_PROPERTY = "BeSkipKBCheck";
        private const string BE_KB_NOT_FOUND_PROPERTY = "BeKBNotFound";
        /// <summary>
        /// Stays null until Register runs. Every handler logs through it, so Register must be
        /// called before the bootstrapper raises any of the subscribed events.
        /// </summary>
        Engine _engine = null;
        /// <summary>
        /// Set by the DetectComplete backup handler and used by the ApplyComplete handler. It stays
        /// null when no backup was made, and then the restore does nothing.
        /// </summary>
        ObjectEnablerLookUpExtension.FileBackup m_workSpaceBackup = null;
        /// <summary>
        /// Checked in list order, but the search stops at the first missing KB.
        /// </summary>
        List<string> m_requiredKBs = new List<string>() { "KB2919355" };
        public enablerRegLookUp()
        {
        }

        /// <summary>
        /// DetectComplete handlers run in the order they are subscribed, so the workspace backup is
        /// taken before the configuration path is read. ApplyComplete restores the backup after the
        /// upgrade has replaced files. DetectBegin runs the Windows update check.
        /// </summary>
        public void Register(BootstrapperApplication baApplication)
        {
            _engine = baApplication.Engine;
            baApplication.DetectBegin += new EventHandler<DetectBeginEventArgs>(this.baApplication_KBDetectBegin);
            baApplication.DetectComplete += new EventHandler<DetectCompleteEventArgs>(this.baApplication_DetectWorkSpaceSetupCfg);
            baApplication.ApplyComplete += new EventHandler<ApplyCompleteEventArgs>(this.baApplication_ApplyCompleteWorkSpaceSetupCfg);
            // These two DetectComplete handlers come after the backup handler. Each guards its own
            // work, and neither reads the other's result.
            baApplication.DetectComplete += new EventHandler<DetectCompleteEventArgs>(this.baApplication_DetectObjectEnabler);
            baApplication.DetectComplete += new EventHandler<DetectCompleteEventArgs>(this.baCustomConfigurationPath);
        }

        /// <summary>
        /// Runs the required-KB check before detection and records missing KBs in BeKBNotFound.
        /// Every early return leaves that variable untouched, and any exception is logged and
        /// swallowed so detection still goes ahead.
        /// </summary>
        void baApplication_KBDetectBegin(object sender, DetectBeginEventArgs e)
        {
            try
            {
                // A non-empty BeLayoutGUID means the bundle runs from a deployment image, and the
                // check is skipped there.
                if (!string.IsNullOrEmpty(WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("BeLayoutGUID")))
                {
                    _engine.Log(LogLevel.Standard, string.Format("KBDetectBegin: Current Image is running from Deployment Image. Hence, not checking for KB. BeLayoutGUID={0}", WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("BeLayoutGUID")));
                    return;
                }

                _engine.Log(LogLevel.Standard, string.Format("KBDetectBegin: Current Image is not running from a Deployment Image."));
                // Unknown is allowed alongside Install and UpdateReplace, so a launch without a
                // specific action is still checked. Other actions, such as Uninstall or Repair,
                // return here.
                List<LaunchAction> allowedList = new List<LaunchAction>() { LaunchAction.Install, LaunchAction.UpdateReplace, LaunchAction.Unknown };
                if (!allowedList.Contains(WixInstallBA.WixInstallBA.SetupModel.Command.Action))
                {
                    _engine.Log(LogLevel.Standard, string.Format("KBDetectBegin: Skip checking for KB for as LaunchAction={0}", WixInstallBA.WixInstallBA.SetupModel.Command.Action.ToString()));
                    return;
                }

                _engine.Log(LogLevel.Standard, string.Format("KBDetectBegin: Current action is allowed to executed for KB check. ActionName={0}", WixInstallBA.WixInstallBA.SetupModel.Command.Action.ToString()));

                // Any non-empty value of BeSkipKBCheck, even "0", turns the check off.
                string property = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable(BE_SKIP_KB_CHECK_PROPERTY);
                if (!string.IsNullOrEmpty(property))
                {
                    _engine.Log(LogLevel.Standard, string.Format("KBDetectBegin: Skip checking for KB for as Property is defined {0}={1}", BE_SKIP_KB_CHECK_PROPERTY, property));
                    return;
                }

                _engine.Log(LogLevel.Standard, string.Format("KBDetectBegin: Variable {0} is not set to a value, hence, continuing with KB check.", BE_SKIP_KB_CHECK_PROPERTY));

                Version win10 = new Version("7.0.0.0");
                Version win8_1 = new Version("6.2");

                Version osVersion = Environment.OSVersion.Version;
                if (osVersion >= win10 || osVersion <= win8_1)
                {
                    _engine.Log(LogLevel.Standard, string.Format("Skip checking for KB for this version of OS {0}", osVersion.ToString()));
                    return;
                }
                _engine.Log(LogLevel.Standard, string.Format("KBDetectBegin: Current OS version is in range to skip the check, hence, continuing with KB check. OSVersion={0}.", osVersion.ToString()));
                List<string> kbNotFound = new List<string>();
                foreach (var kb in m_requiredKBs)
                {
                    if (!KBCheck.IsKBInstalled(kb, _engine))
                    {
                        kbNotFound.Add(kb);
                        _engine.Log(LogLevel.Standard, string.Format("KBDetectBegin: KB {0} is not found on the machine, hence, adding it to not found list.", kb));
                        // The break stops at the first missing KB, so BeKBNotFound names only that
                        // one even if the list grows.
                        break;
                    }
                }
                if (kbNotFound.Count > 0)
                {
                    _engine.Log(LogLevel.Standard, string.Format("KBDetectBegin: Absent KB count is {0}, hence, setting hte property {1}", kbNotFound.Count.ToString(), BE_KB_NOT_FOUND_PROPERTY));
                    // The value is a semicolon-joined list, for example "KB2919355". When nothing
                    // is missing the variable is not written at all, so any value it already had
                    // stays.
                    WixInstallBA.WixInstallBA.SetupModel.SetStringVariable(BE_KB_NOT_FOUND_PROPERTY, string.Join(";", kbNotFound.ToArray()));
                }
            }
            catch (Exception ex)
            {
                _engine.Log(LogLevel.Standard, string.Format("Failed to check for Windows Updates with error {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Copies the backed-up workspace file back after apply and then deletes the temporary
        /// copy. It acts only on a major upgrade and only if detection stored a backup.
        /// </summary>
        private void baApplication_ApplyCompleteWorkSpaceSetupCfg(object sender, ApplyCompleteEventArgs e)
        {
            if (WixInstallBA.WixInstallBA.SetupViewModel.IsMajorUpgrade != true)
            {
                _engine.Log(LogLevel.Error, string.Format("baApplication_ApplyCompleteWorkSpaceSetupCfg()::Not a major upgrade, no need to back up the WorkspaceSetup.cfg"));
                return;
            }
            if (null != m_workSpaceBackup)
            {
                try
                {
                    _engine.Log(LogLevel.Error, string.Format("Restoring backup file"));
                    // Clean runs whether or not Restore reported success, so the temporary copy is
                    // removed in both cases. An exception from either call is logged and
                    // swallowed.
                    if (m_workSpaceBackup.Restore())
                    {
                        _engine.Log(LogLevel.Error, string.Format("Restored backup file"));
                    }
                    _engine.Log(LogLevel.Error, string.Format("Cleaning backup file"));
                    if (m_workSpaceBackup.Clean())
                    {
                        _engine.Log(LogLevel.Error, string.Format("Deleted backup file"));
                    }
                }
                catch (Exception ex)
                {
                    _engine.Log(LogLevel.Error, string.Format("Cannot clean backup for file Error {0}", ex.ToString()));
                }
            }
        }

        /// <summary>
        /// On a major upgrade, copies the workspace configuration file to a temporary location
        /// during detection, before the upgrade can replace it.
        /// </summary>
        private void baApplication_DetectWorkSpaceSetupCfg(object sender, DetectCompleteEventArgs e)
        {
            if (WixInstallBA.WixInstallBA.SetupViewModel.IsMajorUpgrade != true)
            {
                _engine.Log(LogLevel.Error, string.Format("baApplication_DetectWorkSpaceSetupCfg()::Not a major upgrade, no need to back up the WorkspaceSetup.cfg"));
                return;
            }
            string configurationDir = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("ConfigurationDirectory_V1");
            if (string.IsNullOrEmpty(configurationDir))
            {
                _engine.Log(LogLevel.Standard,"Cannot find any value for [ConfigurationDirectory]");
                return;
            }
            // With ConfigurationDirectory_V1 set to C:\Cfg, the file checked is
            // C:\Cfg\Configuration\WorkSpaceSetup.cfg. If it does not exist, no backup is made and
            // m_workSpaceBackup keeps its previous value.
            string cfgFilePath = System.IO.Path.Combine(System.IO.Path.Combine(configurationDir, "Configuration"), "WorkSpaceSetup.cfg");
            if (System.IO.File.Exists(cfgFilePath))
            {
                _engine.Log(LogLevel.Standard, string.Format("Creating backup for file {0}",cfgFilePath));
                m_workSpaceBackup = new ObjectEnablerLookUpExtension.FileBackup(cfgFilePath, _engine);
                try
                {
                    string fileName = string.Format("{0}-{1}.cfg", WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("WixBundleProviderKey"), "WS");
                    _engine.Log(LogLevel.Error, string.Format("Creating WorkSpacesSetup.cfg backup at {0}",fileName));
                    string backup = m_workSpaceBackup.Create(fileName);
                    _engine.Log(LogLevel.Error, string.Format("Created WorkSpacesSetup.cfg backup at {0}",backup));
                }
                catch (Exception ex)
                {
                    _engine.Log(LogLevel.Error, string.Format("Cannot created backup for file {0}. Error {1}",cfgFilePath,ex.ToString()));
                    // Clearing the field stops ApplyComplete from restoring a backup that was
                    // never fully copied.
                    m_workSpaceBackup = null;
                }
            }
        }

        /// <summary>
        /// Writes a bundle variable only when it is currently empty and the new value is non-empty,
        /// so an existing value is never overwritten and an empty value is never written.
        /// </summary>
        private void SetNullProperty(string propertName, string value)
        {
            if (!string.IsNullOrEmpty(WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable(propertName)))
            {
                _engine.Log(LogLevel.Standard,string.Format("Property alreday has a value {0}",propertName));
                return;
            }
            if (string.IsNullOrEmpty(value))
            {
                _engine.Log(LogLevel.Standard,string.Format("Not value is found while setting {0}",propertName));
                return;
            }
            WixInstallBA.WixInstallBA.SetupModel.SetStringVariable(propertName, value);
        }

        private void baApplication_DetectObjectEnabler(object sender, DetectCompleteEventArgs e)
        {

            // An existing BeWarningOnUninstall is left as it is; the registry search runs only
            // while the warning is still empty.
            if (string.IsNullOrEmpty(WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("BeWarningOnUninstall")))
            {
                // The product code comes from the BeVarProductCode_PowerProductPackage variable.
                // On a match, the warning text is loaded from the extension's resource table.
                if (searchProductCodeInEnabler(WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("BeVarProductCode_PowerProductPackage")))
                {
                    WixInstallBA.WixInstallBA.SetupModel.SetStringVariable("BeWarningOnUninstall", ObjectEnablerLookUpExtension.objectEnablerExtResource.ResourceManager.GetString("warnAutoCivilInstalled"));
                    _engine.Log(LogLevel.Standard, "AutoCad Civil 3D is installed");
                }
            }

        }
        
        /// <summary>
        /// Looks for productCode as the name of a second-level subkey under the Enablers key in the
        /// 64-bit HKLM view. Each enabler subkey is opened in turn and its child key names are
        /// compared with the code.
        /// </summary>
        private bool searchProductCodeInEnabler(string productCode)
        {
            _engine.Log(LogLevel.Standard, "AutoCad Civil 3D ObjectEnabler:Searching");
            RegistryKeyX localmachine = RegistryKeyX.LocalMachine64;

            if(null ==localmachine)
                return false;

            RegistryKeyX enablerKey = localmachine.OpenSubKey(@"SOFTWARE\Autodesk\Enablers", REGOPTIONS.KEY_READ); 

                                                           
            if (null == enablerKey)
            {
                _engine.Log(LogLevel.Standard, "AutoCad Civil 3D ObjectEnabler: AutoCad Civil 3D ObjectEnabler is not installed ");
                return false;
            }   

            using (enablerKey)
            {
                foreach (string enablerName in enablerKey.GetSubKeyNames())
                {
                    // Each enabler is reopened by its full path from the machine root, not from
                    // enablerKey, and is disposed before the next one is opened.
                    using (RegistryKeyX enablerSubKey = localmachine.OpenSubKey(@"SOFTWARE\Autodesk\Enablers\" + enablerName, REGOPTIONS.KEY_READ))
                    {
                        foreach (String sk in enablerSubKey.GetSubKeyNames())
                        {
                            // The comparison is exact and case-sensitive, so a code that differs
                            // only in letter case does not match. The first match returns true.
                            if (sk == productCode)
                            {
                                _engine.Log(LogLevel.Standard, "AutoCad Civil 3D ObjectEnabler: Found registered MicroStation" + productCode);
                                return true;
                            }                                     
                        }                                             
                    }
                }
            }

            _engine.Log(LogLevel.Standard, "AutoCad Civil 3D ObjectEnabler: No registered MicroStation for object enabler");
            return false;
        }

        /// <summary>
        /// On a major upgrade, finds this bundle's installed product in the registry. It then sets
        /// SharedConfigurationDirectoryText either to the default configuration folder or to the
        /// custom path named in that product's ConfigurationSetup.cfg.
        /// </summary>
        private void baCustomConfigurationPath(object sender, DetectCompleteEventArgs e)
        {
            _engine.Log(LogLevel.Error, string.Format("baCustomConfigurationPath:Start"));
            if (WixInstallBA.WixInstallBA.SetupViewModel.IsMajorUpgrade == true)
            {
                RegistryKeyX localmachine = null;
                RegistryKeyX installedProductsKey = null;
                RegistryKeyX appVersionKey = null;
                string line = null;
                string upgradeCode = null;
                try
                {
                    // The registry view follows the bundle's bitness, so a 32-bit bundle reads the
                    // 32-bit view of HKLM.
                    localmachine = WixInstallBA.WixInstallBA.SetupModel.IsWin64Bundle ? RegistryKeyX.LocalMachine64 : RegistryKeyX.LocalMachine32;
                    if(null == localmachine)
                    {
                        _engine.Log(LogLevel.Error, string.Format("baCustomConfigurationPath:local machine name not find out"));
                        return;
                    }
                        
                    if (WixInstallBA.WixInstallBA.SetupModel.BootstrapperApplicationData.WixBundleProperties != null)
                    {
                        upgradeCode = WixInstallBA.WixInstallBA.SetupModel.BootstrapperApplicationData.WixBundleProperties.UpgradeCode;
                    }
                    else
                    {
                        _engine.Log(LogLevel.Error, string.Format("baCustomConfigurationPath:bundleupgrade code is not find out"));
                        return;
                    }
                    // When the bundle properties exist but carry no upgrade code, the handler ends
                    // without writing a log entry.
                    if (upgradeCode != null)
                    {
                        using (installedProductsKey = localmachine.OpenSubKey(@"Software\Bentley\Installed_Products", REGOPTIONS.KEY_READ))
                        {

                            // Products are matched by comparing their BundleUpgradeCode value with
                            // this bundle's upgrade code. If installedProductsKey is null, calling
                            // GetSubKeyNames on it throws, and the catch below logs the exception.
                            foreach (String applicationKeyName in installedProductsKey.GetSubKeyNames())
                            {
                                using (appVersionKey = localmachine.OpenSubKey(@"Software\Bentley\Installed_Products\" + applicationKeyName, REGOPTIONS.KEY_READ))
                                {
                                    string productBundleUpgradeCode = (string)appVersionKey.GetValue("BundleUpgradeCode");
                                    // Equals is ordinal and case-sensitive. If a matching product
                                    // has no ConfigurationPath, or its cfg file has no
                                    // _USTN_CUSTOM_CONFIGURATION line outside a comment, the loop
                                    // goes on to the next product.
                                    if (productBundleUpgradeCode != null && productBundleUpgradeCode.Equals(upgradeCode))
                                    {
                                        string configurationPath = (string)appVersionKey.GetValue("ConfigurationPath");
                                        if (configurationPath != null)
                                        {
                                            string configurationDir = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("ConfigurationDirectory_V1");
                                            // If the stored path contains
                                            // ConfigurationDirectory_V1, the default layout is
                                            // assumed. An empty ConfigurationDirectory_V1 does
                                            // not count, so the stored path's file is read.
                                            if (!string.IsNullOrEmpty(configurationDir) && configurationPath.Contains(configurationDir))
                                            {
                                                // counfiguration path will be same as the default path - updating just the Path 
                                                WixInstallBA.WixInstallBA.SetupViewModel.SharedConfigurationDirectoryText = System.IO.Path.Combine(configurationDir, @"Configuration\");
                                                return;
                                            }
                                            else
                                            {
                                                // The file read is ConfigurationSetup.cfg directly
                                                // inside the stored path. If it cannot be opened,
                                                // the exception reaches the outer catch.
                                                using (System.IO.StreamReader reader = new System.IO.StreamReader(System.IO.Path.Combine(configurationPath, "ConfigurationSetup.cfg")))
                                                {
                                                    while ((line = reader.ReadLine()) != null)
                                                    {
                                                        // Lines containing '#' are skipped as comments. After the
                                                        // name, the single separator character is skipped and the
                                                        // spaces around it are trimmed. For example,
                                                        // "_USTN_CUSTOM_CONFIGURATION = C:/x" gives "C:/x".
                                                        if (line.Contains("_USTN_CUSTOM_CONFIGURATION") && !line.Contains("#"))
                                                        {
                                                            // A line that ends at the name or the separator gives
                                                            // an empty path.
                                                            string path = line.Substring(line.IndexOf("_USTN_CUSTOM_CONFIGURATION") + "_USTN_CUSTOM_CONFIGURATION".Length).Trim();
                                                            path = path.Length > 0 ? path.Substring(1).Trim() : path;
                               
                                                            if (path.Length <= 0)
                                                            {
                                                                _engine.Log(LogLevel.Error, string.Format("baCustomConfigurationPath:Custom path does not present configuation directory"));
                                                                // When the setting is found but empty, this clears
                                                                // the directory text, marks that no custom path is
                                                                // present and stops the search.
                                                                WixInstallBA.WixInstallBA.SetupViewModel.IsCustomPathPresent = false;
                                                                WixInstallBA.WixInstallBA.SetupViewModel.SharedConfigurationDirectoryText = "";
                                                                return;
                                                            }
                                                            else
                                                            {
                                                                // Forward slashes become backslashes, so "C:/x/y"
                                                                // gives "C:\x\y". IsCustomPathPresent is not changed
                                                                // on this branch.
                                                                WixInstallBA.WixInstallBA.SetupViewModel.SharedConfigurationDirectoryText = path.Replace('/', '\\');
                                                                return;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
                catch
                {
                    // Every exception in this handler, file errors included, is logged under this
                    // one message. The handler then ends without setting a path.
                    _engine.Log(LogLevel.Error, string.Format("baCustomConfigurationPath:Registery access problem"));
                }
            }
        }
    }
}
