/*
 * Holds one read-only, application-scoped web-service address setting, reached through a single
 * shared Settings instance that Synchronized wraps so concurrent access is serialized.
 */
using System.Configuration;

namespace HardwareLibrary.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting]
        [SpecialSetting(SpecialSetting.WebServiceUrl)]
        [DefaultSettingValue("https://vts.example/computersoap.asmx")]
        public string HardwareLibrary_net_cloudapp_melletro_ComputerSoap
        {
            // When the configuration file gives no value, the indexer answers the
            // DefaultSettingValue.
            get { return (string)this["HardwareLibrary_net_cloudapp_melletro_ComputerSoap"]; }
        }
    }
}
