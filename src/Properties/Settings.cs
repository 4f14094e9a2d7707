using System.Configuration;

namespace DimIQ.Properties
{
    /// <summary>User settings kept between sessions.</summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>The day the drawing check was last used, for the daily check limit.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UsageDate
        {
            get => (string)this[nameof(UsageDate)];
            set => this[nameof(UsageDate)] = value;
        }

        /// <summary>Drawing checks run without a licence on the UsageDate day.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int ChecksToday
        {
            get => (int)this[nameof(ChecksToday)];
            set => this[nameof(ChecksToday)] = value;
        }
    }
}
