/*
 * Sends JSON to, and reads JSON from, the server at ApiUrl in the current remote configuration,
 * blocking on one HttpClient shared by all instances. Each call reads the configuration again, so
 * a changed ApiUrl applies from the next request. Neither method lets an exception out. A failure
 * is logged and becomes false, or an empty SettingsResponse whose Data stays null.
 */
using System;
using System.Net.Http;
using System.Text;
using Clients.EvoKitchen.Interfaces;
using Clients.EvoKitchen.Models;
using Clients.EvoKitchen.Models.Response;
using Newtonsoft.Json;
using Plugin.Sdk.Services;
using Serilog;

namespace Clients.EvoKitchen
{
    public class EvoKitchenClient : IPingClient, ISettingsClient
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly RemoteConfigurationService<EvoKitchenConfig> _configurationService;
        private readonly ILogger _logger;

        public EvoKitchenClient(RemoteConfigurationService<EvoKitchenConfig> configurationService, ILogger logger)
        {
            _configurationService = configurationService;
            _logger = logger;
        }

        public bool SendPing() => Post("ping", new { Time = DateTime.Now });

        public SettingsResponse GetSettings()
        {
            try
            {
                // The path is appended with no separator, so ApiUrl must end with a slash or
                // "settings" runs into its last segment.
                return JsonConvert.DeserializeObject<SettingsResponse>(
                    Http.GetStringAsync(_configurationService.Get().ApiUrl + "settings").GetAwaiter().GetResult());
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Unable to get the EvoKitchen settings: {ErrorMessage}", exception.Message);
                return new SettingsResponse();
            }
        }

        public bool Post(string path, object body)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                // EnsureSuccessStatusCode turns a non-success status into an exception, so true
                // means the server accepted the post.
                Http.PostAsync(_configurationService.Get().ApiUrl + path, content).GetAwaiter().GetResult().EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Unable to send {Path} to EvoKitchen: {ErrorMessage}", path, exception.Message);
                return false;
            }
        }
    }
}
