/*
 * Prepares one test's world. The constructor copies the sample files into a data folder for this
 * process, deletes the ones the test names as missing, sends console output into a buffer, builds
 * a Host from restaurant.json and opens a named pipe whose incoming bytes are gathered as text. A
 * test builds a Front, may arrange orders, then calls Start, which creates the plugin only after
 * the constructor has written PipeName and IsMainCash into Settings. Static helpers backdate
 * cached tariff start times and poll a condition, and Dispose releases the plugin and the pipe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FrontHost;
using LormeDor.iiko.Front.Tariffing;
using LormeDor.iiko.Front.Tariffing.Properties;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tariffing.Tests
{
    /// <summary>
    /// The stand-in iikoFront with the sample restaurant and the plugin's sample config in a data folder,
    /// and an ACS pipe served by the test. The folder is one for the whole run, as the plugin's tariff cache is static.
    /// </summary>
    internal sealed class Front : IDisposable
    {
        /// <summary>
        /// The folder name carries the process id, so two runs at once get separate folders while
        /// every Front in one run shares the same folder; CreateDirectory returns the existing
        /// folder when it is already there.
        /// </summary>
        public static readonly string DataPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tariffing-tests-" + Process.GetCurrentProcess().Id)).FullName;

        private readonly StringWriter _output = new StringWriter();
        /// <summary>
        /// The reader task appends here and Acs reads from here on different threads, so both lock
        /// on this builder.
        /// </summary>
        private readonly StringBuilder _acs = new StringBuilder();
        private readonly NamedPipeServerStream _acsPipe;

        /// <summary>
        /// Copying with overwrite restores any file a previous test deleted or rewrote, and only
        /// after that is each name in missingFiles deleted for this test.
        /// </summary>
        public Front(params string[] missingFiles)
        {
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "sample")))
                File.Copy(file, Path.Combine(DataPath, Path.GetFileName(file)), true);
            foreach (var file in missingFiles)
                File.Delete(Path.Combine(DataPath, file));
            Console.SetOut(_output);
            Host = new Host(JsonConvert.DeserializeObject<Restaurant>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "restaurant.json"))), DataPath);

            // A new GUID name for each Front means each instance listens on its own pipe.
            var pipeName = "acs-" + Guid.NewGuid().ToString("N");
            _acsPipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            Task.Run(async () =>
            {
                await _acsPipe.WaitForConnectionAsync();
                var buffer = new byte[4096];
                int count;
                // Reads until the client closes its end and ReadAsync returns 0.
                while ((count = await _acsPipe.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    lock (_acs) _acs.Append(Encoding.UTF8.GetString(buffer, 0, count));
            });
            // Settings.Default is shared by the whole run, so these values carry into later tests
            // unless they are written again, as each constructor does.
            Settings.Default["PipeName"] = pipeName;
            Settings.Default["IsMainCash"] = "false";
        }

        public Host Host { get; }
        public TariffingPlugin Plugin { get; private set; }
        /// <summary>
        /// Reads the plugin's private _observer field by reflection; before Start, Plugin is null
        /// and GetValue fails for an instance field.
        /// </summary>
        public Observer Observer => (Observer)typeof(TariffingPlugin).GetField("_observer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Plugin);

        public string Output
        {
            // Console.SetOut wraps _output in a synchronized writer, and locking that wrapper
            // keeps this read from interleaving with a write from another thread.
            get { lock (Console.Out) return _output.ToString(); }
        }

        /// <summary>What the ACS has received.</summary>
        public string Acs
        {
            get { lock (_acs) return _acs.ToString(); }
        }

        public Front Start()
        {
            Plugin = new TariffingPlugin();
            return this;
        }

        public Order OpenPrinted(int table, string products)
        {
            var order = Host.OpenOrder(table, products);
            Host.Print(order);
            return order;
        }

        /// <summary>Moves the start of the order's tariffs back, as if they had been printed that long ago.</summary>
        public static void StartedAgo(Order order, int seconds)
        {
            // ToArray takes a snapshot first because AddOrUpdate below changes the same cache
            // inside the loop.
            foreach (var item in Observer.OrdersTariffingsCache.GetAllItems(order.Id).ToArray())
            {
                var started = item;
                // Example: seconds = 300 at 12:10:00 stores 12:05:00, in the same text format the
                // cache keeps.
                started.DateTime = DateTime.Now.AddSeconds(-seconds).ToString("dd/MM/yyyy HH:mm:ss");
                Observer.OrdersTariffingsCache.AddOrUpdate(order.Id, started);
            }
        }

        public static void Eventually(Func<bool> condition)
        {
            // Polls up to 100 times, 50 ms apart, for about five seconds, then asserts once more
            // so that a condition still false fails the test.
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        public void Dispose()
        {
            // Plugin is null when Start was never called or threw, so the null-conditional keeps
            // Dispose working in those tests.
            Plugin?.Dispose();
            _acsPipe.Dispose();
        }
    }
}
