/*
 * Builds the marks-entry menu page and fills its header from one SQL Server database. The
 * constructor reads the pincode and address number from the shared GlobalData singleton. It then
 * runs three synchronous queries in order: the teacher's picture, the school name, and the local
 * server address and password. Each query opens and disposes its own connection, and any failure
 * writes its message into SchoolNameLabel. The tap handlers each push a new instance of one test
 * or examination page onto the navigation stack.
 */
using Microsoft.Data.SqlClient;
using System;
using Microsoft.Maui.Controls;

namespace pkteachers
{
    public partial class Marksentriespage : ContentPage
    {
        private string pincode;
        private string addressNumber;
        string local_server_ip;
        string local_password;
        string online_picture_path;
        string mynic;
        /// <summary>
        /// Every query on this page opens a fresh connection from this string and disposes it when
        /// its using block ends.
        /// </summary>
        private string connectionString = "Server=db.example,1433;User Id=<user>;Password=<password>;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";
        string connectionString1;

        public Marksentriespage()
        {
            InitializeComponent();

            // Retrieve data from singleton instance
            var globalData = GlobalData.Instance;
            var email = globalData.Company;
            // pincode and addressNumber must be set before the loaders below run, because every
            // query uses them as parameters.
            pincode = globalData.Pincode;
            addressNumber = globalData.AddressNumber;
            var password = globalData.Withdrawal;

            // These calls run one after another on the constructor's thread, so the page is not
            // built until all three queries finish. Since all three report errors through
            // SchoolNameLabel, the order decides what shows: a school name loaded afterwards
            // replaces an image error, and a failure in check_for_local_server replaces the school
            // name.
            LoadTeacherImage();
            LoadSchoolName();
            check_for_local_server();
        }

        private void LoadTeacherImage()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // The teacher is matched on both pincode and number, and TOP 1 keeps only the
                    // first matching row. If there is no match, Read returns false and
                    // DynamicImage keeps its current source.
                    string query = "SELECT TOP 1 * FROM pincode_teacher_accounts WHERE Pincode = @Pincode and number = @number";
                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@Pincode", pincode);
                        cmd.Parameters.AddWithValue("@number", addressNumber);

                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                online_picture_path = reader["picture_path"].ToString();

                                // 1. Convert http to https if necessary
                                if (online_picture_path.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                                {
                                    online_picture_path = online_picture_path.Replace("http://", "https://", StringComparison.OrdinalIgnoreCase);
                                }

                                // 2. Use a URI (works for 'https://...' links)
                                DynamicImage.Source = ImageSource.FromUri(new Uri(online_picture_path));
                            }
                        }
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                SchoolNameLabel.Text = $"SQL Error: {sqlEx.Message}";
            }
            catch (Exception ex)
            {
                SchoolNameLabel.Text = $"Error: {ex.Message}";
            }
        }

        private void LoadSchoolName()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    string query = "SELECT TOP 1 SCHOOL_NAME FROM pincode WHERE Pincode = @Pincode";

                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@Pincode", pincode);

                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            // With no row for this pincode, the label keeps the text it already
                            // has.
                            if (reader.Read())
                            {
                                string schoolName = reader["SCHOOL_NAME"].ToString();
                                SchoolNameLabel.Text = schoolName;
                            }
                        }
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                SchoolNameLabel.Text = $"SQL Error: {sqlEx.Message}";
            }
            catch (Exception ex)
            {
                SchoolNameLabel.Text = $"Error: {ex.Message}";
            }
        }

        private void check_for_local_server()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    string query = "SELECT TOP 1 server_ip,password FROM pincode WHERE Pincode = @Pincode";

                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@Pincode", pincode);

                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // These fields are set only when a row is found; otherwise they
                                // stay null.
                                local_server_ip = reader["server_ip"].ToString();
                                local_password = reader["password"].ToString();
                            }
                        }
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                SchoolNameLabel.Text = $"SQL Error: {sqlEx.Message}";
            }
            catch (Exception ex)
            {
                SchoolNameLabel.Text = $"Error: {ex.Message}";
            }
        }

        
        /// <summary>
        /// Each tap creates a new page instance. async void is needed to match the event handler
        /// signature.
        /// </summary>
        private async void OnSchoolExaminationsTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new SchoolExaminationsPage());
        }

        private async void OnSchoolDailyTestsTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new SchoolDailyTestsPage());
        }
        private async void OnCollegeExaminationsTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new CollegeExaminationsPage());
        }

        private async void OnCollegeDailyTestsTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new CollegeDailyTestsPage());
        }
        private async void OnDailybasedtestsTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new SchoolDailyBasedTestsPage());
        }
    }
}
