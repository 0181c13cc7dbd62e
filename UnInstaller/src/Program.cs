/*
 * Removes leftover per-user update registration keys, then silently uninstalls two MSI products
 * found by display name. Each product is looked up among the installer product entries under the
 * S-1-5-18 user data key. Its stored uninstall command is rewritten into msiexec arguments and run
 * elevated, waiting for each to finish so removals happen one after another.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;

namespace UnInstaller
{
    class Program
    {
        static void Main(string[] args)
        {
            // Runs first and swallows its own errors, so the uninstalls proceed even when the keys
            // are absent.
            CleanMiTongbu();
            Uninstall("Mi Service");
            Uninstall("小米同步基础服务");
        }

        private static string GetUninstallString(string msiName)
        {
            string uninstallString = string.Empty;

            try
            {

                using (RegistryKey productsKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products", RegistryKeyPermissionCheck.ReadSubTree))
                {
                    foreach (string keyName in productsKey.GetSubKeyNames())
                    {
                        using (RegistryKey regKey = productsKey.OpenSubKey(keyName + @"\InstallProperties"))
                        {
                            // Products without InstallProperties yield null and are skipped; the
                            // name match ignores case, and the first match wins.
                            if (regKey != null && string.Equals(Convert.ToString(regKey.GetValue("DisplayName")), msiName, StringComparison.CurrentCultureIgnoreCase))
                            {
                                uninstallString = Convert.ToString(regKey.GetValue("UninstallString"));
                                // Example: "MsiExec.exe /I{GUID}" becomes "/X {GUID} /quiet /qn";
                                // both Replace calls are case-sensitive.
                                uninstallString = uninstallString.Replace("/I", "/X ");
                                uninstallString = uninstallString.Replace("MsiExec.exe", "").Trim();
                                uninstallString = uninstallString + " /quiet /qn";
                                break;
                            }
                        }
                    }
                }

                // Stays empty when nothing matches, which Uninstall treats as nothing to remove.
                return uninstallString;
            }
            catch (Exception ex)
            {
                throw new ApplicationException(ex.Message);
            }
        }

        private static void Uninstall(string msiName)
        {
            var uninstallString = GetUninstallString(msiName);
            if (!string.IsNullOrWhiteSpace(uninstallString))
            {
                // The Runas verb requests elevation and takes effect only with UseShellExecute set
                // to true.
                ProcessStartInfo start = new ProcessStartInfo
                {
                    FileName = "msiexec.exe",
                    Arguments = uninstallString,
                    UseShellExecute = true,
                    Verb = "Runas"
                };
                Process process = Process.Start(start);
                process.WaitForExit();
            }
        }

        private static void CleanMiTongbu()
        {
            try
            {
                using (var reg = Registry.CurrentUser.OpenSubKey(@"Software\Zalvolio Personal Computing\Update\Clients", RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    reg.DeleteSubKeyTree("MiTongbu");
                }
            }
            catch (Exception)
            {
            }

            // Deletes the whole Update key, the parent of Clients; a missing key throws and is
            // ignored.
            try
            {
                using (var reg = Registry.CurrentUser.OpenSubKey(@"Software\Zalvolio Personal Computing", RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    reg.DeleteSubKeyTree("Update");
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
