/*
 * Each class here has only public fields and a public parameterless constructor. XmlSerializer,
 * imported here, needs exactly that to create and fill instances. The tree runs from sysinfo to an
 * instruments array. Each instrument has one component. That component holds arrays of moduleItem,
 * plus data and sw entries typed as item. Each moduleItem in turn holds hwItem, hwInfo and item
 * arrays. Every leaf value, counts and flags included, is a string.
 */
using System.Xml.Serialization;

//
// This module contains information that is reported from instruments that are attached
// to the system. This information is compiled and used when uploading to WATS.
namespace TesterCicada
{
    public class sysinfo {
        public instrument[] instruments;

        public sysinfo(){}
        /// <summary>
        /// An instrument has a single component, not an array. Its date fields are kept as text.
        /// </summary>
        public class instrument { 
	        public component components;
	        public string config;//Can be a specific shortcode configuration or run as a lane.
	        public string cpu_type;
	        public string cpu_uid;
	        public string date;
	        public string hw_rev;
	        public string last_update;// Software update time
	        public string mfg_number;
	        public string model;
	        public string position;//Specific lane in case running on all lanes.
	        public string region_code;
	        public string serial_number;
            public instrument(){}
            /// <summary>
            /// The item type is used for both data and sw. Which role an entry plays depends only
            /// on the array that holds it.
            /// </summary>
            public class component
            {
                public moduleItem[] hw_modules;
                public item[] data;
                public item[] sw;

                public component(){}
                public class item
                {
                    // Common for data and sw
                    public string build_date;

                    // Common for all
                    public string name;
                    public string rev;

                    public item() { }
                }

                /// <summary>
                /// series_count and test_count are strings, so callers have to parse them before
                /// doing any arithmetic.
                /// </summary>
                public class hwItem
                {
                    public string date;

                    public string hw_rev;

                    public string mfg_number;

                    public string model;

                    public string name;

                    public string serial_number;

                    public string series_count;

                    public string test_count;

                    public hwItem() { }
                }

                /// <summary>
                /// first_used_enabled is a string, not a bool. The sw field reuses component.item,
                /// the same type used for the component-level data and sw arrays.
                /// </summary>
                public class moduleItem
                {
                    public string chip_id;

                    public string date;

                    public string devpath;

                    public string first_used_date;

                    public string first_used_enabled;

                    public string hw_rev;

                    public string manufacturer;

                    public string mfg_number;

                    public string model;

                    public string product;

                    public string seqnum;

                    public string serial_number;

                    public string type;

                    public hwItem[] hardware_items;

                    public hwInfo[] data;

                    public item[] sw;
                    public moduleItem(){}
                    /// <summary>
                    /// This type is nested inside moduleItem and is reached only through
                    /// moduleItem.data.
                    /// </summary>
                    public class hwInfo {
                        public  string date_calibrated;
                        public  string date_verified;
                        public  string name;
                        public  string rev;
                        public  string  type;
                        public hwInfo(){}
                    }
                }
            }
        }
    }
}
