using System.Configuration;

namespace GalneNo.Properties
{
    /// <summary>User settings of the program, saved per user by the .NET settings provider.</summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>Working folder of the templates; empty until start_page.dir sets it.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string dir
        {
            get => (string)this[nameof(dir)];
            set => this[nameof(dir)] = value;
        }
    }
}
