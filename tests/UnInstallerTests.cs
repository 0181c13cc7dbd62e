/*
 * Runs the built UnInstaller.exe under Mono against a throwaway machine registry, with a stubs
 * folder placed first on PATH so the msiexec.exe found there is the one started. Each test seeds
 * installer product entries and current-user vendor keys. It then compares the lines printed to
 * standard output and checks which keys remain.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class UnInstallerTests
    {
        /// <summary>
        /// Seed names each product key by its code with the braces removed and gives it an
        /// InstallProperties subkey.
        /// </summary>
        private const string Products = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products";
        private const string Vendor = @"Software\Zalvolio Personal Computing";

        /// <summary>
        /// Runs before any member of this class is used, so the variable is already set when these
        /// tests first touch the registry; the fresh GUID folder keeps runs from sharing state.
        /// </summary>
        static UnInstallerTests()
        {
            // Mono keeps LocalMachine in this folder; it is read when the registry is first touched.
            var machineStore = Path.Combine(Path.GetTempPath(), "uninstaller-registry-" + Guid.NewGuid());
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", machineStore);
        }

        [Fact]
        public void RemovesTheUpdateTreeAndUninstallsBothProducts()
        {
            Seed(("{11111111-1111-1111-1111-111111111111}", "MI SERVICE"),
                ("{22222222-2222-2222-2222-222222222222}", "小米同步基础服务"),
                ("{33333333-3333-3333-3333-333333333333}", "Other Product"));
            Registry.CurrentUser.CreateSubKey(Vendor + @"\Update\Clients\MiTongbu").Dispose();
            Registry.CurrentUser.CreateSubKey(Vendor + @"\Sibling").Dispose();

            var output = RunUnInstaller();

            // Only the first two seeded products are expected to be uninstalled, in seeding order
            // and with the quiet flags, while the third is left alone.
            Assert.Equal(new[]
            {
                "msiexec.exe /X {11111111-1111-1111-1111-111111111111} /quiet /qn",
                "msiexec.exe /X {22222222-2222-2222-2222-222222222222} /quiet /qn"
            }, output);
            // The Update subtree is gone but its sibling survives; the vendor key is then deleted
            // so the next test starts empty.
            Assert.Null(Registry.CurrentUser.OpenSubKey(Vendor + @"\Update"));
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(Vendor + @"\Sibling"));
            Registry.CurrentUser.DeleteSubKeyTree(Vendor);
        }

        [Fact]
        public void StartsNothingWhenNoProductMatches()
        {
            Seed(("{33333333-3333-3333-3333-333333333333}", "Other Product"));
            Registry.CurrentUser.CreateSubKey(Vendor + @"\Update\Clients").Dispose();

            Assert.Empty(RunUnInstaller());
            Assert.Null(Registry.CurrentUser.OpenSubKey(Vendor + @"\Update"));
            Registry.CurrentUser.DeleteSubKeyTree(Vendor);
        }

        private static void Seed(params (string Code, string Name)[] products)
        {
            // Passing false makes the delete do nothing when the key is absent, as on a first run.
            Registry.LocalMachine.DeleteSubKeyTree(Products, false);
            foreach (var product in products)
            {
                using (var key = Registry.LocalMachine.CreateSubKey(Products + @"\" + product.Code.Trim('{', '}') + @"\InstallProperties"))
                {
                    key.SetValue("DisplayName", product.Name);
                    key.SetValue("UninstallString", "MsiExec.exe /I" + product.Code);
                }
            }
        }

        private static string[] RunUnInstaller()
        {
            var here = AppDomain.CurrentDomain.BaseDirectory;
            var stubs = Path.GetFullPath(Path.Combine(here, "..", "..", "..", "..", "stubs"));
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(here, "UnInstaller.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // Putting the stubs folder first makes its tools win the PATH lookup, and only for the
            // child process.
            start.EnvironmentVariables["PATH"] = stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (var process = Process.Start(start))
            {
                // Reading all output before WaitForExit avoids a deadlock if the child fills the
                // redirected pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                // Dropping empty entries turns no output into an empty array, which
                // StartsNothingWhenNoProductMatches relies on.
                return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}
