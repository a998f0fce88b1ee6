/*
 * Builds a page that shows a teacher's photo and school name and enables or disables four
 * credit/debit report tiles depending on whether that teacher is an admin. The constructor copies
 * the pincode and address number from the shared GlobalData singleton into fields. It then runs
 * three synchronous database lookups in a fixed order: photo, school name, admin check. Load
 * errors from the first two are written into SchoolNameLabel, so a photo error is overwritten if
 * the school-name lookup then finds a row. The four tap handlers each push a new report page onto
 * the navigation stack.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;

namespace pkteachers
{
    public partial class checkConfidentialDatapage : ContentPage
    {
        /// <summary>
        /// Set once in the constructor. It is used as a query parameter and also to build the
        /// per-school database name.
        /// </summary>
        string pincode;
        /// <summary>
        /// Matched against the number column in both the shared teacher table and the per-school
        /// teacher table.
        /// </summary>
        string addressNumber;
        string online_picture_path;

        // Connection string to your database
        string connectionString = "Server=db.example,1433;User Id=app_user;Password=YOUR_PASSWORD;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";

        public checkConfidentialDatapage()
        {
            // The fields must be assigned before the three loaders run, because the loaders read
            // these fields rather than taking parameters.
            InitializeComponent();

            // Fetch global data
            GlobalData g = GlobalData.Instance;
            string companyname = g.Company;
            pincode = g.Pincode;
            addressNumber = g.AddressNumber;
            string withdrawalSetup = g.Withdrawal;

            // Load teacher image
            LoadTeacherImage();

            // Load school name
            LoadSchoolName();

            // Check if admin exists
            CheckIfAdminExistsAsync();
        }

        /// <summary>
        /// Opens its own connection and reads the first row for the pincode. If no row matches, the
        /// label is left as it was; any exception replaces the label text with the error message.
        /// </summary>
        void LoadSchoolName()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    string sql = "SELECT TOP 1 SCHOOL_NAME FROM pincode WHERE Pincode = @Pincode";
                    using (SqlCommand cmd = new SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@Pincode", pincode);

                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // A NULL SCHOOL_NAME comes back as DBNull, whose ToString gives an
                                // empty string, so the label is blanked.
                                string schoolName = reader["SCHOOL_NAME"].ToString();
                                SchoolNameLabel.Text = schoolName;
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                SchoolNameLabel.Text = "SQL Error: " + ex.Message;
            }
            catch (Exception ex)
            {
                SchoolNameLabel.Text = "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Needs both pincode and number to match. With TOP 1 and no ORDER BY, the server may
        /// return any one of several matching rows.
        /// </summary>
        void LoadTeacherImage()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    string sql = "SELECT TOP 1 * FROM pincode_teacher_accounts WHERE Pincode = @Pincode and number = @number";
                    using (SqlCommand cmd = new SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@Pincode", pincode);
                        cmd.Parameters.AddWithValue("@number", addressNumber);

                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                online_picture_path = reader["picture_path"].ToString();

                                // Check if the image path is HTTP or HTTPS, and handle accordingly
                                if (online_picture_path.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                                {
                                    online_picture_path = online_picture_path.Replace("http://", "https://", StringComparison.OrdinalIgnoreCase);
                                }

                                // Set the image source in UI
                                DynamicImage.Source = ImageSource.FromUri(new Uri(online_picture_path));
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                // Print SQL errors in the Label
                SchoolNameLabel.Text = "SQL Error: " + ex.Message;
            }
            catch (Exception ex)
            {
                // Print general errors in the Label
                SchoolNameLabel.Text = "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs synchronously on the caller's thread and returns void. It queries a separate
        /// per-school database rather than the shared one.
        /// </summary>
        void CheckIfAdminExistsAsync()
        {
            // All other settings in connectionString are kept and only the catalog changes; for
            // example, pincode "12345" gives catalog "12345_myschool".
            SqlConnectionStringBuilder schoolBuilder = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = pincode + "_myschool" };
            string schoolConnectionString = schoolBuilder.ConnectionString;

            // The admin flag is accepted in either case, 'y' or 'Y'.
            string query = "SELECT TOP 1 * FROM teacher_accounts WHERE number = @number AND (admin = 'y' OR admin = 'Y')";

            try
            {
                using (SqlConnection conn = new SqlConnection(schoolConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        // Parameterize the query to prevent SQL injection
                        cmd.Parameters.AddWithValue("@number", addressNumber);

                        conn.Open();

                        // Execute the query
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            // Only checks that at least one row exists; no row is actually read.
                            if (reader.HasRows)
                            {
                                // If a record is found, print the result
                                Console.WriteLine("Admin exists.");
                            }
                            else
                            {
                                // If no record is found, disable the frames and make them look disabled
                                MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    CreditFrametotal.IsEnabled = false;
                                    CreditFrametotal.Opacity = 0.5;  // Make it look disabled
                                    CreditFrameuser.IsEnabled = false;
                                    CreditFrameuser.Opacity = 0.5;  // Make it look disabled
                                    CreditFramecollegetotal.IsEnabled = false;
                                    CreditFramecollegetotal.Opacity = 0.5;  // Make it look disabled
                                    CreditFramecollegeuser.IsEnabled = false;
                                    CreditFramecollegeuser.Opacity = 0.5;  // Make it look disabled
                                });
                            }

                            reader.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Handle any errors (e.g., show an alert)
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    CreditFrametotal.IsEnabled = CreditFrameuser.IsEnabled = CreditFramecollegetotal.IsEnabled = CreditFramecollegeuser.IsEnabled = false;
                    CreditFrametotal.Opacity = CreditFrameuser.Opacity = CreditFramecollegetotal.Opacity = CreditFramecollegeuser.Opacity = 0.5;
                    await DisplayAlert("Error", "Database error: " + ex.Message, "OK");
                });
            }
        }

        /// <summary>
        /// Every tap builds a fresh page instance, so tapping repeatedly stacks several copies of
        /// the page.
        /// </summary>
        private async void OncreditdebittotalTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new creditdebitbytotalpage());
        }

        private async void OncreditdebitbyusersTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new creditdebitbyuserpage());
        }

        private async void OncollegecredittotalTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new creditdebitbycollegetotalpage());
        }

        private async void OncollegecreditbyusersTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new creditdebitcollegebyuserpage());
        }
    }
}
