/*
 * Carries the user's name, email, access token and claims as JSON, under the lowercase names that
 * the JsonProperty attributes set.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PelneLia.Data {
    /// <summary>
    /// The signed-in user as the client receives it (ApplicationServicesBase.CreateTicket).
    /// </summary>
    public class UserTicket {

        [JsonProperty("name")]
        public string UserName { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        /// <summary>
        /// Get-only and created empty, so callers add claims to this dictionary rather than replace
        /// it.
        /// </summary>
        [JsonProperty("claims")]
        public Dictionary<string, object> Claims { get; } = new Dictionary<string, object>();
    }
}
