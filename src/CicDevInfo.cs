/*
 * Holds device records as plain data. DevInfoList is an array of devitem, and each devitem wraps a
 * single devinfo. Every date, version and identifier is a string that is stored without parsing.
 */
namespace TesterCicada
{
    public class CicDevInfo {
        public devitem[] DevInfoList;
        public CicDevInfo(){}
        public class devitem {
            public devinfo DevInfo;
            public devitem(){}
            public class devinfo { 
	            public string calibration_date;
	            public string first_use_date;
	            /// <summary>
	            /// This is the only non-string field, so a missing value reads as false.
	            /// </summary>
	            public bool first_use_recorded;
	            public string machine_id;
	            public string manufacturing_number;
	            public string product_name;
	            public string serial_number;
	            public string software_version;
	            public string structure_version_number;
	            public string timestamp;
                public devinfo(){}
    }

        }

    }

}
