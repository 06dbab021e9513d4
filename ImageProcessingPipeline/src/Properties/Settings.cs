using System.Configuration;

namespace Volume_Pipeline_Creator.Properties
{
    /// <summary>
    /// User settings of the output panel (OutputControl.Save), as the settings designer would
    /// generate them. Values are stored per user in user.config.
    /// </summary>
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)ApplicationSettingsBase.Synchronized(new Settings());

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// Selected index of the output file format combo box.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int FileType
        {
            get
            {
                return (int)this["FileType"];
            }
            set
            {
                this["FileType"] = value;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("img_")]
        public string Prefix
        {
            get
            {
                return (string)this["Prefix"];
            }
            set
            {
                this["Prefix"] = value;
            }
        }

        /// <summary>
        /// Number of digits the file index is padded to.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("4")]
        public int Padding
        {
            get
            {
                return (int)this["Padding"];
            }
            set
            {
                this["Padding"] = value;
            }
        }

        /// <summary>
        /// Selected index of the compression combo box.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int Compression
        {
            get
            {
                return (int)this["Compression"];
            }
            set
            {
                this["Compression"] = value;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool Monochrome
        {
            get
            {
                return (bool)this["Monochrome"];
            }
            set
            {
                this["Monochrome"] = value;
            }
        }
    }
}
