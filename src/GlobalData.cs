/*
 * Keeps one shared object of mutable settings and marks, created on first use of Instance; any
 * value one caller sets is seen by every other caller.
 */
namespace pkteachers
{
    class GlobalData
    {

        private static GlobalData _instance;

        public string Company { get; set; }
        public string Pincode { get; set; }
        public string AddressNumber { get; set; }

        public string Withdrawal { get; set; }

        public string nic { get; set; }

        public string attendanceclass { get; set; }

        public string whatsappclass { get; set; }

        public string whatsappsubject { get; set; }

        public string whatsappmessage { get; set; }

        public int passMarks { get; set; }
        public int totalMarks { get; set; }

        /// <summary>
        /// Private so that Instance is the only way to get an object.
        /// </summary>
        private GlobalData() { }


        public static GlobalData Instance
        {
            get
            {
                // The first access creates the object, and every later access returns that same
                // one.
                if (_instance == null)
                {
                    _instance = new GlobalData();
                }
                return _instance;
            }
        }
    }
}
