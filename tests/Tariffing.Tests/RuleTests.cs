/*
 * Checks the rules the jobs rest on, one at a time: which configs stop the start, how backdated
 * time becomes a penalty count, how an unprinted penalty line is raised, when a single tariff's
 * follow-up starts, that a tariff given as a modifier is tracked, and how card lookup treats a
 * table the restaurant no longer has. The tests reuse Front and JobTests.Items and read the static
 * Observer cache directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LormeDor.iiko.Front.Tariffing;
using LormeDor.iiko.Front.Tariffing.Cards;
using LormeDor.iiko.Front.Tariffing.Models;
using Xunit;
using CardTable = LormeDor.iiko.Front.Tariffing.Models.Table;

namespace Tariffing.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests
    {
        [Theory]
        [InlineData("tariffPenaltyRelations.json", "[{\"TariffGuid\":\"00000000-0000-0000-0001-000000000001\",\"PenaltyGuid\":\"00000000-0000-0000-0001-0000000000ff\"}]")]
        [InlineData("tariffTimeRelations.json", "[]")]
        public void ConfigWithAnUnknownProductOrNoUsableTariffStopsTheStart(string file, string json)
        {
            // Front is not started in the using line, so one config file can be overwritten after
            // the copy and Start is then expected to throw.
            using (var front = new Front())
            {
                File.WriteAllText(Path.Combine(Front.DataPath, file), json);
                // ThrowsAny passes for SystemException or any type derived from it, while Throws
                // would demand the exact type.
                Assert.ThrowsAny<SystemException>(() => front.Start());
                Assert.Contains("Плагин тарификации не настроен и будет выключен!", front.Output);
            }
        }

        // The ordinary tariff lasts 2 minutes; each period of overtime past it is one penalty item.
        [Theory]
        [InlineData(100, 0)]
        [InlineData(120, 1)]
        [InlineData(250, 2)]
        public void OvertimeCountsStartedPeriods(int secondsAgo, int penalties)
        {
            using (var front = new Front().Start())
            {
                var order = front.OpenPrinted(1, "Бильярд");
                // The three cases fit whole 120-second periods counted from the start: 100 / 120
                // gives 0, 120 / 120 gives 1, and 250 / 120 = 2.08 gives 2.
                Front.StartedAgo(order, secondsAgo);

                front.Observer.ProcessAllOrders();

                Assert.Equal(penalties, JobTests.Items(order, "Бильярд продление").Sum(i => i.Amount));
            }
        }

        [Fact]
        public void OvertimeRaisesThePenaltyNotYetPrinted()
        {
            using (var front = new Front().Start())
            {
                var order = front.OpenPrinted(1, "Бильярд");
                // The penalty product is added but not printed, so processing must raise its
                // amount to 2 rather than add a second line, which Single checks.
                front.Host.AddProducts(order, "Бильярд продление");
                Front.StartedAgo(order, 250);

                front.Observer.ProcessAllOrders();

                Assert.Equal(2, JobTests.Items(order, "Бильярд продление").Single().Amount);
            }
        }

        [Fact]
        public void SingleTariffPastMoreThanOnePeriodStartsTheNextWhereItsTimeWouldHaveBegun()
        {
            using (var front = new Front().Start())
            {
                var order = front.OpenPrinted(1, "Теннис");
                Front.StartedAgo(order, 150);
                // The backdated start is read before processing so that the expected start of the
                // follow-up can be worked out.
                var started = Observer.OrdersTariffingsCache.GetAllItems(order.Id).Single().DateTime;

                front.Observer.ProcessAllOrders();

                var next = JobTests.Items(order, "Теннис час").Single();
                var nextStarted = Observer.OrdersTariffingsCache.GetAllItems(order.Id).Single(i => i.TariffGuid == next.Id).DateTime;
                // The follow-up starts at the old start plus 2 minutes, not at the time of
                // processing; both values compare at the one-second precision of the cache's text
                // format.
                Assert.Equal(DateTime.ParseExact(started, "dd/MM/yyyy HH:mm:ss", null).AddMinutes(2),
                    DateTime.ParseExact(nextStarted, "dd/MM/yyyy HH:mm:ss", null));
            }
        }

        [Fact]
        public void TariffGivenAsAModifierStarts()
        {
            using (var front = new Front().Start())
            {
                // Кофе comes first and carries Бильярд as its modifier, so the cached tariff id is
                // the modifier's id rather than an item's.
                var order = front.OpenPrinted(1, "Кофе + Бильярд");

                Assert.Equal(order.ItemList[0].Modifiers[0].Id, Observer.OrdersTariffingsCache.GetAllItems(order.Id).Single().TariffGuid);
            }
        }

        [Fact]
        public void CardOfATableThatIikoFrontNoLongerHasFindsNoTable()
        {
            // The plugin is never started; the Front is needed only for the restaurant's sections.
            using (var front = new Front())
            {
                var hall = front.Host.Restaurant.Sections[0];
                // The card's table has a fresh GUID that no table of the restaurant has, so the
                // lookup must give null even though the card number is listed.
                var model = new TableCardModel(new List<Hall>
                {
                    new Hall(hall.Id, hall.Name, new List<CardTable> { new CardTable(9, "0000AAAA", Guid.NewGuid()) }, Guid.Empty)
                });

                Assert.Null(model.GetTableIdByCard("0000AAAA"));
            }
        }
    }
}
