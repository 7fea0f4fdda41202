/*
 * Tests the VTS-side features: per-location computer registration kept on disk under
 * CommonApplicationData, the device image lookup, the dated version file written under a user path
 * and its freshness check, location lookup by source key or merchant number, and UpdaterUpdater
 * combining lookup and registration. Tests that register a location remove it in finally through
 * Forget, and version tests create and delete their own temp directories. Several tests stop the
 * "vts" StandIns to show how each call behaves when it cannot be reached.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Abstractions;
using System.Net;
using CipDevice.Interface;
using cipupdater;
using Xunit;

namespace HardwareLibrary.Tests
{
    public class VtsTests
    {
        [Fact]
        public void GetComputerIdRegistersOnceAndKeepsTheIdInComputerTxt()
        {
            string location = NewLocation();
            try
            {
                using (var server = new StandIns("vts"))
                {
                    var ei = Setup.NewEasyIntegrator();
                    // While stopped, no id can be obtained, so the call answers "" and nothing is
                    // kept.
                    server.Stop();
                    Assert.Equal("", ei.GetComputerId(location));
                    server.Start();

                    string id = ei.GetComputerId(location);
                    // After restarting, the id is 36 upper-hex-and-dash characters and AppData
                    // reads the same value back for the location. Stopped again, the kept id is
                    // still answered.
                    Assert.Matches("^[0-9A-F-]{36}$", id);
                    Assert.Equal(id, new AppData(new FileSystem()) { currentLid = location }.getLocalComputerID());
                    server.Stop();
                    Assert.Equal(id, ei.GetComputerId(location));
                }
            }
            finally
            {
                Forget(location);
            }
        }

        [Fact]
        public void GetMt30ImageAnswersTheLocationsDeviceImage()
        {
            using (new StandIns("vts"))
            {
                // The known location's MT30 image is 48 by 24 with a fixed colour at (5, 5). The
                // next test expects null for another device or an unknown location.
                var image = (Bitmap)VtsUpdate.GetMt30Image("LOC-2001", "MT30", eReportingEndpoint.LocalHost);

                Assert.Equal(new Size(48, 24), image.Size);
                Assert.Equal(Color.FromArgb(0, 102, 204).ToArgb(), image.GetPixel(5, 5).ToArgb());
            }
        }

        [Theory]
        [InlineData("LOC-2001", "VP3300")]
        [InlineData("LOC-9999", "MT30")]
        public void GetMt30ImageAnswersNullWithoutAnImage(string location, string device)
        {
            using (new StandIns("vts"))
                Assert.Null(VtsUpdate.GetMt30Image(location, device, eReportingEndpoint.LocalHost));
        }

        /// <summary>
        /// The version file counts as marked when it is the single file in the user-path directory;
        /// this happens only with MivoNo.net and the StandIns running.
        /// </summary>
        [Theory]
        [InlineData("MivoNo.net", true, true)]
        [InlineData("Local Server", true, false)]
        [InlineData("MivoNo.net", false, false)]
        public void UpdateVtsMarksTheVersionFileOnceVtsHasTheTracking(string processor, bool serverUp, bool marked)
        {
            using (var server = new StandIns("vts"))
            {
                if (!serverUp) server.Stop();
                string dir = TempDir();
                VtsUpdate.updateVts(VersionEi(processor, dir));

                Assert.Equal(marked, Directory.GetFiles(dir).Length == 1);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SendAllVtsSendsWhatPrepareVtsFilesKept()
        {
            using (new StandIns("vts"))
            {
                string dir = TempDir();
                var ei = VersionEi("MivoNo.net", dir);
                // prepareVtsFiles must leave exactly one file. After deleting it, sendAllVts has
                // to write it again.
                VtsUpdate.prepareVtsFiles(ei);
                string file = Assert.Single(Directory.GetFiles(dir));
                File.Delete(file);

                VtsUpdate.sendAllVts(ei);

                Assert.True(File.Exists(file));
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// With no file the update is needed, with today's date it is not, and with yesterday's
        /// date it is needed again.
        /// </summary>
        [Theory]
        [InlineData(null, true)]
        [InlineData(0, false)]
        [InlineData(1, true)]
        public void NeedsVtsUpdateWhenTheVersionFileIsNotOfToday(int? daysAgo, bool needed)
        {
            string dir = TempDir();
            var ei = VersionEi("MivoNo.net", dir);
            if (daysAgo.HasValue)
            {
                VtsUpdate.prepareVtsFiles(ei);
                // The file gets DateTime.Now minus daysAgo in the current culture's default
                // format, followed by a newline.
                File.WriteAllText(Directory.GetFiles(dir)[0], DateTime.Now.AddDays(-daysAgo.Value) + Environment.NewLine);
            }
            // CHECK_AFTER_MINUTES is shared static state, so it is put back to 360 in finally.
            VtsUpdate.CHECK_AFTER_MINUTES = 0;
            try
            {
                Assert.Equal(needed, VtsUpdate.needsVtsUpdate(ei));
            }
            finally
            {
                VtsUpdate.CHECK_AFTER_MINUTES = 360;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void VtsClientGetsTheLocation()
        {
            using (new StandIns("vts"))
            using (var client = new VtsClient(Setup.NewEasyIntegrator()))
            {
                var location = client.GetLocation("LOC-2002");

                Assert.Equal("Harbor Books", location.LocationName);
                Assert.Equal("5432", location.MerchantIdLast);
                // An unknown location throws WebException rather than answering null.
                Assert.Throws<WebException>(() => client.GetLocation("LOC-9999"));
            }
        }

        /// <summary>
        /// The key is passed as the UserName attribute after Hatzfana.hatzfen, and the merchant
        /// number also goes into ResultsFields.MerchantId. An unknown key gives "", which Forget
        /// then skips.
        /// </summary>
        [Theory]
        [InlineData(false, "SK-HARBOR-2002", "LOC-2002")]
        [InlineData(true, "4445012345678", "LOC-2001")]
        [InlineData(false, "SK-UNKNOWN", "")]
        public void GetLocationIdAsksVtsByTheSourceKeyOrTheMerchantNumber(bool useMerchantNumber, string key, string expected)
        {
            try
            {
                using (new StandIns("vts"))
                {
                    var ei = Setup.NewEasyIntegrator(communicationAttributes: "UserName=\"" + Hatzfana.hatzfen(key) + "\"");
                    // LocationId is cleared so GetLocationId has to ask VTS instead of returning
                    // the configured value.
                    ei.ConfigFields.LocationId = "";
                    if (useMerchantNumber) ei.ResultsFields.MerchantId = key;

                    Assert.Equal(expected, ei.GetLocationId(useMerchantNumber));
                }
            }
            finally
            {
                Forget(expected);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpdaterUpdaterFindsTheLocationAndRegistersTheComputer(bool inSetup)
        {
            // When inSetup is false, LocationId is left blank and the location must be found
            // through the source key, which maps to LOC-2001.
            string location = inSetup ? NewLocation() : "LOC-2001";
            try
            {
                using (new StandIns("vts"))
                {
                    var ei = Setup.NewEasyIntegrator(communicationAttributes: "UserName=\"" + Hatzfana.hatzfen("SK-CORNER-2001") + "\"");
                    ei.ConfigFields.LocationId = inSetup ? location : "";
                    var updater = new UpdaterUpdater(ei);

                    Assert.Equal(location, updater.LocationId);
                    Assert.Equal(File.ReadAllText(ComputerFile(location)), updater.ComputerId);
                }
            }
            finally
            {
                Forget(location);
            }
        }

        internal static string NewLocation()
        {
            // Gives "LOC-T" plus 10 hex digits, for example "LOC-T3f2a9c01bd", so each test gets
            // its own files on disk.
            return "LOC-T" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        private static string LocationPath(string location)
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\PaymentProcessingPartners\Updater\" + location;
        }

        internal static string ComputerFile(string location)
        {
            return LocationPath(location) + @"\Computer.txt";
        }

        /// <summary>
        /// Removes what the library keeps on disk for the location (its computer id and registered assemblies).
        /// </summary>
        internal static void Forget(string location)
        {
            // Without this check an empty location would point LocationPath at the Updater folder
            // itself, and the recursive delete would remove every location.
            if (string.IsNullOrEmpty(location)) return;
            File.Delete(ComputerFile(location));
            File.Delete(LocationPath(location) + @"\Assemblies.txt");
            if (Directory.Exists(LocationPath(location))) Directory.Delete(LocationPath(location), true);
        }

        private static EasyIntegrator VersionEi(string processor, string dir)
        {
            // UseUserPath with UserPath sends the version file into dir, so a test can count the
            // files there.
            return Setup.NewEasyIntegrator(processor, "UseUserPath=\"True\" UserPath=\"" + dir + "\"");
        }

        private static string TempDir()
        {
            // A unique directory under the temp path; the full path is returned so it can be
            // deleted afterwards.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vts-" + Guid.NewGuid().ToString("N"))).FullName;
        }
    }
}
