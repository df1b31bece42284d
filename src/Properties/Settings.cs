namespace FENROTOR.AcDbMgd.Properties
{
    /// <summary>
    /// User settings: the last mapping row saved in AttributeSyncForm.
    /// </summary>
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string SaveAttSyncRow
        {
            get { return (string)this["SaveAttSyncRow"]; }
            set { this["SaveAttSyncRow"] = value; }
        }
    }
}
