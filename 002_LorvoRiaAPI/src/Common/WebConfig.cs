/*
 * Reads app settings and connection strings through ConfigurationManager and writes changes back
 * into the site's root Web.config through WebConfigurationManager. DefaultConnectionString is a
 * two-step lookup: the op_ConnString app setting names the connection string entry to use. Saving
 * Web.config through these setters changes the file ASP.NET watches, which normally restarts the
 * application.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Configuration;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace LorvoRia.API.Common
{
    public class WebConfig
    {
        public static string DefaultConnectionString
        {
            // The app setting holds the name of the connection string entry, not the connection
            // string itself.
            get { return GetConnectionString(GetAppSetting("op_ConnString")).ConnectionString; }
        }

        public static string GetAppSetting(string key)
        {
            string returnValue = string.Empty;
            try
            {
                returnValue = ConfigurationManager.AppSettings[key];
            }
            catch
            {
                // A missing key already returns null without throwing, so both failure paths give
                // null.
                returnValue = null;
            }
            return returnValue;
        }

        public static ConnectionStringSettings GetConnectionString(string key)
        {
            return ConfigurationManager.ConnectionStrings[key];
        }

        public static object GetSection(string key)
        {
            return ConfigurationManager.GetSection(key);
        }

        public static void SetAppSetting(string key, string value)
        {
            //更新，读取操作不需要写文件
            ConfigurationManager.AppSettings[key] = value;

            // 打开 Web.config 文件
            System.Configuration.Configuration config = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~");
            AppSettingsSection appSection = (AppSettingsSection)config.GetSection("appSettings");
            // The key must already exist in appSettings, because this indexes an existing entry
            // rather than adding one.
            appSection.Settings[key].Value = value;
            config.Save();
        }

        public static void SetConnectionStringValue(string key, string value)
        {
            // 打开 Web.config 文件

            System.Configuration.Configuration config = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~");
            ConnectionStringSettings newcs = new ConnectionStringSettings(key, value);
            ConnectionStringsSection connectionStrings = config.ConnectionStrings;
            // An existing entry with the same name is removed before adding, so Add does not fail
            // on a duplicate key.
            if (connectionStrings.ConnectionStrings[key] != null)
                connectionStrings.ConnectionStrings.Remove(key);
            connectionStrings.ConnectionStrings.Add(newcs);
            // Modified mode writes only the sections that changed.
            config.Save(ConfigurationSaveMode.Modified);
        }

    }
}
