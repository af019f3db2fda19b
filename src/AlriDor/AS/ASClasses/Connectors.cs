using System;
using System.Collections.Generic;

namespace AlriDor.AS.ASClasses
{
    /// <summary>
    /// Connectors: external programs that write through KS webAPI under users of their own. Each
    /// such user is assigned a connector in the app setting "Connectors", as
    /// "user=connector;user2=connector2"; every other user works through the default connector.
    /// KSWebAPI lets an internal write through on the production database only when the
    /// 'Konektor' extension is licensed (IsActivated) and the user has a connector of its own.
    /// </summary>
    public class Connectors
    {
        private const string SettingKey = "Connectors";

        /// <summary>The licence extension of the connectors.</summary>
        private const string Extension = "KONEKTOR";

        /// <summary>The connector of users that have none assigned: key and name.</summary>
        public static KeyValuePair<string, string> DefautConnector { get; } = new KeyValuePair<string, string>("DEFAULT", "Výchozí konektor");

        private readonly Dictionary<string, string> _userConnectors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Connectors()
        {
            string setting = Funkce.AppConfiguration.GetAppSetting<string>(SettingKey, null);
            if (setting == null)
            {
                return;
            }

            // Entries without '=' or with an empty side are skipped; a later entry for the same
            // user replaces an earlier one.
            foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = entry.IndexOf('=');
                if (separator <= 0)
                {
                    continue;
                }

                string user = entry.Substring(0, separator).Trim();
                string connector = entry.Substring(separator + 1).Trim();
                if (user.Length > 0 && connector.Length > 0)
                {
                    this._userConnectors[user] = connector;
                }
            }
        }

        /// <summary>Whether the licence holds the connector extension.</summary>
        public bool IsActivated
        {
            get { return Globals.RAActive(Extension); }
        }

        /// <summary>
        /// The key of the connector assigned to the user (case-insensitive), else the default
        /// connector's key.
        /// </summary>
        public string GetConnector(string user)
        {
            string connector;
            if (!String.IsNullOrEmpty(user) && this._userConnectors.TryGetValue(user.Trim(), out connector))
            {
                return connector;
            }

            return DefautConnector.Key;
        }
    }
}
