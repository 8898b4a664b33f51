/*
 * Acts as the plugin's entry point. The constructor logs the restaurant tables, loads the tariff
 * configuration, tries to connect to an outgoing named pipe, creates the observer and the card
 * manager, and on the main cash starts a timer aligned to the minute that calls ProcessAllOrders.
 * A SystemException while logging tables or loading the configuration shows an error on the front
 * and is rethrown, so construction fails. The observer, card manager and timer are kept in
 * _subscriptions and disposed in that order by Dispose.
 */
using LormeDor.iiko.Front.Tariffing.Cards;
using LormeDor.iiko.Front.Tariffing.PipeDto;
using LormeDor.iiko.Front.Tariffing.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LormeDor.iiko.Front.Tariffing
{
    [PluginLicenseModuleId(21016318)]
    public sealed class TariffingPlugin : IFrontPlugin
    {
        private NamedPipeClientStream _pipe;
        private readonly Observer _observer;
        private readonly TariffLoader _loader;
        private readonly CardManager _cardManager;
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        /// <summary>
        /// Static and set once in the constructor, so it can be read without a plugin instance.
        /// </summary>
        public static bool IsMainCash;

        public TariffingPlugin()
        {
            // Both handlers only log the exception.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            try
            {
                WriteTables();
                _loader = new TariffLoader();
            }
            catch (SystemException ex)
            {
                // Every exception TariffLoader raises ends up here, because FileNotFoundException,
                // SerializationException, NullReferenceException, ArgumentException and the
                // loader's own SystemException all derive from SystemException.
                PluginContext.Operations.AddErrorMessage("Плагин тарификации не настроен и будет выключен!", "Tariffing");
                throw ex;
            }

            PluginContext.Log.Info("Initializing Tariffing plugin");            

            // Creates a write-only client for a pipe on the local machine (".") named by the
            // PipeName setting.
            _pipe = new NamedPipeClientStream(".", Settings.Default.PipeName, PipeDirection.Out);
            try
            {
                // Waits at most 3000 ms. Only a timeout is handled: _pipe then becomes null and
                // the observer is created without a pipe.
                _pipe.Connect(3000);
            }
            catch (TimeoutException)
            {
                PluginContext.Log.Warn($"ACS pipe '{Settings.Default.PipeName}' doesn't answer, the plugin works without it");
                _pipe = null;
            }

            _observer = new Observer(_loader, _pipe);
            _subscriptions.Add(_observer);

            _cardManager = new CardManager();
            _subscriptions.Add(_cardManager);

            // An empty IsMainCash setting, or one that bool.TryParse rejects, falls back to the
            // terminal's IsMainTerminal flag; "true" or "false" in any letter case overrides it.
            IsMainCash = string.IsNullOrEmpty(Settings.Default.IsMainCash) ? PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal
                                                                           : bool.TryParse(Settings.Default.IsMainCash, out bool result) ? result
                                                                           : PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;
            PluginContext.Log.Info($"Is main cash: {IsMainCash}");
            if (IsMainCash)
            {
                // Created without a due time, so the timer does not fire until Timer.StartTimer
                // calls Change.
                var timer = new System.Threading.Timer(state =>
                {
                    _observer.ProcessAllOrders();
                });
                Timer.SetTimer(timer);
                // The first tick falls on the next whole minute and later ticks follow every 60 s.
                // Example: at 12 s past the minute the due time is (60 − 12) × 1000 = 48000 ms,
                // and at 0 s it is a full 60000 ms.
                Timer.StartTimer((60 - DateTime.Now.Second) * 1000, 60 * 1000);
                // Disposing the timer in Dispose stops further ProcessAllOrders calls.
                _subscriptions.Add(timer);
            }

            PluginContext.Log.Info("Tariffing plugin started");
        }

        /// <summary>
        /// Logs each section's table numbers and GUIDs, one message per section. It returns at the
        /// first section that has no tables, so the sections after it are not logged.
        /// </summary>
        private void WriteTables()
        {
            var sections = PluginContext.Operations.GetRestaurantSections();
            foreach (var section in sections)
            {
                if (section.Tables.Count <= 0)
                    return;
                var log = $"Department name: {section.Name}";
                foreach (var table in section.Tables)
                {
                    log += $"\nTable number: {table.Number} | Guid: {table.Id}";
                }
                PluginContext.Log.Info(log);
            }
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            PluginContext.Log.Error("Unobserver exception in task scheduler", e.Exception);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            PluginContext.Log.Error("Unhandled exception in app domain", e.ExceptionObject as Exception);
        }
        
        /// <summary>
        /// Each subscription is disposed in its own try block, so a failing Dispose is logged and
        /// the remaining ones still run.
        /// </summary>
        public void Dispose()
        {
            foreach (var subscription in _subscriptions)
            {
                try
                {
                    subscription.Dispose();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"Got Error while disposing {subscription.GetType()}", ex);
                }
            }

            PluginContext.Log.Info("Tariffing plugin disposed");
        }
    }
}
