/*
 * Writes an information log entry for one changed setting, naming the file, the setting and its
 * new value. The entry is skipped when any of the three is null.
 */
using QualaZo.Common.Utilities.Messages;

namespace QualaZo.Common.Settings
{
    public class SettingsModificationLog
    {
        public void SettingsChangedNotification(string configPath, string settingName, string newValue)
        {
            if (configPath == null)
                return;
            if (settingName == null)
                return;
            if (newValue == null)
                return;

            // Log the changes made
            Log.LogInformation("SettingsViewer", "File " + configPath + " : Setting " + settingName + " changed. Its new value is " + newValue);
        }
    }
}
