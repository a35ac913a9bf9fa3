/*
 * Holds per-machine license records as plain data. FnoInfoList is an array of fnoitem, and each
 * fnoitem wraps one fnoinfo. Every date and code is kept as a string.
 */
namespace TesterCicada
{
    public class CicFnoInfo {
        public fnoitem[] FnoInfoList;
        public CicFnoInfo(){}
        public class fnoitem {
            public fnoinfo FnoInfo;
            public fnoitem(){}
            public class fnoinfo {
	            public string machine_id;
	            public string fno_date;
	            public string activation_code;
	            /// <summary>
	            /// Like bool fields in general, this defaults to false when it is never set.
	            /// </summary>
	            public bool is_registered;
	            public string gold_type;
	            public string gold_exp_date;
	            public string gold_product_number;
	            public string gold_activation_code;
	            public string machine_status;
                public fnoinfo(){}
    }

        }

    }
}
