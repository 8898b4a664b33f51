/*
 * Drives each job of the plugin from end to end. A test builds a Front, starts the plugin and
 * works the host through opening, printing, paying, status changes, a card reader or changed
 * settings, then checks the tariff cache, the console output, the orders' items or the text that
 * reached the pipe. The cache comes from a static member of Observer, so every test sees the same
 * instance, and the assembly attribute in Front.cs runs the tests one at a time. Tests that change
 * Settings.Default set the value back in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FrontHost;
using LormeDor.iiko.Front.Tariffing;
using LormeDor.iiko.Front.Tariffing.Cache;
using LormeDor.iiko.Front.Tariffing.Cards;
using LormeDor.iiko.Front.Tariffing.Properties;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Tariffing.Tests
{
    /// <summary>One test for each job of the plugin, run in the stand-in iikoFront.</summary>
    public class JobTests
    {
        /// <summary>
        /// Observer.OrdersTariffingsCache is static, so this field and the running plugin use one
        /// cache that lasts across tests.
        /// </summary>
        private static readonly TariffingCache Cache = Observer.OrdersTariffingsCache;

        /// <summary>
        /// Only entries of type Item whose product has the given name are returned, so entries of
        /// other types are left out; RuleTests uses this too.
        /// </summary>
        internal static Item[] Items(Order order, string product) =>
            order.Items.OfType<Item>().Where(i => i.Product.Name == product).ToArray();

        [Fact]
        public void StartKeepsTheConfiguredTariffs()
        {
            using (var front = new Front().Start())
            {
                Assert.Contains("Tariffing plugin started", front.Output);
                // A separate TariffLoader is built here, and its tariff names are sorted before
                // comparing so the order they load in does not matter.
                var loader = new TariffLoader();
                Assert.Equal(new[] { "Бильярд", "Теннис", "Теннис час" }, loader.Tariffs.Select(t => t.Name).OrderBy(n => n));
                // SingleTarif holds product ids, which are turned into names through the host for
                // the comparison.
                Assert.Equal(new[] { "Теннис" }, loader.SingleTarif.Select(id => front.Host.GetProductById(id).Name));
            }
        }

        [Theory]
        [InlineData("tariffTimeRelations.json", "tariffPenaltyRelations.json")]
        [InlineData("tariffTimeRelations.json")]
        public void StartWithoutRelationFilesWritesTemplatesAndRefuses(params string[] missing)
        {
            // Start is kept out of the using line because it is the call expected to throw.
            using (var front = new Front(missing))
            {
                Assert.Throws<FileNotFoundException>(() => front.Start());
                // A template is written only in place of a missing file.
                foreach (var file in new[] { "tariffTimeRelations.json", "tariffPenaltyRelations.json" })
                    Assert.Equal(missing.Contains(file), File.ReadAllText(Path.Combine(Front.DataPath, file)).Contains(Guid.Empty.ToString()));
                Assert.Contains("Плагин тарификации не настроен и будет выключен!", front.Output);
            }
        }

        [Fact]
        public void PrintedTariffStartsAndAddedOneDoesNot()
        {
            using (var front = new Front().Start())
            {
                // Only the order that goes through Print should get a cache entry; the second
                // order is opened but never printed.
                var printed = front.OpenPrinted(1, "Бильярд");
                var added = front.Host.OpenOrder(2, "Бильярд");

                // Single requires exactly one cached item for the one tariff line, holding the
                // first guest's id and the first item's id.
                var item = Cache.GetAllItems(printed.Id).Single();
                Assert.Equal(printed.GuestList[0].Id, item.GuestID);
                Assert.Equal(printed.ItemList[0].Id, item.TariffGuid);
                Assert.False(Cache.Contains(added.Id));
                // The pipe message arrives asynchronously, so the check polls until the received
                // text holds both the light-on method name and the table id.
                Front.Eventually(() => front.Acs.Contains("TariffLightOn") && front.Acs.Contains(printed.Tables[0].Id.ToString()));
            }
        }

        [Fact]
        public void TimerAddsOvertime()
        {
            using (var front = new Front().Start())
            {
                var ordinary = front.OpenPrinted(1, "Бильярд");
                var single = front.OpenPrinted(2, "Теннис + Кофе");
                // Backdating by 300 s and 30 s sets each order's start in the past before
                // ProcessAllOrders is called directly once.
                Front.StartedAgo(ordinary, 5 * 60);
                Front.StartedAgo(single, 30);

                front.Observer.ProcessAllOrders();

                // 300 s gives one penalty line with amount 2, in line with RuleTests, where 250 s
                // also gives 2.
                Assert.Equal(2, Items(ordinary, "Бильярд продление").Single().Amount);
                // The single tariff gets its follow-up tariff added as one printed item, and that
                // item's id also enters the cache for the same order.
                var next = Items(single, "Теннис час").Single();
                Assert.Equal(1, next.Amount);
                Assert.Equal(OrderItemStatus.Printed, next.Status);
                Assert.Contains(Cache.GetAllItems(single.Id), i => i.TariffGuid == next.Id);
            }
        }

        [Fact]
        public void PaymentCountsOvertimeOfTheOrderOnScreenAndTurnsTheLightOff()
        {
            using (var front = new Front().Start())
            {
                var order = front.OpenPrinted(1, "Бильярд");
                Front.StartedAgo(order, 5 * 60);
                // With the order on screen, ProcessAllOrders adds no overtime; the overtime is
                // counted when the order is paid instead.
                front.Host.ShowScreen(new OrderScreen { Order = order });

                front.Observer.ProcessAllOrders();
                Assert.Empty(Items(order, "Бильярд продление"));

                front.Host.Pay(order);
                Assert.Equal(2, Items(order, "Бильярд продление").Single().Amount);
                // The exact JSON-RPC 2.0 text is matched, with the table id as the only parameter.
                Front.Eventually(() => front.Acs.Contains("{\"jsonrpc\":\"2.0\",\"method\":\"TariffLightOff\",\"params\":[\"" + order.Tables[0].Id + "\"]}"));
            }
        }

        [Fact]
        public void BilledClosedAndDeletedOrdersLeaveTheCache()
        {
            using (var front = new Front())
            {
                // Opened before the plugin starts, so that their changes are not within its three seconds of the last one.
                var orders = new[] { 1, 2, 3 }.Select(table => front.OpenPrinted(table, "Бильярд")).ToArray();
                front.Start();
                // Entries are added by hand so that each order is in the cache whatever printing
                // did before the plugin started.
                foreach (var order in orders)
                    Cache.AddOrUpdate(order.Id, new TariffItem { GuestID = order.GuestList[0].Id, TariffGuid = order.ItemList[0].Id });

                // Bill, Closed and Deleted must each remove their order from the cache; the stop
                // message with the order number is checked only for the deleted one.
                front.Host.SetStatus(orders[0], OrderStatus.Bill);
                front.Host.SetStatus(orders[1], OrderStatus.Closed);
                front.Host.SetStatus(orders[2], OrderStatus.Deleted);

                Assert.All(orders, order => Assert.False(Cache.Contains(order.Id)));
                Assert.Contains($"ТАРИФИКАЦИЯ заказа {orders[2].Number} остановлена", front.Output);
            }
        }

        [Fact]
        public void CacheOutlivesARestartAndIsClearedWithTheCafeSession()
        {
            using (var front = new Front().Start())
            {
                var order = front.OpenPrinted(1, "Теннис");
                Front.StartedAgo(order, 30);
                front.Observer.ProcessAllOrders();

                // A second TariffingCache built now must give the same start times as the shared
                // one, so the entries are read back from the data folder.
                var restarted = new TariffingCache();
                Assert.Equal(Cache.GetAllItems(order.Id).Select(i => i.DateTime), restarted.GetAllItems(order.Id).Select(i => i.DateTime));

                // The cache built before the session closed must see the clearing too.
                front.Host.CloseCafeSession();
                Assert.Empty(restarted.GetAllOrders());

                // A cache file that can't be read gives an empty cache that works.
                File.WriteAllText(Path.Combine(Front.DataPath, "tariffingcache.json"), "{broken");
                var afterBroken = new TariffingCache();
                afterBroken.AddOrUpdate(order.Id, new TariffItem { GuestID = order.GuestList[0].Id, TariffGuid = order.ItemList[0].Id });
                Assert.True(afterBroken.Contains(order.Id));
            }
        }

        [Fact]
        public void CardConfigIsWrittenOnFirstStartAndSynced()
        {
            var path = Path.Combine(Front.DataPath, "CardNumers.json");
            // With CardNumers.json deleted before Start, the plugin prints its path in a prompt
            // and writes the file from the restaurant's tables.
            using (var front = new Front("CardNumers.json").Start())
            {
                Assert.Contains("Заполните конфиг столов - " + path, front.Output);
                var written = JsonConvert.DeserializeObject<TableCardModel>(File.ReadAllText(path));
                // The tables of all halls are flattened in file order: 1, 2, 3 from the first hall
                // and 11, 12 from the second.
                Assert.Equal(new[] { 1, 2, 3, 11, 12 }, written.Halls.SelectMany(h => h.Tables).Select(t => t.Number));

                // Table 13 is added to the second section after the file exists, and pressing the
                // sync button must rewrite the file so that the second hall lists it.
                front.Host.Restaurant.Sections[1].Tables.Add(new Table { Id = Guid.NewGuid(), Number = 13 });
                front.Host.PressButton("Синхронизировать конфиг карт");

                var synced = JsonConvert.DeserializeObject<TableCardModel>(File.ReadAllText(path));
                Assert.Equal(new[] { 11, 12, 13 }, synced.Halls[1].Tables.Select(t => t.Number));
            }
        }

        [Fact]
        public void CardAtTheEntranceOpensAnOrderOnItsTable()
        {
            var reader = Path.Combine(Front.DataPath, "reader");
            var card = Path.Combine(Front.DataPath, "card");
            // socat links two pseudo-terminals in the data folder: the plugin reads one as its
            // card reader and the test writes card lines to the other, so the test needs socat on
            // the PATH.
            var socat = Process.Start("socat", $"pty,raw,echo=0,link={reader} pty,raw,echo=0,link={card}");
            try
            {
                // socat creates the links asynchronously, so the test waits for both before
                // pointing MfReaderPort at the reader end.
                Front.Eventually(() => File.Exists(reader) && File.Exists(card));
                Settings.Default["MfReaderPort"] = reader;
                using (var front = new Front().Start())
                {
                    // One card number in brackets ending in CRLF; the asserts expect an order on
                    // table 1 with one guest and one Бильярд item.
                    File.AppendAllText(card, "[A1B2C3D4]\r\n");
                    Front.Eventually(() => front.Host.Orders.Count == 1);
                    var order = front.Host.Orders[0];
                    Assert.Equal(1, order.Tables[0].Number);
                    Assert.Equal("Card order", order.OriginName);
                    Assert.Equal("Гость card", order.GuestList.Single().Name);
                    Assert.Equal("Бильярд", order.ItemList.Single().Product.Name);

                    // The same card again must not open a second order, and an unknown number is
                    // refused; both show only as console messages.
                    File.AppendAllText(card, "[A1B2C3D4]\r\n");
                    Front.Eventually(() => front.Output.Contains("На данную карту уже заведен столик #1"));
                    File.AppendAllText(card, "[FFFFFFFF]\r\n");
                    Front.Eventually(() => front.Output.Contains("Неверная карта!"));
                }
            }
            finally
            {
                // Set back in finally so that later Fronts do not point at the pty path, which
                // goes away when socat is killed.
                Settings.Default["MfReaderPort"] = "COM3";
                socat.Kill();
            }
        }

        [Fact]
        public void WrongPluginUserPinRefusesTheChange()
        {
            // A pin other than the one set back below must make authentication fail, so the 300 s
            // of backdating adds no penalty line.
            Settings.Default["PluginUserPin"] = "0000";
            try
            {
                using (var front = new Front().Start())
                {
                    var order = front.OpenPrinted(1, "Бильярд");
                    Front.StartedAgo(order, 5 * 60);

                    front.Observer.ProcessAllOrders();

                    Assert.Empty(Items(order, "Бильярд продление"));
                    Assert.Contains("Cannot authenticate. Check pin for plugin user.", front.Output);
                }
            }
            finally
            {
                Settings.Default["PluginUserPin"] = "1111";
            }
        }
    }
}
