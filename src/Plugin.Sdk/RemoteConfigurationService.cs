/*
 * Keeps a copy of a JSON configuration fetched from a URL. It loads once in the constructor and
 * then on each timer period. Get returns the latest accepted copy, or a new T until a load
 * succeeds, and Changed emits each newly accepted copy. A reload is compared by serializing it
 * again, so Changed fires only when the content differs from the last accepted copy.
 */
using System;
using System.Net.Http;
using System.Reactive.Subjects;
using System.Threading;
using Newtonsoft.Json;
using Serilog;

namespace Plugin.Sdk.Services
{
    public class RemoteConfigurationService<T> : IDisposable where T : class, new()
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly Subject<T> _changed = new Subject<T>();
        private readonly string _url;
        private readonly ILogger _logger;
        private readonly Timer _timer;
        private T _config = new T();
        private string _json;

        public RemoteConfigurationService(string url, TimeSpan period, ILogger logger)
        {
            _url = url;
            _logger = logger;
            Load();
            _timer = new Timer(_ => Load(), null, period, period);
        }

        public IObservable<T> Changed => _changed;

        public T Get() => _config;

        private void Load()
        {
            try
            {
                var config = JsonConvert.DeserializeObject<T>(Http.GetStringAsync(_url).GetAwaiter().GetResult());
                var json = JsonConvert.SerializeObject(config);
                if (json == _json)
                {
                    return;
                }

                _json = json;
                _config = config;
                _changed.OnNext(config);
            }
            catch (Exception exception)
            {
                // A failed request or parse keeps the previous copy and emits nothing on Changed.
                _logger.Error(exception, "Unable to load the configuration from {Url}: {ErrorMessage}", _url, exception.Message);
            }
        }

        public void Dispose() => _timer.Dispose();
    }
}
