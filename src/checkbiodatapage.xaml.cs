/*
 * Code-behind for a page that shows one teacher's biodata, read from SQL Server when the page is
 * constructed. The constructor copies a pincode and an address number from the shared GlobalData
 * instance into fields, then runs two loaders in a fixed order. LoadSchoolName looks up the school
 * name for the pincode in the main database. LoadTeacherImage switches to a database named after
 * the pincode, reads the first teacher row with that number, and fills the photo and every detail
 * label from it. Neither loader throws: each failure is written as text into SchoolNameLabel.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Data.SqlClient;

namespace pkteachers
{
    public partial class checkbiodatapage : ContentPage
    {
        /// <summary>
        /// Both loaders read these fields, so they must be set before either loader is called.
        /// </summary>
        private string pincode, addressNumber, online_picture_path;

        /// <summary>
        /// LoadTeacherImage reuses these settings but swaps in a per-pincode database name.
        /// </summary>
        private string connectionString = "Server=sql.example,1433;User Id=<db-user>;Password=<db-password>;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";

        public checkbiodatapage()
        {
            InitializeComponent();

            // Retrieve instance data
            var instance = GlobalData.Instance;
            var company = instance.Company;
            // Copied once here, so later changes to GlobalData do not reach this page.
            pincode = instance.Pincode;
            addressNumber = instance.AddressNumber;
            var withdrawal = instance.Withdrawal;

            // Both queries run synchronously inside the constructor, so the page waits for them.
            // LoadTeacherImage runs second, so any error or not-found text it writes replaces the
            // school name set here.
            LoadSchoolName();
            LoadTeacherImage();
        }

        private void LoadSchoolName()
        {
            try
            {
                // Open a connection to the database
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    // SQL query to fetch the school matching the pincode
                    string query = "SELECT TOP 1 SCHOOL_NAME FROM pincode WHERE Pincode = @Pincode";
                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        // Add the pincode filter to the query
                        cmd.Parameters.AddWithValue("@Pincode", pincode);

                        // Execute the query and retrieve results
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {

                            // TOP 1 with a single Read uses only the first match; with no match
                            // the label keeps its XAML text.
                            if (reader.Read())
                            {
                                string packageName = reader["SCHOOL_NAME"].ToString();


                                SchoolNameLabel.Text = packageName;

                            }

                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                // SqlException derives from Exception, so it must be caught first to get its own
                // prefix.
                SchoolNameLabel.Text = "SQL Error: " + ex.Message;
            }
            catch (System.Exception ex)
            {
                SchoolNameLabel.Text = "Error: " + ex.Message;
            }
        }

        private void LoadTeacherImage()
        {
            try
            {
                // For example, pincode 12345 gives Initial Catalog 12345_myschool, with server and
                // credentials unchanged.
                var builder = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = pincode + "_myschool" };

                // Open a connection to the database
                using (SqlConnection conn = new SqlConnection(builder.ConnectionString))
                {
                    conn.Open();

                    // SQL query to fetch items matching the address number
                    string query = "SELECT TOP 1 * FROM teacher_accounts WHERE number = @number";
                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        // Add the addressNumber filter to the query
                        cmd.Parameters.AddWithValue("@number", addressNumber);

                        // Execute the query and retrieve results
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {

                            if (reader.Read())
                            {
                                string packageName = reader["picture_path"].ToString();

                                if (packageName.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase))
                                {
                                    packageName = packageName.Replace(@"\\.\myschoolsplus_reports\", $"https://media.example/pincode_images/{pincode}/");
                                }



                                // Replace backslashes with forward slashes for URI usage
                                packageName = packageName.Replace(@"\", "/");

                                // Set the image source using the modified path
                                if (Uri.TryCreate(packageName, UriKind.Absolute, out Uri pictureUri))
                                {
                                    // If the path still is not an absolute URI, the image source
                                    // is left as it was and the labels are still filled.
                                    DynamicImage.Source = ImageSource.FromUri(pictureUri);
                                }

                                // Each column is shown with ToString, so a NULL column (DBNull)
                                // shows as an empty label.
                                NameLabel.Text = reader["name"].ToString();
                                fatherLabel.Text = reader["father"].ToString();
                                addressLabel.Text = reader["address"].ToString();
                                nicLabel.Text = reader["nic"].ToString();
                                designationLabel.Text = reader["designation"].ToString();
                                date_birthLabel.Text = reader["date_birth"].ToString();
                                quali_acadimicLabel.Text = reader["quali_acadimic"].ToString();
                                quali_profisionalLabel.Text = reader["quali_profisional"].ToString();
                                date_1st_appointmentLabel.Text = reader["date_1st_appointment"].ToString();
                                date_take_chargeLabel.Text = reader["date_take_charge"].ToString();
                                date_promotionLabel.Text = reader["date_promotion"].ToString();
                                date_resignLabel.Text = reader["date_resign"].ToString();
                                date_accept_resignLabel.Text = reader["date_accept_resign"].ToString();
                                phone_numberLabel.Text = reader["phone_number"].ToString();
                                monthely_payLabel.Text = reader["monthely_pay"].ToString();
                                allowed_c_leaveLabel.Text = reader["allowed_c_leave"].ToString();
                                bpsLabel.Text = reader["bps"].ToString();
                                p_post_dateLabel.Text = reader["p_post_date"].ToString();
                                personal_numberLabel.Text = reader["personal_number"].ToString();
                                gpfund_numberLabel.Text = reader["gpfund_number"].ToString();
                                blood_groupLabel.Text = reader["blood_group"].ToString();



                            }
                            else
                            {
                                // This message goes into the school name label, replacing the name
                                // LoadSchoolName may have set.
                                SchoolNameLabel.Text = "No data found.";
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                // Connection or query errors, including a missing per-pincode database, show here
                // without stopping page construction.
                SchoolNameLabel.Text = "SQL Error: " + ex.Message;
            }
            catch (System.Exception ex)
            {
                SchoolNameLabel.Text = "Error: " + ex.Message;
            }
        }



    }
}
