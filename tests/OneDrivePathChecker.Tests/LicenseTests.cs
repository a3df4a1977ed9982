/*
 * Drives the licence module against the real per-user and machine-wide files and the registry
 * value, so each test clears them before and after, and parallel runs are off because all tests
 * share those stores and OPC_LICENSE_API. By default the variable points at a local port with no
 * listener, giving the no-answer path; StartStandIn repoints it at the stub, which refuses every
 * key.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Win32;
using OneDrivePathChecker.Licensing;
using OneDrivePathChecker.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OneDrivePathChecker.Tests
{
    /// <summary>Start, activation, revalidation and stores of the licence module, on the real stores (two files and the registry value).</summary>
    public class LicenseTests : IDisposable
    {
        private const string RegistryKeyPath = @"Software\Talvedex Consulting\OneDrivePathChecker";
        private static readonly string[] Files =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OneDrivePathChecker", "license.dat"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OneDrivePathChecker", "license.dat"),
        };

        public LicenseTests()
        {
            // Clearing first removes whatever an interrupted earlier run left behind.
            Dispose();
            Environment.SetEnvironmentVariable("OPC_LICENSE_API", "http://127.0.0.1:" + FreePort());   // nothing listens there
        }

        /// <summary>Clears the stores, so that no test starts from or leaves a state behind.</summary>
        public void Dispose()
        {
            foreach (string f in Files) File.Delete(f);
            // The false argument keeps a missing key from throwing.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryKeyPath, false);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick an unused loopback port; stopping at once leaves it free
            // for the stub or unanswered.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static LicenseServer StartStandIn()
        {
            int port = FreePort();
            Environment.SetEnvironmentVariable("OPC_LICENSE_API", "http://127.0.0.1:" + port);
            return new LicenseServer(port);
        }

        private static LicenseState SaveActivated(long validatedAgo)
        {
            LicenseState s = LicenseStore.Load();
            // Keeps the trial fields already stored and marks the state activated, last validated
            // validatedAgo seconds ago; 2 days falls inside the 14-day offline allowance, 15 days
            // outside it.
            s.Key = "ABCD-EFGH-1234"; s.InstanceId = "lki_1"; s.LastValidated = Clock.Now - validatedAgo;
            LicenseStore.Save(s);
            return s;
        }

        [Fact]
        public async Task StartGatesOnTrialExpiryAndSetBackClock()
        {
            Assert.Equal(0, await Program.Main(new string[0]));
            LicenseStatus first = await LicenseManager.GetStatusAsync(force: true);
            Assert.True(first.IsAllowed);
            Assert.Equal("trial", first.Kind);
            // Empty stores start a 24-hour trial, so at most a minute may have passed since Main
            // began it.
            Assert.InRange(first.RemainingSeconds, 24 * 3600 - 60, 24 * 3600);

            LicenseState s = LicenseStore.Load();
            s.TrialStart -= 3600;
            s.LastSeen = Clock.Now + 200;   // within the tolerated drift
            LicenseStore.Save(s);
            LicenseStatus later = await LicenseManager.GetStatusAsync(force: true);
            Assert.Equal("trial", later.Kind);
            Assert.InRange(later.RemainingSeconds, 23 * 3600 - 60, 23 * 3600);

            // 400 seconds ahead passes the tolerance that 200 stayed within, so the status expires
            // with reason clock and Main exits 1.
            s.LastSeen = Clock.Now + 400;
            LicenseStore.Save(s);
            LicenseStatus clock = await LicenseManager.GetStatusAsync(force: true);
            Assert.False(clock.IsAllowed);
            Assert.Equal("clock", clock.Reason);
            Assert.Equal(1, await Program.Main(new string[0]));

            // One second past the 24 hours, with a sane clock, the reason is the trial itself.
            s.TrialStart = Clock.Now - 24 * 3600 - 1;
            s.LastSeen = Clock.Now;
            LicenseStore.Save(s);
            LicenseStatus expired = await LicenseManager.GetStatusAsync(force: true);
            Assert.False(expired.IsAllowed);
            Assert.Equal("trial", expired.Reason);
        }

        [Fact]
        public async Task ActivationMapsEachFailureAndKeepsTheTrial()
        {
            await LicenseManager.GetStatusAsync(force: true);
            // The padded key with a zero-width space and a control character must come back
            // invalid rather than network, although nothing listens.
            Assert.Equal("invalid", (await LicenseManager.ActivateAsync(" \u200BABCD-12\u0007 ")).Error);
            Assert.Equal("network", (await LicenseManager.ActivateAsync("ABCD-EFGH-1234")).Error);
            using (StartStandIn())
            {
                // The stub answers activate with 404, which maps to notfound.
                ActivationResult r = await LicenseManager.ActivateAsync("ABCD-EFGH-1234");
                Assert.False(r.Success);
                Assert.Equal("notfound", r.Error);
            }
            // Failed activations must leave the store unactivated and the trial running.
            Assert.False(LicenseStore.Load().IsActivated);
            Assert.Equal("trial", (await LicenseManager.GetStatusAsync(force: true)).Kind);
        }

        [Fact]
        public async Task RevalidationRevokesOnValidFalseAndToleratesOfflineFor14Days()
        {
            SaveActivated(2 * 24 * 3600);
            Assert.Equal("licensed", (await LicenseManager.GetStatusAsync(force: true)).Kind);   // no answer, within 14 days

            // Fifteen days without validation and a server still unreachable exceed the offline
            // allowance.
            SaveActivated(15 * 24 * 3600);
            Assert.Equal("offline", (await LicenseManager.GetStatusAsync(force: true)).Reason);

            SaveActivated(2 * 24 * 3600);
            using (StartStandIn())
            {
                // The stub answers validate with 200 and valid false; the revocation must also be
                // written to the store.
                LicenseStatus revoked = await LicenseManager.GetStatusAsync(force: true);
                Assert.False(revoked.IsAllowed);
                Assert.Equal("revoked", revoked.Reason);
            }
            Assert.True(LicenseStore.Load().Revoked);
        }

        [Fact]
        public void StoresRoundTripAndMerge()
        {
            LicenseState saved = SaveActivated(60);
            saved.Revoked = true;
            LicenseStore.Save(saved);
            LicenseState loaded = LicenseStore.Load();
            // All six persisted fields, Revoked included, must survive a save and load.
            Assert.Equal(new object[] { saved.TrialStart, saved.LastSeen, saved.Key, saved.InstanceId, saved.LastValidated, true },
                         new object[] { loaded.TrialStart, loaded.LastSeen, loaded.Key, loaded.InstanceId, loaded.LastValidated, loaded.Revoked });

            // The earliest trial start wins, whichever store holds it; a deleted or garbage store is skipped.
            string earlier = File.ReadAllText(Files[0]);
            long earliest = saved.TrialStart;
            saved.TrialStart += 5000;
            LicenseStore.Save(saved);
            // The machine-wide file gets the older text with the earliest start and the user file
            // is removed, so that start must win over the later one in the registry value.
            File.WriteAllText(Files[1], earlier);
            File.Delete(Files[0]);
            Assert.Equal(earliest, LicenseStore.Load().TrialStart);
            File.WriteAllText(Files[1], "garbage");
            // With one file gone and the other unreadable, the start can only come from the
            // registry value.
            Assert.Equal(saved.TrialStart, LicenseStore.Load().TrialStart);

            // A store that cannot be written is only logged; the others are still written.
            string dir = Path.GetDirectoryName(Files[1]);
            Directory.Delete(dir, true);
            // A plain file now sits where the machine-wide folder was, so that store cannot be
            // written.
            File.WriteAllText(dir, "");
            try
            {
                saved.TrialStart -= 10000;
                LicenseStore.Save(saved);
                // The lowered start must still load back from the stores Save could write.
                Assert.Equal(saved.TrialStart, LicenseStore.Load().TrialStart);
            }
            finally { File.Delete(dir); }
        }
    }
}
