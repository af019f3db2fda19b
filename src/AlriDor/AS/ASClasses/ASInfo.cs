using System;
using System.Reflection;
using System.ServiceModel;

namespace AlriDor.AS.ASClasses
{
    /// <summary>
    /// Facts about the running application server. ServiceName names the audit file
    /// (KSAS__{ServiceName}_N73.log), one per service.
    /// </summary>
    public static class ASInfo
    {
        private const string ServiceNameSettingKey = "ServiceName";

        /// <summary>
        /// Inside a service call: the name of the service being called (its description's name,
        /// which is the service type name unless the service renames itself), so each service
        /// writes its own audit file. Outside one: the app setting "ServiceName", else the name of
        /// the program.
        /// </summary>
        public static string ServiceName
        {
            get
            {
                string name = null;

                try
                {
                    ServiceHostBase host = OperationContext.Current?.Host;
                    name = host?.Description?.Name;
                    if (String.IsNullOrEmpty(name))
                    {
                        name = host?.Description?.ServiceType?.Name;
                    }
                }
                catch (ObjectDisposedException)
                {
                    // The call has ended and its context is gone: fall back to the configured name.
                }

                if (String.IsNullOrEmpty(name))
                {
                    name = Funkce.AppConfiguration.GetAppSetting<string>(ServiceNameSettingKey, null)?.Trim();
                }

                if (String.IsNullOrEmpty(name))
                {
                    name = Assembly.GetEntryAssembly()?.GetName().Name ?? AppDomain.CurrentDomain.FriendlyName;
                }

                return name;
            }
        }
    }
}
