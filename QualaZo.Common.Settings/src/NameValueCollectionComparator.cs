using System;
using System.Collections.Specialized;

namespace QualaZo.Common.Settings
{
    internal static class NameValueCollectionComparator
    {
        public static bool CompareAndLog(string configPath, NameValueCollection oldValues, NameValueCollection newValues, SettingsModificationLog log)
        {
            bool valuesChanged = false;
            foreach (string key in oldValues)
            {
                string oldValue, newValue;

                oldValue = oldValues[key];
                newValue = newValues[key];
                if (String.IsNullOrEmpty(newValue)) // Should not happen because the SettingValuesComparator should take care about that by just not putting the setting in the collection
                {
                    valuesChanged = true;
                    if (log != null)
                    {
                        log.SettingsChangedNotification(configPath, key, "default value");
                    }
                }
                else if(newValue != oldValue)
                {
                    valuesChanged = true;
                    if (log != null)
                    {
                        log.SettingsChangedNotification(configPath, key, newValue);
                    }
                }
            }

            foreach (string key in newValues)
            {
                string oldValue, newValue;

                oldValue = oldValues[key];
                newValue = newValues[key];
                if (String.IsNullOrEmpty(oldValue))
                {
                    if (newValue != oldValue) // Should always be true, otherwise there is a problem in the XML Serializer, because this means a new value appeared in the XML file...
                    {
                        valuesChanged = true;
                        if (log != null)
                        {
                            log.SettingsChangedNotification(configPath, key, newValue);
                        }
                    }
                }
            }

            return valuesChanged;
        }
    }
}
