/*
 * Keeps the upload server URL in the plug-in's persistent settings, trimmed on both read and
 * write.
 */
namespace ZalnoRo
{
    internal static class BridgeSettings
    {
        private const string DefaultServer = "https://bridge-server.example";
        private const string Key = "ServerUrl";

        public static string ServerUrl
        {
            get
            {
                var v = ZalnoRoPlugin.Instance?.Settings?.GetString(Key, DefaultServer);
                // A blank value, or a missing plug-in instance, yields the built-in default.
                return string.IsNullOrWhiteSpace(v) ? DefaultServer : v.Trim();
            }
            set
            {
                // A null or blank value is stored as empty text, which the getter reads back as
                // the default.
                ZalnoRoPlugin.Instance?.Settings?.SetString(Key, (value ?? string.Empty).Trim());
            }
        }
    }
}
