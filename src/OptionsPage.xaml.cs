/*
 * Reads a pincode from the shared GlobalData instance, shows an image loaded from a pincode-based
 * URL, and looks up the first school name stored for that pincode in SQL Server, writing it or any
 * exception message into a label. Tap handlers push pages onto the navigation stack, and an update
 * check runs whenever the page appears.
 */
using System;
using Microsoft.Data.SqlClient;
using Microsoft.Maui.Controls;

namespace pkteachers
{
    public partial class OptionsPage : ContentPage
    {
        // Constructor
        public OptionsPage()
        {
            // InitializeComponent must run first so DynamicImage and SchoolNameLabel exist before
            // the code below assigns them.
            InitializeComponent();

            var globalData = GlobalData.Instance;

            // Pincode used for both the image and the school lookup
            string pincode = globalData.Pincode;

            // Connection string
            string connectionString =
                "Server=school-portal.example,1433;User Id=<db-user>;Password=<db-password>;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";

            // ✅ IMAGE URL LOGIC
            string imageUrl =
                $"https://school-portal.example/pincode_images/{pincode}/{pincode}.gif?timestamp={DateTime.Now.Ticks}";

            // Appending the current Ticks as a query parameter makes the URI differ on each
            // construction.
            DynamicImage.Source = ImageSource.FromUri(new Uri(imageUrl));

            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    // Opening, querying and reading all run synchronously inside the constructor,
                    // so construction waits for the database to answer or throw.
                    conn.Open();

                    // ✅ SELECT QUERY – SOLELY BASED ON PINCODE
                    string query =
                        "SELECT TOP 1 SCHOOL_NAME FROM pincode WHERE Pincode = @Pincode";

                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        // The pincode is sent as a parameter, not spliced into the SQL text.
                        cmd.Parameters.AddWithValue("@Pincode", pincode);

                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            // When no row matches, the label keeps whatever text it already had.
                            if (reader.Read())
                            {
                                // A NULL SCHOOL_NAME arrives as DBNull, whose ToString gives an
                                // empty string.
                                string schoolName = reader["SCHOOL_NAME"].ToString();
                                SchoolNameLabel.Text = schoolName;
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                // Both catch blocks put the message in the school-name label, so errors show where
                // the name would.
                SchoolNameLabel.Text = ex.Message;
            }
            catch (Exception ex)
            {
                SchoolNameLabel.Text = ex.Message;
            }
        }

        // Tap event handler to navigate to MarkMyPresenteePage
        private async void OnMarkMyPresenteeTapped(object sender, EventArgs e)
        {
            // Each tap creates a new page instance, so repeated taps stack separate copies.
            await Navigation.PushAsync(new MarkMyPresenteePage());
        }

        private async void OncheckbiodataTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new checkbiodatapage());
        }

        private async void OnallothomeworkTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new allothomeworkapage());
        }

        private async void OnMarkattendanceTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new markattendancepage());
        }

        private async void OnMarkMarksentryTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new Marksentriespage());
        }

        private async void OnchecksyllabusTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new checksyllabuspage());
        }



        private async void OnConfidentialDataTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new checkConfidentialDatapage());
        }


        /// <summary>
        /// Because this runs on every appearance, returning from a pushed page repeats the update
        /// check.
        /// </summary>
        protected override async void OnAppearing()
        {

            base.OnAppearing();

            // Check for app updates whenever the page appears
            var updateChecker = new AppUpdateChecker();
            await updateChecker.CheckForUpdate();
        }
    }
}
