/*
 * Json.NET binding for a product status report covering identity, update version, restart and
 * update flags, registration status, check and update times, locations and a list of features.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace dradaria.agent.AVDefenderUtil.ProductStatsuEvent
{
    public class ProductStatus
    {
        [JsonProperty(PropertyName = "ProductId")]
        public String ProductId { get; set; }

        [JsonProperty(PropertyName = "UpdateVersion")]
        public String UpdateVersion { get; set; }

        /// <summary>
        /// The boolean flags default to false when their keys are missing.
        /// </summary>
        [JsonProperty(PropertyName = "PendingRestart")]
        public bool PendingRestart { get; set; }

        [JsonProperty(PropertyName = "Updated")]
        public bool Updated { get; set; }

        [JsonProperty(PropertyName = "Regstatus")]
        public String Regstatus { get; set; }

        /// <summary>
        /// Json.NET fills an IList property with a new list when the key is present; RestartReasons
        /// and Features stay null when it is absent.
        /// </summary>
        [JsonProperty(PropertyName = "RestartReasons")]
        public IList<int> RestartReasons { get; set; }

        [JsonProperty(PropertyName = "AutomaticUpdateForProduct")]
        public bool AutomaticUpdateForProduct { get; set; }

        /// <summary>
        /// Times stay strings; this class does no date parsing.
        /// </summary>
        [JsonProperty(PropertyName = "LastCheckTime")]
        public String LastCheckTime { get; set; }

        [JsonProperty(PropertyName = "LastUpdateTime")]
        public String LastUpdateTime { get; set; }

        [JsonProperty(PropertyName = "Locations")]
        public Locations Locations { get; set; }

        [JsonProperty(PropertyName = "Features")]
        public IList<Feature> Features { get; set; }
    }
}
