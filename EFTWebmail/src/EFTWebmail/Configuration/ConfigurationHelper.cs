using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml;

namespace CaldaVel.SAT.Configuration
{
    /// <summary>
    /// A setting of the application: a key and its value
    /// </summary>
    public interface IAppSetting
    {
        string Key { get; }
        string Value { get; set; }
    }

    /// <summary>
    /// Reads and writes the settings of the web application, the appSettings of its web.config
    /// </summary>
    public class ConfigurationHelper
    {
        /// <summary>
        /// Reads and writes the XML element directly. Changes reach the file only when SaveSettings
        /// saves the same document.
        /// </summary>
        private class AppSetting : IAppSetting
        {
            private readonly XmlElement _element;

            public AppSetting(XmlElement element) { _element = element; }

            public string Key { get { return _element.GetAttribute("key"); } }

            public string Value
            {
                get { return _element.GetAttribute("value"); }
                // GetAttribute returns an empty string for a missing attribute, and null is stored
                // as empty, so Value is never null.
                set { _element.SetAttribute("value", value ?? ""); }
            }
        }

        private readonly string _fileName = Path.Combine(HttpRuntime.AppDomainAppPath, "web.config");
        private readonly XmlDocument _document = new XmlDocument();
        private readonly List<IAppSetting> _settings = new List<IAppSetting>();

        /// <summary>
        /// App-relative path of the help entries of the settings (/configItems/item[@key])
        /// </summary>
        public string HelpXml { get { return "~/App_Data/help.xml"; } }

        /// <summary>
        /// App-relative path of the required settings (/requiredFields/field[@key][@validationGroup])
        /// </summary>
        public string RequiredFieldsXml { get { return "~/App_Data/requiredFields.xml"; } }

        public ConfigurationHelper()
        {
            // Keeps the file's whitespace so that SaveSettings rewrites web.config with its layout
            // intact.
            _document.PreserveWhitespace = true;
            _document.Load(_fileName);
            // Only add elements directly under appSettings are collected. With duplicate keys,
            // GetSetting returns the first one.
            foreach (XmlElement element in _document.SelectNodes("/configuration/appSettings/add"))
            {
                _settings.Add(new AppSetting(element));
            }
        }

        /// <summary>
        /// The setting of that key, or null where there is none
        /// </summary>
        public IAppSetting GetSetting(string key)
        {
            return _settings.Find(setting => setting.Key == key);
        }

        public List<IAppSetting> GetSettings()
        {
            // Returns the live list, so changes to it also affect GetSetting.
            return _settings;
        }

        /// <summary>
        /// Writes the settings back to web.config
        /// </summary>
        public void SaveSettings()
        {
            _document.Save(_fileName);
        }
    }
}
