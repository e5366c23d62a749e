using System.Configuration;

namespace nordavik.Properties
{
    /// <summary>
    /// The key vault that azure stores the devices' MQTT passwords in.
    /// </summary>
    internal sealed partial class Settings
    {
        [UserScopedSetting]
        [DefaultSettingValue("https://127.0.0.1:8443/")]
        public string azure_vault_url
        {
            get { return (string)this["azure_vault_url"]; }
            set { this["azure_vault_url"] = value; }
        }
    }
}
