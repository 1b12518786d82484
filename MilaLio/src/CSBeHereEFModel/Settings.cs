using System.Configuration;

namespace CSBeHereEFModel.Properties
{
    /// <summary>Application settings of the model (applicationSettings in the .config).</summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>The transfer activity inside the workplace.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("0")]
        public int TransferAtWorkID => (int)this[nameof(TransferAtWorkID)];
    }
}
