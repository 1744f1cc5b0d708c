/*
 * Describes one document entry in the application configuration, with a name, an export path, a
 * display text and an empty flag. The constructor builds the property definitions and their
 * collection in static fields, and the Properties override hands that collection to the
 * configuration runtime. Each typed property reads or writes its value through the base indexer,
 * keyed by the matching definition.
 */
using System.Configuration;


namespace ECHostApp
{
    public class ZENTERIODocElement : ConfigurationElement
    {
        /********************************
         * STATIC
         ********************************/
        static ConfigurationPropertyCollection   s_properties;
        /// <summary>
        /// These are static, so all instances share the same definitions.
        /// </summary>
        static ConfigurationProperty             s_propName;
        static ConfigurationProperty             s_propPath;
        static ConfigurationProperty             s_propText;
        static ConfigurationProperty             s_propEmpty;

        /********************************
         * CONSTRUCTORS
         ********************************/
        public ZENTERIODocElement() 
        {
            // This runs on every construction, so each new element replaces the shared definitions
            // and collection with fresh objects.
            s_propName = new ConfigurationProperty("Name",           
                                                    typeof(string),   
                                                    null, 
                                                    ConfigurationPropertyOptions.None);

            // In the config file the attribute is named "ExportPath", although the property below
            // is called Path.
            s_propPath = new ConfigurationProperty("ExportPath",            
                                                    typeof(string),   
                                                    null, 
                                                    ConfigurationPropertyOptions.None);

            s_propText = new ConfigurationProperty("Text",               
                                                    typeof(string),   
                                                    null, 
                                                    ConfigurationPropertyOptions.None);

            // Empty is the only setting here with an explicit default, which is true when the
            // attribute is absent.
            s_propEmpty = new ConfigurationProperty("Empty",               
                                                    typeof(bool),   
                                                    true, 
                                                    ConfigurationPropertyOptions.None);
            
            s_properties = new ConfigurationPropertyCollection();
            s_properties.Add(s_propName);
            s_properties.Add(s_propPath);
            s_properties.Add(s_propText);
            s_properties.Add(s_propEmpty);
        }

        /********************************
         * PROPERTIES
         ********************************/
        public string Name 
        {
            set
            {
                this[s_propName]  = value;
            }
            get
            {
                return (string)this[s_propName];
            }
        }

        public string Path 
        {
            set
            {
                this[s_propPath]  = value;
            }
            get
            {
                return (string)this[s_propPath];
            }
        }

        public string Text
        {
            set
            {
                this[s_propText]  = value;
            }
            get
            {
                return (string)this[s_propText];
            }
        }
        public bool Empty
        {
            set
            {
                this[s_propEmpty] = value;
            }
            get
            {
                // Unboxes the stored value, so with the default of true an entry without the
                // attribute reads as empty.
                return (bool)this[s_propEmpty];
            }
        }

        /// <summary>
        /// The runtime uses this collection to decide which attributes the element reads and
        /// writes.
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get {return s_properties;}
        }
    }
}
