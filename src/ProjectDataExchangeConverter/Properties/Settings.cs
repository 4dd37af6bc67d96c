/*
 * Keeps the converter's user choices between runs. Each property reads and writes the
 * ApplicationSettingsBase indexer under its own name, so renaming a property changes the key it is
 * stored under.
 */
using System.Configuration;

namespace ProjectDataExchangeConverter.Properties
{
    /// <summary>
    /// The user's choices, kept between runs.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single instance in a thread-safe wrapper, and every caller shares
        /// it through Default.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// No default is declared here or for Template, unlike the bool settings, whose getters
        /// cast straight to bool and so need a stored or declared value.
        /// </summary>
        [UserScopedSetting]
        public string LastOutputFormat
        {
            get => (string)this[nameof(LastOutputFormat)];
            set => this[nameof(LastOutputFormat)] = value;
        }

        [UserScopedSetting]
        public string Template
        {
            get => (string)this[nameof(Template)];
            set => this[nameof(Template)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool OpenAfterConversion
        {
            get => (bool)this[nameof(OpenAfterConversion)];
            set => this[nameof(OpenAfterConversion)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AddComments
        {
            get => (bool)this[nameof(AddComments)];
            set => this[nameof(AddComments)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ConvertBackAfterChange
        {
            get => (bool)this[nameof(ConvertBackAfterChange)];
            set => this[nameof(ConvertBackAfterChange)] = value;
        }

        /// <summary>
        /// Of the four bool settings, only this one starts as True.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool WarnBeforeOverwrite
        {
            get => (bool)this[nameof(WarnBeforeOverwrite)];
            set => this[nameof(WarnBeforeOverwrite)] = value;
        }
    }
}
