/*
 * Holds the types that Newtonsoft.Json fills from the remote configuration and from the settings
 * reply, and the two client contracts that EvoKitchenClient implements.
 */
using System.Collections.Generic;

namespace Clients.EvoKitchen.Models
{
    public class EvoKitchenConfig
    {
        public string ApiUrl { get; set; }
        public bool KitchenTableEnabled { get; set; }
        /// <summary>
        /// Nullable, so a configuration that omits this key stays null and can be told apart from
        /// one that sets false.
        /// </summary>
        public bool? AutomaticCookingEnabled { get; set; }
        public List<string> SourcesForCooking { get; set; } // origin names
        public bool LocalDurationEnabled { get; set; }
        public int LocalDuration { get; set; } // minutes
        public List<string> AllowedProductGroups { get; set; }
    }
}

namespace Clients.EvoKitchen.Models.Response
{
    public class SettingsData
    {
        public bool UpdateMenuEnabled { get; set; }
    }

    public class SettingsResponse
    {
        public SettingsData Data { get; set; } // null when the server can't be reached
    }
}

namespace Clients.EvoKitchen.Interfaces
{
    public interface IPingClient
    {
        bool SendPing();
    }

    public interface ISettingsClient
    {
        Models.Response.SettingsResponse GetSettings();
    }
}
