/*
 * Decides whether a Windows update is present by asking WMI's Win32_QuickFixEngineering class for
 * every installed hotfix ID and testing each one against the requested KB name. The caller's
 * bootstrapper engine is used only for logging, so the method keeps no state and can be called
 * repeatedly.
 */
using System;
using System.Management;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace EnablerRegLookUp
{
    internal class KBCheck
    {
        internal static bool IsKBInstalled(string kb,Engine _engine)
        {
            try
            {
                _engine.Log(LogLevel.Standard, string.Format("IsKBInstalled: Checking ManagementObjectSearcher with query={0}.", "SELECT HotFixID FROM Win32_QuickFixEngineering"));
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT HotFixID FROM Win32_QuickFixEngineering");
                ManagementObjectCollection collection = searcher.Get();
                _engine.Log(LogLevel.Standard, string.Format("IsKBInstalled: Got the collection of object with count={0}.", collection.Count.ToString()));


                foreach (ManagementObject hotFix in collection)
                {
                    if (hotFix == null)
                    {
                        continue;
                    }

                    // A try around each entry keeps one unreadable hotfix from ending the scan,
                    // such as one whose HotFixID is null and so throws on ToString. The entry is
                    // logged and the next one is checked.
                    try
                    {
                        string title = hotFix["HotFixID"].ToString();
                        if (!string.IsNullOrEmpty(title))
                        {
                            _engine.Log(LogLevel.Standard, string.Format("IsKBInstalled: Checking for KB={0}, in Title={1}.", kb, title));
                            // Both sides are lowered and compared as a substring, so the match
                            // ignores case and surrounding text: kb "kb2919355" matches HotFixID
                            // "KB2919355". The first match returns at once.
                            if (title.ToLower().Contains(kb.ToLower()))
                            {
                                _engine.Log(LogLevel.Standard, string.Format("IsKBInstalled: KB={0} exist in Title={1}.", kb, title));
                                return true;
                            }
                            else
                            {
                                _engine.Log(LogLevel.Standard, string.Format("IsKBInstalled: KB={0} does not exist in Title={1}.", kb, title));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _engine.Log(LogLevel.Standard, string.Format("IsKBInstalled: Failed to check for hotfix={0}, Error={1}.", hotFix.ToString(), ex.ToString()));
                    }
                }
                _engine.Log(LogLevel.Standard, string.Format("IsKBInstalled: Kb={0} not found in complete collection.", kb));
                // False is returned only after every entry has been read without a match.
                return false;
            }
            catch (Exception ex)
            {
                _engine.Log(LogLevel.Standard, string.Format("IsKBInstalled: Failed to check for Windows Updates with error {0}", ex.ToString()));
            }
            _engine.Log(LogLevel.Standard, string.Format("IsKBInstalled: KB = {0} is not found", kb));
            return true;
        }
    }
}
