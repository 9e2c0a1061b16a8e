// Stand-in for com.sap.nw.nwbc.util.config and com.sap.nw.nwbc.config (the client's settings, which can't be had
// here): each setting is read from the running program's appSettings under the name of its enum member.
using System;
using System.Configuration;
using System.Globalization;

namespace com.sap.nw.nwbc.util.config
{
    public enum ConfigEntry
    {
        WebbrowserLogVerbose,
        /// <summary>
        ///   The program of the browser process, relative to the program's folder.
        /// </summary>
        BrowserProcessPath
    }

    public class ConfigManager
    {
        public static ConfigManager Instance { get; } = new ConfigManager();

        /// <summary>
        ///   The setting's value, or the type's default when the setting is missing.
        /// </summary>
        public T ReadValue<T>(ConfigEntry entry)
        {
            string value = ConfigurationManager.AppSettings[entry.ToString()];
            return value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}

namespace com.sap.nw.nwbc.config
{
    public enum CfgEnums
    {
        ACTIVATE_HTTP_INTERCEPTOR_COMPONENT,
        ACTIVATE_NWBC_TRACING
    }

    public class NwbcConfiguration
    {
        public static NwbcConfiguration Instance { get; } = new NwbcConfiguration();

        /// <summary>
        ///   The value of a boolean property; false when the setting is missing.
        /// </summary>
        public object GetSinglePropertyValue(CfgEnums property)
        {
            bool value;
            return bool.TryParse(ConfigurationManager.AppSettings[property.ToString()], out value) && value;
        }
    }
}
