/*
 * Drives the installer's window from end to end and checks what it shows, writes and installs.
 * Each test builds a Host with a chosen product version, service pack and config, then calls
 * RunInstaller with an AppStrings text and the clicks and dialog answers to give. It checks the
 * returned lines, which have the WINDOW, DIALOG and CLOSED form that InstallerUser prints, and
 * then the files, registry keys and database rows left behind. Services is shared with
 * LibraryTests, whose upgrade test takes the same seven names.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace DeviceInstaller.Tests
{
    /// <summary>The installer window, started and clicked through as its user does.</summary>
    public class InstallerTests
    {
        /// <summary>
        /// The seven service names that an upgrade must stop and start; each is checked for both a
        /// "Stopped service" and a "Started service" line in LEUpgrade.log.
        /// </summary>
        internal static readonly string[] Services = { "PMLLogServer", "PMLDDE", "PMLQueryServer", "PMLION", "PMLVIP", "PMLSS", "PMLNetman" };

        [Fact]
        public void Start_ShowsTheTextsOfAppStringsOrTheirDefaults()
        {
            using (var host = new Host(sql: false))
            {
                // Keys are matched despite their case and the spaces around "=": "introtext = ..."
                // still fills the intro box. Install and cancel texts, which are not given, fall
                // back to their defaults, as the expected line shows.
                var output = host.RunInstaller("Title=Meter Driver Setup\nintrotext = Adds the meter driver.\nIdle=Ready\n", "Close");

                Assert.Equal(new[]
                {
                    "WINDOW|Meter Driver Setup|Adds the meter driver.|Click Install to begin the installation.|Click Cancel to exit the wizard.|Ready|Installer version 1.1",
                    "CLOSED",
                }, output);
            }
        }

        [Fact]
        public void Cancel_ClosesTheWindowAndInstallsNothing()
        {
            using (var host = new Host(sql: false, config: true))
            {
                var output = host.RunInstaller(null, "Cancel");

                // Only the first field of each line is compared, so the window's texts do not
                // matter here.
                Assert.Equal(new[] { "WINDOW", "CLOSED" }, output.Select(line => line.Split('|')[0]));
                // An empty SetupLogs folder and no config folder show that cancelling wrote no log
                // and copied nothing.
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(host.Install, "SetupLogs")));
                Assert.False(Directory.Exists(Path.Combine(host.Install, "config")));
            }
        }

        [Fact]
        public void Install_RefusesAnUnlistedVersionAndListsTheSupportedOnes()
        {
            // Product 5.6 SP1 is below both listed versions (5.6 SP2 and 6.0 SP1), so it is
            // refused even though IsVersionLimited is 0.
            using (var host = new Host(sql: false, productVersion: "5.6", servicePack: "1", config: true))
            {
                var output = host.RunInstaller("Version=5.6.2, 6.0.1\nIsVersionLimited=0\n", "Install");

                // Each "major.minor.sp" entry is shown as "major.minor SPsp", so "5.6.2" becomes
                // "5.6 SP2". The verbatim string keeps \n\r as backslash pairs, matching the
                // escapes InstallerUser writes for real line breaks.
                Assert.Equal(@"DIALOG|Device Driver Installer|This device driver can only be installed on the following versions of ION Enterprise:\n\r5.6 SP2\n\r6.0 SP1\n\r or greater\n\r", output[1]);
                Assert.Equal("CLOSED", output[2]);
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(host.Install, "SetupLogs")));
                Assert.False(Directory.Exists(Path.Combine(host.Install, "config")));
            }
        }

        /// <summary>
        /// Each case gives the product version and service pack, the Version entry of AppStrings,
        /// and the expected outcome.
        /// </summary>
        [Theory]
        [InlineData("5.6", "2", "Version=5.6.2", "accepted")] // exact match
        [InlineData("5.6", "3", "Version=5.6.2\nIsVersionLimited=0", "accepted")] // later service pack, not limited
        [InlineData("6.0", "0", "Version=5.6.2\nIsVersionLimited=0", "accepted")] // later version, not limited
        [InlineData("5.6", "3", "Version=5.6.2", "refused")] // later service pack, limited
        [InlineData("5.6", "2", "Version=56", "error")] // an entry without a dot
        public void Install_AppliesTheVersionRules(string version, string servicePack, string appStrings, string expected)
        {
            using (var host = new Host(productVersion: version, servicePack: servicePack))
            {
                // Index 1 is the first dialog after the WINDOW line; the two "OK" answers close
                // any dialogs that follow.
                string dialog = host.RunInstaller(appStrings + "\n", "Install", "OK", "OK")[1];

                // An accepted version opens the setup log before anything else happens.
                string outcome = File.Exists(Path.Combine(host.Install, "SetupLogs", "DeviceDrivers.Log")) ? "accepted"
                    : dialog.Contains("can only be installed on the following versions") ? "refused"
                    : dialog.StartsWith("DIALOG||An error occured.  Setup will now abort.") ? "error" : dialog;
                // With Version=5.6.2 and no IsVersionLimited=0, SP3 is refused even though it is
                // later, while "56" has no dot and ends in the abort dialog.
                Assert.Equal(expected, outcome);
            }
        }

        [Fact]
        public void Install_CopiesTheConfigAndImportsTheDevice()
        {
            using (var host = new Host(config: true))
            {
                string config = Path.Combine(host.Install, "config");
                Directory.CreateDirectory(config);
                File.WriteAllText(Path.Combine(config, "a.txt"), "old");
                // An earlier device key holds a string, binary, multi-string and expand-string
                // value, so the backup checked in the second run must copy each kind unchanged.
                using (RegistryKey earlier = Registry.LocalMachine.CreateSubKey(host.RegKey + @"\DeviceInfo\l2_meter"))
                {
                    earlier.SetValue("Earlier", "1");
                    earlier.SetValue("Bytes", new byte[] { 1, 2 }, RegistryValueKind.Binary);
                    earlier.SetValue("Lines", new[] { "a", "b" }, RegistryValueKind.MultiString);
                    earlier.SetValue("Path", @"%HOME%\x", RegistryValueKind.ExpandString);
                }

                // No AppStrings text is given, so the installer runs on its defaults.
                var output = host.RunInstaller(null, "Install");

                Assert.Equal("DIALOG|Installation is complete.|Installation is complete.", output[1]);
                string log = host.Log("DeviceDrivers.Log");
                // These log lines are checked only for presence, so their order is not asserted.
                foreach (string step in new[] { "Creating Importer...", "Installer version is 1.1", "Installing to " + host.Install,
                    "already exists and will be backed up.", "Finished Copying Files...", "Backing up existing registry key for l2_meter.",
                    "Creating new registry key for l2_meter.", "Adding device type L2_Meter to the database.", "Installation Complete" })
                    Assert.Contains(step, log);
                // a.txt is overwritten with the new copy, and exactly one timestamped a.txt.*.BAK
                // keeps the old text.
                Assert.Equal("new", File.ReadAllText(Path.Combine(config, "a.txt")));
                Assert.Equal("old", File.ReadAllText(Directory.GetFiles(config, "a.txt.*.BAK").Single()));
                Assert.Equal("new", File.ReadAllText(Path.Combine(config, "sub", "b.txt")));
                // The device key is replaced rather than merged, so "Earlier" is gone while the
                // firmware and template subkeys are written.
                using (RegistryKey device = Registry.LocalMachine.OpenSubKey(host.RegKey + @"\DeviceInfo\l2_meter"))
                {
                    Assert.Null(device.GetValue("Earlier"));
                    Assert.Equal("L2_Meter_4W.fwn", device.OpenSubKey("DefaultFirmware").GetValue("4W-WYE"));
                    Assert.Equal("L2_Meter_4W.dgm", device.OpenSubKey(@"TemplateStrings\4W-WYE").GetValue("Default"));
                }
                const string row = "SELECT DisplayName, TreeFile, MapFile, EthernetSupport, TranslatorId, UnsolicitedTickPeriod_ms FROM DeviceType WHERE Type = @p0";
                // One DeviceType row is expected, with its display name, tree and map files,
                // EthernetSupport 1, TranslatorId 1 and a 32000 ms tick period.
                Assert.Equal(new[] { new object[] { "L2 Meter", "L2_Meter.dtr", "L2_Meter.map", 1, 1, 32000 } }, host.Sql("ION_Network", row, "L2_Meter"));

                // Again: the row is updated (its original logged) and the backup key is kept as it was.
                // A second later, since the .BAK name counts whole seconds and a.txt's would be taken.
                System.Threading.Thread.Sleep(1000);
                // Renaming every row lets the log line check that the overwritten entry is logged
                // with its values before the update.
                host.Sql("ION_Network", "UPDATE DeviceType SET DisplayName = @p0", "Renamed");
                output = host.RunInstaller(null, "Install");

                Assert.Equal("DIALOG|Installation is complete.|Installation is complete.", output[1]);
                log = host.Log("DeviceDrivers.Log");
                Assert.Contains("Device L2_Meter already exists in the deviceType table and will be overwritten.  The original entry was:", log);
                Assert.Contains("DisplayName='Renamed',", log);
                Assert.Contains("Back up registry key alreay exists for l2_meter.", log);
                // The second install puts "L2 Meter" back over "Renamed".
                Assert.Equal("L2 Meter", host.Sql("ION_Network", row, "L2_Meter").Single()[0]);
                using (RegistryKey backup = Registry.LocalMachine.OpenSubKey(host.RegKey + @"\DeviceInfo\l2_meter_bak"))
                {
                    // The _bak key still holds the first run's four values and not the replaced
                    // key's.
                    Assert.Equal(new[] { "Bytes", "Earlier", "Lines", "Path" }, backup.GetValueNames().OrderBy(name => name));
                    Assert.Equal(new byte[] { 1, 2 }, backup.GetValue("Bytes"));
                    Assert.Equal(new[] { "a", "b" }, backup.GetValue("Lines"));
                    Assert.Equal(@"%HOME%\x", backup.GetValue("Path", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                }
            }
        }

        [Fact]
        public void InstallWithUpgrade_NoCancelsEverythingYesInstallsAndUpgrades()
        {
            using (var host = new Host(config: true))
            {
                Seed.Types(host);
                Seed.Device(host, 1, "Meter1", Seed.LEType);

                // "No" answers the warning that all ION services will be stopped, and the run
                // cancels before any file is copied or any device changed.
                var output = host.RunInstaller("DoUpgrade=1\n", "Install", "No");

                Assert.StartsWith("DIALOG|Device Driver Installer|All ION Services will be stopped and restarted.", output[1]);
                Assert.Equal("DIALOG|Installation Cancelled.|Installation Cancelled.", output[2]);
                Assert.False(Directory.Exists(Path.Combine(host.Install, "config")));
                // Device 1 still has the LE type (1) after the refusal.
                Assert.Equal(Seed.LEType, host.Sql("ION_Network", "SELECT DeviceTypeID FROM Device").Single()[0]);

                // With "Yes", index 2 is the completion dialog, since index 1 is again the
                // services warning.
                output = host.RunInstaller("DoUpgrade=1\n", "Install", "Yes");

                Assert.Equal("DIALOG|Installation is complete.|Installation is complete.", output[2]);
                Assert.True(File.Exists(Path.Combine(host.Install, "config", "a.txt")));
                Assert.Contains("Upgrading device Meter1", host.Log("DeviceDrivers.Log"));
                Seed.AssertUpgraded(host, 1, "Meter1");
                string upgradeLog = host.Log("LEUpgrade.log");
                foreach (string service in Services)
                {
                    Assert.Contains("Stopped service " + service, upgradeLog);
                    Assert.Contains("Started service " + service, upgradeLog);
                }
            }
        }
    }
}
