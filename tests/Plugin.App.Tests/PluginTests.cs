/*
 * Runs the plug-in end to end against an in-process HTTP server and an in-memory terminal. Each
 * test gets a fresh server on its own port, loaded from the data folder with ApiUrl pointed back
 * at it. It also gets a terminal loaded from terminal.json and exposed through
 * PluginContext.Operations. Console output is captured so that tests can search it, and the
 * plug-in and server are disposed after each test.
 */
using Autofac;
using Awesome.Worker.Base;
using Clients.EvoKitchen.Interfaces;
using Clients.EvoKitchen.Models;
using Newtonsoft.Json.Linq;
using Plugin.App.Interfaces;
using Plugin.App.Workers;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;
using Xunit;

namespace Plugin.App.Tests
{
    public class PluginTests : IDisposable
    {
        private static int _port = 5190;
        /// <summary>
        /// Interlocked.Increment gives each test instance a distinct port, from 5191 upward, even
        /// when tests run in parallel.
        /// </summary>
        private readonly string _url = $"http://127.0.0.1:{Interlocked.Increment(ref _port)}/";
        private readonly EvoKitchenServer _server;
        private readonly InMemoryTerminal _terminal = InMemoryTerminal.Load("terminal.json");
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _console;
        private EvoKitchenPlugin _plugin;

        public PluginTests()
        {
            _server = new EvoKitchenServer(_url, "data");
            // The config document is rewritten before any plug-in exists, so the first
            // configuration load already has this server's ApiUrl.
            Configure("ApiUrl", _url);
            Environment.SetEnvironmentVariable("EVOKITCHEN_CONFIG_URL", _url + "config");
            PluginContext.Operations = _terminal;
            // Wrapped with TextWriter.Synchronized because timer threads write concurrently.
            // Output locks the same wrapper while it reads.
            Console.SetOut(_console = TextWriter.Synchronized(_output));
        }

        private void Configure(string key, JToken value)
        {
            // Edits one key of the config document as JSON and leaves the rest as loaded. A
            // running configuration service picks up the change on its next reload.
            var config = JObject.Parse(_server.Documents["config"]);
            config[key] = value;
            _server.Documents["config"] = config.ToString();
        }

        private T Start<T>()
        {
            // The plug-in is built on first use only, so several Start calls in one test share one
            // container.
            _plugin ??= new EvoKitchenPlugin();
            return Plugin.Sdk.Wpf.PluginContext.Container.Resolve<T>();
        }

        private IDeliveryOrder Order(int number) => _terminal.GetDeliveryOrders(false).Single(order => order.Number == number);

        private void Print(int number) => _terminal.PrintOrderItems(_terminal.GetCredentials(), Order(number), Order(number).Items);

        private string Output()
        {
            lock (_console)
            {
                return _output.ToString();
            }
        }

        /// <summary>
        /// Polls for up to 20 seconds and fails the test on timeout, for effects that arrive on
        /// timer threads.
        /// </summary>
        internal static void WaitUntil(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(20)));

        public void Dispose()
        {
            _plugin?.Dispose();
            _server.Dispose();
        }

        [Fact]
        public void Start_RunsEveryWorker_UntilDisposed()
        {
            // Waits for effects of several workers on their own timers: order 2 printed, and ping,
            // categories and items posted.
            _plugin = new EvoKitchenPlugin();
            WaitUntil(() => Order(2).Items[0].PrintTime != null &&
                new[] { "ping", "categories", "items" }.All(_server.Documents.ContainsKey));
            _plugin.Dispose();
        }

        [Fact]
        public void ConfigurationChangedOnTheServer_ReachesWorkerThroughChanged()
        {
            Configure("KitchenTableEnabled", false);
            // A separate configuration that reloads every 50 ms, so the worker sees the server
            // change quickly instead of after the plug-in's one-minute period.
            using var configuration = new RemoteConfigurationService<EvoKitchenConfig>(_url + "config", TimeSpan.FromMilliseconds(50), Log.Logger);
            using var worker = new NomenclatureSendWorker(Start<INomenclatureService>(), configuration, Log.Logger);
            worker.Elapsed();
            Assert.False(_server.Documents.ContainsKey("categories"));

            Configure("KitchenTableEnabled", true);
            WaitUntil(() =>
            {
                worker.Elapsed();
                return _server.Documents.ContainsKey("categories");
            });
        }

        [Fact]
        public void CookingWorker_PrintsDueOrdersFromConfiguredSources()
        {
            Start<CookingWorker>().Elapsed();
            Assert.NotNull(Order(2).Items[0].PrintTime);
            Assert.Null(Order(3).Items[0].PrintTime);
            Assert.Null(Order(4).Items[0].PrintTime);
        }

        [Fact]
        public void CookingWorker_LogsAFailedLookup()
        {
            // A null source name. The test expects the NullReferenceException to be logged rather
            // than escape Elapsed.
            Configure("SourcesForCooking", JArray.Parse("[null]"));
            Start<CookingWorker>().Elapsed();
            Assert.Contains("NullReferenceException", Output());
        }

        [Fact]
        public void ProductGroupWorker_ConfirmsOrdersInAllowedGroups_AndLogsOpenOnes()
        {
            Start<ProductGroupWorker>().Elapsed();
            Assert.NotNull(Order(2).ConfirmTime);
            Assert.NotNull(Order(6).ConfirmTime);
            Assert.Null(Order(3).ConfirmTime);
            Assert.Contains($"5:{Order(5).Id} не удалось подтвердить т.к. он открыт", Output());
        }

        [Fact]
        public void OrderSendWorker_SendsChangedOrders_HoldsBackPendingDurations_WarnsWhenServerIsDown()
        {
            var worker = Start<OrderSendWorker>();
            // Waits until the worker logs its starting revision, so the prints below raise
            // revisions past it.
            WaitUntil(() => Output().Contains("Last revision is"));
            Print(3);
            Print(6);
            worker.Elapsed();
            Assert.Contains("\"Number\":3", _server.Documents["orders"]);
            // Order 6 is expected to be held back until Duration is set to 45 minutes below.
            Assert.DoesNotContain("\"Number\":6", _server.Documents["orders"]);

            ((DeliveryOrder)Order(6)).Duration = TimeSpan.FromMinutes(45);
            worker.Elapsed();
            Assert.Contains("\"Number\":6", _server.Documents["orders"]);

            // With the server stopped, the next post fails, and the test expects a warning and
            // settings with null Data.
            _server.Dispose();
            Print(3);
            worker.Elapsed();
            Assert.Contains("[Braleria Kitchen] Не удалось отправить данные", Output());
            Assert.Null(Start<ISettingsClient>().GetSettings().Data);
        }

        [Fact]
        public void NomenclatureSendWorker_SendsNoMenuWhenSettingsForbid()
        {
            _server.Documents["settings"] = "{ \"Data\": { \"UpdateMenuEnabled\": false } }";
            Start<NomenclatureSendWorker>().Elapsed();
            Assert.False(_server.Documents.ContainsKey("items"));
        }
    }

    public class BaseWorkerTests
    {
        /// <summary>
        /// Throws on every tick and counts the ticks, to show that BaseWorker keeps rescheduling
        /// after a failure.
        /// </summary>
        private class FailingWorker : BaseWorker
        {
            public int Ticks;

            public FailingWorker() : base(nameof(FailingWorker), TimeSpan.FromMilliseconds(10), true, Log.Logger)
            {
            }

            public override void Elapsed() => throw new InvalidOperationException($"tick {++Ticks} fails");
        }

        [Fact]
        public void TickThatThrows_DoesNotStopTheNext()
        {
            using var worker = new FailingWorker();
            PluginTests.WaitUntil(() => worker.Ticks >= 2);
        }
    }
}
