/*
 * Tests ListStorage<M2Data>, which keeps entries keyed by order id in a JSON file in the plug-in
 * data folder and can send each change to every other terminal through the host. Each test first
 * calls HostSetup.Start to get an empty folder. A second ListStorage on the same file name shows
 * what was persisted. Passing false as the last argument of AddData or RemoveData keeps the change
 * local.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Resto.Front.Api.Host;
using Xunit;

namespace Resto.Front.Api.M2Plugin.Tests
{
    public class StorageTests
    {
        [Fact]
        public void AddedDataIsWrittenToDataJsonAndReadBack()
        {
            HostSetup.Start();
            var orderId = Guid.NewGuid();
            new ListStorage<M2Data>("data.json").AddData(new M2Data { orderId = orderId, bonus = 15 }, false);

            Assert.Contains(orderId.ToString(), File.ReadAllText(HostSetup.DataFile("data.json")));
            Assert.Equal(15, new ListStorage<M2Data>("data.json").GetData(orderId).bonus);
        }

        [Fact]
        public void GetDataGivesTheLastEntryOfAnOrderAndRemoveDataRemovesThemAll()
        {
            HostSetup.Start();
            var storage = new ListStorage<M2Data>("data.json");
            var orderId = Guid.NewGuid();
            var other = new M2Data { orderId = Guid.NewGuid() };
            storage.AddData(new M2Data { orderId = orderId, bonus = 1 }, false);
            storage.AddData(other, false);
            storage.AddData(new M2Data { orderId = orderId, bonus = 2 }, false);

            // Two entries share this order id, and the later one, with bonus 2, is returned.
            Assert.Equal(2, storage.GetData(orderId).bonus);

            storage.RemoveData(orderId, false);
            Assert.Null(storage.GetData(orderId));
            // The untouched entry comes back as the very instance that was added.
            Assert.Same(other, storage.GetData(other.orderId));
            // A fresh instance reads the file, which shows the removal was saved as well.
            Assert.Null(new ListStorage<M2Data>("data.json").GetData(orderId));
        }

        [Fact]
        public void DataJsonHoldingNullGivesAnEmptyStorage()
        {
            HostSetup.Start();
            // A file holding the JSON literal null must still load as an empty list.
            File.WriteAllText(HostSetup.DataFile("data.json"), "null");

            Assert.Empty(new ListStorage<M2Data>("data.json").GetAllData());
        }
    }

    public class SyncTests
    {
        /// <summary>
        /// Adds two terminals beside the host's own, so one sync should produce exactly two
        /// external calls.
        /// </summary>
        private static HostOperationService StartWithTerminals()
        {
            var host = HostSetup.Start();
            host.Terminals.Add(new HostTerminal { Name = "Bar" });
            host.Terminals.Add(new HostTerminal { Name = "Hall" });
            return host;
        }

        private static void AssertSentToOtherTerminals(HostOperationService host, string operation, string request)
        {
            // Sending happens off the test thread, so this waits up to ten seconds for both calls.
            Assert.True(SpinWait.SpinUntil(() => host.ExternalCalls.Count >= 2, TimeSpan.FromSeconds(10)));
            // The short pause lets any surplus call arrive, so the comparison below can catch a
            // third one.
            Thread.Sleep(100);
            // Calls may arrive in any order, so both sides are sorted by terminal id, and the
            // host's own terminal must not be called.
            Assert.Equal(host.Terminals.Where(t => t != host.HostTerminal).OrderBy(t => t.Id), host.ExternalCalls.Select(c => c.terminal).OrderBy(t => t.Id));
            Assert.All(host.ExternalCalls, c => Assert.Equal((operation, (object)request), (c.operation, c.request)));
        }

        [Fact]
        public void AddDataSendsTheEntryToEveryOtherTerminal()
        {
            var host = StartWithTerminals();
            var entry = new M2Data { orderId = Guid.NewGuid(), bonus = 7 };
            new ListStorage<M2Data>("data.json").AddData(entry);

            AssertSentToOtherTerminals(host, "Sync", JsonConvert.SerializeObject(entry));
        }

        [Fact]
        public void RemoveDataSendsTheOrderIdToEveryOtherTerminal()
        {
            var host = StartWithTerminals();
            var orderId = Guid.NewGuid();
            var storage = new ListStorage<M2Data>("data.json");
            storage.AddData(new M2Data { orderId = orderId }, false);
            storage.RemoveData(orderId);

            // Removal sends the bare order id string under SyncDeleted.
            AssertSentToOtherTerminals(host, "SyncDeleted", orderId.ToString());
        }

        [Fact]
        public void SaveAndSyncSavesAndSendsTheChangedEntry()
        {
            var host = StartWithTerminals();
            var entry = new M2Data { orderId = Guid.NewGuid() };
            var storage = new ListStorage<M2Data>("data.json");
            storage.AddData(entry, false);
            // The entry is the instance held in storage, so SaveAndSync finds the change by order
            // id and both writes and sends it.
            entry.processed = true;
            storage.SaveAndSync(entry.orderId);

            AssertSentToOtherTerminals(host, "Sync", JsonConvert.SerializeObject(entry));
            Assert.True(new ListStorage<M2Data>("data.json").GetData(entry.orderId).processed);
        }

        [Fact]
        public void WithoutSyncNothingIsSent()
        {
            var host = StartWithTerminals();
            var storage = new ListStorage<M2Data>("data.json");
            var removed = new M2Data { orderId = Guid.NewGuid() };
            storage.AddData(new M2Data { orderId = Guid.NewGuid() }, false);
            storage.AddData(removed, false);
            storage.RemoveData(removed.orderId, false);
            var sent = new M2Data { orderId = Guid.NewGuid() };
            storage.AddData(sent);

            // Only this last AddData syncs, so exactly two calls carrying this entry are expected.
            AssertSentToOtherTerminals(host, "Sync", JsonConvert.SerializeObject(sent));
        }
    }
}
