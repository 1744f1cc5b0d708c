/*
 * Defines a custom configuration section that holds four export settings: a directory string and
 * three integer options. The static constructor builds one ConfigurationProperty per setting and
 * registers all four in a shared static collection. The Properties override hands that collection
 * to the ConfigurationSection base, so the base knows which attributes to read and write. Each
 * public property gets and sets its value through the base indexer, keyed by its
 * ConfigurationProperty.
 */
using System.Configuration;

namespace ECHostApp
{
    class ExportSettingsSection : ConfigurationSection
    {
        private static ConfigurationPropertyCollection s_properties;
        private static ConfigurationProperty s_propExportDir;
        private static ConfigurationProperty s_propExportDelType;
        private static ConfigurationProperty s_propExportPrecision;
        private static ConfigurationProperty s_propExportFormatType;
        static ExportSettingsSection()
        {
            s_properties = new ConfigurationPropertyCollection();
            s_propExportDir = new ConfigurationProperty("ExportDir", typeof(string), null, ConfigurationPropertyOptions.None);
            s_propExportDelType = new ConfigurationProperty("ExportDelType", typeof(int), null, ConfigurationPropertyOptions.None);
            s_propExportPrecision = new ConfigurationProperty("ExportPrecision", typeof(int), null, ConfigurationPropertyOptions.None);
            // The stored attribute name is FormatType, not ExportFormatType, so the configuration
            // file must use that key.
            s_propExportFormatType = new ConfigurationProperty("FormatType", typeof(int), null, ConfigurationPropertyOptions.None);

            s_properties = new ConfigurationPropertyCollection();
            s_properties.Add(s_propExportDir);
            s_properties.Add(s_propExportDelType);
            s_properties.Add(s_propExportPrecision);
            s_properties.Add(s_propExportFormatType);
        }

        /// <summary>
        /// Links FolderBrowserEditor to this property, so design-time property grids edit it with
        /// that UITypeEditor.
        /// </summary>
        [System.ComponentModel.Editor(typeof(FolderBrowserEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public string ExportDir
        {
            get { return (string)base[s_propExportDir]; }
            set { base[s_propExportDir] = value; }
        }
        public int ExportDelType
        {
            get { return (int)base[s_propExportDelType]; }
            set { base[s_propExportDelType] = value; }
        }
        public int ExportPrecision
        {
            get { return (int)base[s_propExportPrecision]; }
            set { base[s_propExportPrecision] = value; }
        }
        public int ExportFormatType
        {
            get { return (int)base[s_propExportFormatType]; }
            set { base[s_propExportFormatType] = value; }
        }
        protected override ConfigurationPropertyCollection Properties
        {
            get { return s_properties; }
        }
    }
}
