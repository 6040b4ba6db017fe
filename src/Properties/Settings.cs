namespace LPVControl_DotNET.Properties
{
    public sealed partial class Settings
    {
        public Settings()
        {
            SettingsSaving += KeepUnchangedValues;
        }

        /// <summary>
        /// Mono's provider saves a user setting that was not changed in this run as an empty
        /// value. Setting each one to itself marks it changed, so Save() keeps it.
        /// </summary>
        private void KeepUnchangedValues(object sender, System.ComponentModel.CancelEventArgs e)
        {
            foreach (System.Configuration.SettingsProperty property in Properties)
            {
                this[property.Name] = this[property.Name];
            }
        }
    }
}
