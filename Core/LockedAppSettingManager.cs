/*
 * Forces locked values onto settings: after a caller supplies a list of key/value locks,
 * ParseAppSettings walks the public instance fields of a settings object by reflection and
 * replaces each field whose name matches a lock key with that lock's fixed value.
 */
using System;
using System.Collections.Generic;

namespace Core
{
    public static class LockedAppSettingManager
    {
        public static void SetLockedSettings(List<LockedAppSetting> lockedAppSettings)
        {
            _lockedAppSettings = lockedAppSettings;
        }

        public static APICommon.Common.DLL_Settings ParseAppSettings(APICommon.Common.DLL_Settings settings)
        {
            // use reflection to determine what settings there are and then set them if there is a setting
            Type t = settings.GetType();
            System.Reflection.FieldInfo[] fi = t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            foreach (System.Reflection.FieldInfo f in fi)
            {
                // Readonly fields are skipped and keep their current value.
                if (f != null && !f.IsInitOnly)
                {
                    f.SetValue(settings, GetAppSetting(f.Name, f.GetValue(settings)));
                }
            }
            return settings;
        }

        /// <summary>
        /// Returns the first lock whose key equals the name exactly (case-sensitive, so "timeout"
        /// misses "Timeout"), otherwise the passed value unchanged.
        /// </summary>
        public static object GetAppSetting(string key, object setting)
        {
            foreach (LockedAppSetting lockedSetting in _lockedAppSettings)
            {
                if (lockedSetting.Key.Equals(key))
                {
                    return lockedSetting.FixedValue;
                }
            }
            return setting;
        }

        private static List<LockedAppSetting> _lockedAppSettings = new List<LockedAppSetting>();
    }
}
