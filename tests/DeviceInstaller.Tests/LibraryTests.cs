/*
 * Calls the importer, helper and upgrader libraries directly against a Host, outside the installer
 * window. Seed writes the database rows and files a device upgrade works on, and AssertUpgraded
 * checks what a finished upgrade must leave. The importer test counts devices of the configured
 * types, the helper test compares the product registry path with the importer's writes, and the
 * upgrader test covers missing, unmapped and cancelled devices. The map test reads
 * LEUpgradeInfo.xml, then the product's bin\LEUpgrade.xml, as that file is changed, broken,
 * deleted and restored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ManagementConsole.Business;
using Microsoft.Win32;
using RaldaZa.L2DeviceDriver.Helper;
using ValreNex.ION_E_L2DeviceDriverImporter;
using Xunit;

namespace DeviceInstaller.Tests
{
    /// <summary>
    /// Devices as the host keeps them: the LE type of LEUpgradeInfo.xml ("L2 Meter"), its native
    /// type ("Meter") and a type that the map lacks, and a device with its sources, data and
    /// recorders; a device's ION_Network source id is its id + 100, its ION_Data one its id + 200.
    /// </summary>
    static class Seed
    {
        /// <summary>
        /// These values match the ID column of the three DeviceType rows that Types inserts.
        /// </summary>
        public const int LEType = 1, NativeType = 2, OtherType = 3;

        public static void Types(Host host)
        {
            // Only "Meter" has a SerialEntityClassID (11), which AssertUpgraded expects as the
            // upgraded device's EntityClassID.
            host.Sql("ION_Network", "INSERT INTO DeviceType (ID, Type, DisplayName, TreeFile, MapFile, SerialEntityClassID) VALUES " +
                "(1, 'L2_Meter', 'L2 Meter', 'old.dtr', 'old.map', NULL), (2, 'Meter', 'Meter', 'm.dtr', 'm.map', 11), (3, 'Other', 'Other', 'o.dtr', 'o.map', NULL)");
            // "Vln a" has a quantity of its own, "I a" has none.
            host.Sql("ION_Data", "INSERT INTO quantity (ID, name) VALUES (1, 'Volts A'), (2, 'Vln a'), (3, 'Amps A')");
        }

        public static void Device(Host host, int id, string name, int type)
        {
            // For id 1 this writes Device 1, SRC_Source 101 and an IAS_MeasurementAddress row for
            // 101, all with EntityClassID 1 before the upgrade.
            host.Sql("ION_Network", "INSERT INTO Device (ID, Name, DeviceTypeID, EntityClassID) VALUES (@p0, @p1, @p2, 1);" +
                "INSERT INTO SRC_Source (SourceID, Name) VALUES (@p0 + 100, @p1); INSERT INTO IAS_MeasurementAddress (SourceID) VALUES (@p0 + 100)", id, name, type);
            // In ION_Data, id 1 gets source 201, datalogstamp 1 with quantities 1 and 3, recorder
            // 1, and its recorderstate and channel rows.
            host.Sql("ION_Data", "INSERT INTO source (ID, name) VALUES (@p0 + 200, @p1); INSERT INTO datalogstamp (ID, sourceID) VALUES (@p0, @p0 + 200);" +
                "INSERT INTO datalog (datalogstampID, quantityID) VALUES (@p0, 1), (@p0, 3); INSERT INTO recorder (ID, sourceID) VALUES (@p0, @p0 + 200);" +
                "INSERT INTO recorderstate (recorderID) VALUES (@p0); INSERT INTO channel (recorderID) VALUES (@p0)", id, name);
            // A file named after the device under PML_USER\trees, which AssertUpgraded expects to
            // be deleted.
            Directory.CreateDirectory(Path.Combine(host.Settings["PML_USER"], "trees"));
            File.WriteAllText(Path.Combine(host.Settings["PML_USER"], "trees", name), "cached tree");
        }

        public static void AssertUpgraded(Host host, int id, string name)
        {
            // After an upgrade the device has the native type (2) and Meter's entity class 11.
            Assert.Equal(new[] { new object[] { NativeType, 11 } }, host.Sql("ION_Network", "SELECT DeviceTypeID, EntityClassID FROM Device WHERE ID = @p0", id));
            // The measurement address of source id + 100 is removed.
            Assert.Empty(host.Sql("ION_Network", "SELECT SourceID FROM IAS_MeasurementAddress WHERE SourceID = @p0 + 100", id));
            // "Volts A" data now carry "Vln a"; "I a" is mapped to the quantity of "Amps A".
            Assert.Equal(new object[] { 2, 3 }, host.Sql("ION_Data", "SELECT quantityID FROM datalog WHERE datalogstampID = @p0 ORDER BY quantityID", id).Select(r => r[0]));
            Assert.Equal(new[] { new object[] { 3 } }, host.Sql("ION_Data", "SELECT quantityID FROM defaultlabelquantity WHERE label = @p0", "I a"));
            // The recorder on source id + 200 is removed with its state and channel rows; for id 1
            // that is recorder 1 on source 201.
            Assert.Empty(host.Sql("ION_Data", "SELECT recorderID FROM recorderstate WHERE recorderID = @p0 UNION ALL SELECT recorderID FROM channel WHERE recorderID = @p0" +
                " UNION ALL SELECT ID FROM recorder WHERE sourceID = @p0 + 200", id));
            Assert.False(File.Exists(Path.Combine(host.Settings["PML_USER"], "trees", name)));
        }
    }

    /// <summary>The libraries' calls, made as another program makes them.</summary>
    public class LibraryTests
    {
        /// <summary>
        /// Both files are read from the installer's folder, where the installer finds them too.
        /// </summary>
        static readonly string DriversFile = Path.Combine(Host.InstallerFolder, "L2_Device_Drivers_config.xml");
        static readonly string UpgradeFile = Path.Combine(Host.InstallerFolder, "LEUpgradeInfo.xml");

        [Fact]
        public void Importer_FindsTheDevicesOfTheConfiguredTypesOnly()
        {
            using (var host = new Host())
            {
                Seed.Types(host);
                // Devices 1 and 3 have type 1 (L2_Meter), 2 has Other and 4 has Meter.
                host.Sql("ION_Network", "INSERT INTO Device (ID, Name, DeviceTypeID) VALUES (1, 'a', 1), (2, 'b', 3), (3, 'c', 1), (4, 'd', 2)");
                var importer = new L2_DD_Importer(StreamWriter.Null, DriversFile);

                Assert.True(importer.AreDeviceInstances());
                // The ids are sorted first, so the order the importer returns them in is not
                // checked.
                Assert.Equal(new object[] { 1, 3 }, importer.GetDeviceIds().ToArray().OrderBy(id => id));

                string unused = Path.Combine(host.Root, "unused.xml");
                File.WriteAllText(unused, "<DeviceDrivers><Device type=\"Unused\" /><Device type=\"L2_Unknown\" /></DeviceDrivers>");
                // Neither type in this file has devices in the table, so no instances are found.
                Assert.False(new L2_DD_Importer(StreamWriter.Null, unused).AreDeviceInstances());
            }
        }

        [Fact]
        public void Helper_GivesTheProductKeyAndTheImporterWritesUnderIt()
        {
            using (var host = new Host())
            {
                // The product path the helper finds is the same key the host set up, which the
                // importer then writes under.
                Assert.Equal(host.RegKey, Helper.GetProductVersionRegPath());

                new L2_DD_Importer(StreamWriter.Null, DriversFile).ImportDeviceDrivers();

                using (RegistryKey firmware = Registry.LocalMachine.OpenSubKey(host.RegKey + @"\DeviceInfo\l2_meter\DefaultFirmware"))
                    Assert.Equal("L2_Meter_4W.fwn", firmware.GetValue("4W-WYE"));
                Assert.Equal(new[] { new object[] { "L2 Meter" } }, host.Sql("ION_Network", "SELECT DisplayName FROM DeviceType WHERE Type = @p0", "L2_Meter"));
            }
        }

        [Fact]
        public void Upgrader_SkipsMissingAndUndefinedDevicesAndStopsOnCancel()
        {
            using (var host = new Host())
            {
                Seed.Types(host);
                Seed.Device(host, 1, "Meter1", Seed.LEType);
                Seed.Device(host, 2, "Other2", Seed.OtherType);
                Seed.Device(host, 3, "Meter3", Seed.LEType);
                Seed.Device(host, 4, "Meter4", Seed.LEType);
                var messages = new List<string>();
                int finished = 0;

                // Progress messages and finish events are collected so the run can be checked
                // after Start returns.
                ILEDeviceUpgrader upgrader = LEDeviceUpgraderFactory.GetLEDeviceUpgrader();
                upgrader.UpgradeProgress += (sender, message) => messages.Add(message);
                upgrader.UpgradeFinished += sender => finished++;
                // PMLDDE is not installed: it is passed over, the upgrade runs and the others restart.
                string[] installed = InstallerTests.Services.Where(service => service != "PMLDDE").ToArray();
                Environment.SetEnvironmentVariable("SERVICE_STANDIN_INSTALLED", string.Join(",", installed));
                // Ids 99 (no such device), 2 (Other, which the map lacks) and 1 are given in that
                // order, so both skips happen before Meter1 is upgraded.
                upgrader.Start("tester", new[] { 99, 2, 1 }, UpgradeFile);
                // Setting the variable to null removes it, so the second run below does not see
                // the list.
                Environment.SetEnvironmentVariable("SERVICE_STANDIN_INSTALLED", null);

                // The missing service is reported by name and the run goes on.
                Assert.Contains("Service PMLDDE was not found on computer '.'.", messages);
                string upgradeLog = host.Log("LEUpgrade.log");
                foreach (string service in installed)
                    Assert.Contains("Started service " + service, upgradeLog);
                Assert.Contains("Device [99] not found, skipped in upgrade.", messages);
                Assert.Contains("Incomplete upgrade definition, upgrade skipped for device: Other2", messages);
                // The skipped device keeps its type, 3.
                Assert.Equal(Seed.OtherType, host.Sql("ION_Network", "SELECT DeviceTypeID FROM Device WHERE ID = 2").Single()[0]);
                Seed.AssertUpgraded(host, 1, "Meter1");
                // One finish event for the whole Start call, not one per device.
                Assert.Equal(1, finished);

                // Cancelled while the first device is upgraded: that one finishes, the next is left.
                // Without a file, the product's bin\LEUpgrade.xml is the map.
                Directory.CreateDirectory(Path.Combine(host.Settings["PML_SYSTEM"], "bin"));
                // The same map is copied to bin\LEUpgrade.xml for the call below that gives no
                // file.
                File.Copy(UpgradeFile, Path.Combine(host.Settings["PML_SYSTEM"], "bin", "LEUpgrade.xml"));
                ILEDeviceUpgrader cancelled = LEDeviceUpgraderFactory.GetLEDeviceUpgrader();
                messages.Clear();
                // Cancel is called from inside the progress handler as soon as the first device
                // starts.
                cancelled.UpgradeProgress += (sender, message) =>
                {
                    messages.Add(message);
                    if (message.StartsWith("Upgrading device"))
                        cancelled.Cancel();
                };
                cancelled.UpgradeFinished += sender => finished++;
                // Ids 3 and 4 are given, and the upgrade is cancelled while device 3 is upgraded.
                cancelled.Start("tester", new[] { 3, 4 });

                Assert.Contains("Upgrade cancelled by user.", messages);
                Assert.DoesNotContain("Upgrading device Meter4", messages);
                Seed.AssertUpgraded(host, 3, "Meter3");
                // Device 4 keeps its LE type because the cancel stops the run before it.
                Assert.Equal(Seed.LEType, host.Sql("ION_Network", "SELECT DeviceTypeID FROM Device WHERE ID = 4").Single()[0]);
                // The cancelled run also raises its finish event, which brings the count to 2.
                Assert.Equal(2, finished);
            }
        }

        [Fact]
        public void UpgradeMap_IsReadCachedReadAgainWhenChangedAndEmptyWhenMissingOrBad()
        {
            using (var host = new Host(sql: false))
            {
                // LEUpgradeInfo.xml holds one entry, mapping "L2 Meter" to "Meter" with two label
                // pairs.
                var info = (LEDeviceUpgradeInfo)Assert.Single(LEDeviceUpgradeInfo.GetLEDeviceUpgradeMap(UpgradeFile));
                Assert.Equal(new[] { "L2 Meter", "Meter" }, new[] { info.LEDeviceType, info.NativeDeviceType });
                Assert.Equal(new[] { "Volts A>Vln a", "Amps A>I a" },
                    info.Labels.Cast<LEDeviceUpgradeInfo.LEDeviceLableInfo>().Select(label => label.LELabel + ">" + label.NativeLabel));

                // Without a file: the product's bin\LEUpgrade.xml.
                string file = Path.Combine(host.Settings["PML_SYSTEM"], "bin", "LEUpgrade.xml");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // IsLEDeviceType checks the LE name only, so "New", the native name, is false.
                File.WriteAllText(file, "<Map><DeviceType LE=\"Old\" Native=\"New\" /></Map>");
                Assert.True(LEDeviceUpgradeInfo.IsLEDeviceType("Old"));
                Assert.False(LEDeviceUpgradeInfo.IsLEDeviceType("New"));

                File.WriteAllText(file, "<Map><DeviceType LE=\"Older\" Native=\"New\" /></Map>");
                // The write time is moved a minute ahead so the change is seen as newer and the
                // cached map is read again.
                File.SetLastWriteTime(file, DateTime.Now.AddMinutes(1));
                Assert.Equal("Older", ((LEDeviceUpgradeInfo)Assert.Single(LEDeviceUpgradeInfo.GetLEDeviceUpgradeMap())).LEDeviceType);

                File.WriteAllText(file, "<Map><DeviceType Native=\"New\" /></Map>");
                // Two minutes ahead for the same reason; an entry without its LE attribute gives
                // an empty map.
                File.SetLastWriteTime(file, DateTime.Now.AddMinutes(2));
                Assert.Empty(LEDeviceUpgradeInfo.GetLEDeviceUpgradeMap());

                File.Delete(file);
                // A missing file also gives an empty map.
                Assert.Empty(LEDeviceUpgradeInfo.GetLEDeviceUpgradeMap());

                // Back, older than the map read last: read anew all the same.
                File.WriteAllText(file, "<Map><DeviceType LE=\"Old\" Native=\"New\" /></Map>");
                Assert.True(LEDeviceUpgradeInfo.IsLEDeviceType("Old"));
            }
        }
    }
}
