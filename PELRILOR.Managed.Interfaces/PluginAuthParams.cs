/*
 * Groups the key, secret, endpoints, scope and ports used for plugin authorization.
 */
namespace PELRILOR.Managed.Interfaces
{
    public struct PluginAuthParams
    {
        public string Key { get; set; }
        public string Secret { get; set; }
        public string AuthEndpoint { get; set; }
        public string TokenEndpoint { get; set; }
        public string Scope { get; set; }
        public List<string> Ports { get; set; }

        /// <summary>
        /// All values are stored as given; Ports keeps the same list instance, so later changes to
        /// the caller's list show up here.
        /// </summary>
        public PluginAuthParams(string key, string secret, string authEndpoint, string tokenEndpoint, string scope, List<string> ports)
        {
            Key = key;
            Secret = secret;
            AuthEndpoint = authEndpoint;
            TokenEndpoint = tokenEndpoint;
            Scope = scope;
            Ports = ports;
        }
    }
}
