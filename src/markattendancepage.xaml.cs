/*
 * Shows a teacher's photo and school name, then has the teacher choose a section and a class
 * before opening one of four attendance-marking pages. The constructor copies the pincode and
 * address number from the shared GlobalData singleton. Every query here uses the pincode: it is a
 * key in the central pincode table and also names the per-school database, while the address
 * number picks the teacher row. Choosing a section refills the class picker from that school's
 * register, and choosing a class stores it back in GlobalData. The synchronous loaders report
 * failures in the school name label, while the class loader shows an alert.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using ZXing.Net.Maui;
using Microsoft.Maui.Controls;
using System.Net.Http;
using System.Threading.Tasks;

namespace pkteachers
{
    public partial class markattendancepage : ContentPage
    {
        /// <summary>
        /// Set once in the constructor and used two ways: as a lookup key in the central pincode
        /// table and as the prefix of the school database name, so a pincode of 1234 targets the
        /// database 1234_myschool.
        /// </summary>
        string pincode;
        string addressNumber;
        /// <summary>
        /// Filled only by check_for_local_server, together with local_password; both stay null
        /// until that method runs and finds a matching row.
        /// </summary>
        string local_server_ip;
        string local_password;
        string online_picture_path;
        string mynic;
        string connectionString1;
        /// <summary>
        /// Central directory connection shared by LoadSchoolName and check_for_local_server; unlike
        /// the per-school strings built in the methods, its database name does not depend on the
        /// pincode.
        /// </summary>
        private string connectionString = "Server=sql.school-host.example,1433;User Id=app_user;Password=<db-password>;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";
        public markattendancepage()
        {
            InitializeComponent();
            // The pincode and address number must already be in GlobalData when this page is
            // built, because both loaders below run synchronously inside the constructor and query
            // with these values.
            var globalData = GlobalData.Instance;
            string section = globalData.Company;
            pincode = globalData.Pincode;
            addressNumber = globalData.AddressNumber;
            string withdrawal = globalData.Withdrawal;
            // Order matters for the label: an error written by LoadTeacherImage is overwritten if
            // LoadSchoolName then finds the school, so that error stays visible only when the name
            // lookup finds no row or fails too.
            LoadTeacherImage();
            LoadSchoolName();
        }
        private void LoadTeacherImage()
        {
            try
            {
                // Connects to the school's own database, named from the pincode plus _myschool,
                // not to the central directory.
                string connectionString = "Server=sql.school-host.example,1433;User Id=app_user;Password=<db-password>;Database=" + pincode + "_myschool;Encrypt=True;TrustServerCertificate=False;";
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    // With TOP 1, a teacher number that appears twice yields whichever matching
                    // row the server returns first.
                    string query = "SELECT TOP 1 * FROM teacher_accounts WHERE number = @number";
                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@number", addressNumber);

                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                string picturePath = reader["picture_path"].ToString();

                                // Paths stored with the \\.\ device prefix are rewritten into a
                                // web address under the pincode_images folder for this pincode;
                                // the StartsWith test ignores case, but Replace matches the exact
                                // folder text with case.
                                if (picturePath.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase))
                                {
                                    picturePath = picturePath.Replace(
                                        @"\\.\myschoolsplus_reports\",
                                        $"https://school-host.example/pincode_images/{pincode}/"
                                    );
                                }
                                // Remaining backslashes become forward slashes so the string can
                                // be parsed as a URI; a value that is still not an absolute URI
                                // makes the Uri constructor throw, which the general catch shows
                                // on the label.
                                picturePath = picturePath.Replace(@"\", @"/");

                                DynamicImage.Source = ImageSource.FromUri(new Uri(picturePath));
                            }
                            else
                            {
                                // With no teacher row, this message goes to the school name label,
                                // where LoadSchoolName may replace it right afterwards.
                                SchoolNameLabel.Text = "No data found.";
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
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    // Reads the display name from the central pincode table; when no row matches,
                    // the label keeps whatever text it already had.
                    string query = "SELECT TOP 1 SCHOOL_NAME FROM pincode WHERE Pincode = @Pincode";
                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@Pincode", pincode);

                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                string schoolName = reader["SCHOOL_NAME"].ToString();

                                SchoolNameLabel.Text = schoolName; // Set label text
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
        /// Reads the server address and password for this pincode into the two fields; with no
        /// match they keep their previous values, and errors go to the school name label like the
        /// other loaders.
        /// </summary>
        private void check_for_local_server()
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    string query = "SELECT TOP 1 server_ip,password FROM pincode WHERE Pincode = @Pincode";
                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@Pincode", pincode);

                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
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

        private async void OnMarkPresentClicked(object sender, EventArgs e)
        {
            // SelectedIndex is -1 whenever the class picker has no selection, including after it
            // has been cleared or filled with an empty list, so this check blocks navigation in
            // all those cases.
            if (ClassPicker.SelectedIndex == -1)
            {
                await DisplayAlert("Selection Required", "Please select a section and a class before proceeding.", "OK");
                return;
            }

            // Navigate to MarkstpresentPage after successful check
            await Navigation.PushAsync(new MarkstpresentPage());
        }
        private async void OnMarkSickClicked(object sender, EventArgs e)
        {
            if (ClassPicker.SelectedIndex == -1)
            {
                await DisplayAlert("Selection Required", "Please select a section and a class before proceeding.", "OK");
                return;
            }

            // Navigate to MarkstsickPage after successful check
            await Navigation.PushAsync(new MarkstsickPage());
        }
        private async void OnMarkLeaveClicked(object sender, EventArgs e)
        {
            if (ClassPicker.SelectedIndex == -1)
            {
                await DisplayAlert("Selection Required", "Please select a section and a class before proceeding.", "OK");
                return;
            }

            // Navigate to MarkstleavePage after successful check
            await Navigation.PushAsync(new MarkstleavePage());
        }
        /// <summary>
        /// Same class check and page push as the other three handlers; only the page pushed
        /// differs.
        /// </summary>
        private async void OnMarkAbsentClicked(object sender, EventArgs e)
        {
            if (ClassPicker.SelectedIndex == -1)
            {
                await DisplayAlert("Selection Required", "Please select a section and a class before proceeding.", "OK");
                return;
            }

            // Navigate to MarkstabsentPage after successful check
            await Navigation.PushAsync(new MarkstabsentPage());
        }

        /// <summary>
        /// A null or empty selection is ignored, so no class query runs until a real section is
        /// chosen.
        /// </summary>
        private void OnSectionSelected(object sender, EventArgs e)
        {
            string member = SectionPicker.SelectedItem as string;
            if (!string.IsNullOrEmpty(member))
            {
                HandleSelectedSection(member);
            }
        }

        /// <summary>
        /// Being async void lets the synchronous event handler start the load without waiting; the
        /// database errors are caught inside PopulateClassPickerAsync.
        /// </summary>
        private async void HandleSelectedSection(string section)
        {
            await PopulateClassPickerAsync(section);
        }
        private async Task PopulateClassPickerAsync(string section)
        {
            string withdrawal = string.Empty;

            // Determine the `withdrawal` value based on the selected section
            switch (section)
            {
                // Each section label maps to the code stored in the withdrawal column of
                // std_register; for example, High Section becomes admission.
                case "College Section":
                    withdrawal = "addcollege";
                    break;

                case "High Section":
                    withdrawal = "admission";
                    break;

                case "Middle Section":
                    withdrawal = "addmiddle";
                    break;             
                case "Primary Section":
                    withdrawal = "addprimary";
                    break;

                case "Nursery Section":
                    withdrawal = "addnursery";
                    break;

                // An unrecognised section leaves the code empty, so the query returns only rows
                // whose withdrawal value is an empty string.
                default:
                    withdrawal = string.Empty; // Default fallback
                    break;
            }

            // Connection string to your database
            string schoolConnectionString = "Server=sql.school-host.example,1433;User Id=app_user;Password=<db-password>;Database="+ pincode + "_myschool;Encrypt=True;TrustServerCertificate=False;";

            // Clear the ClassPicker before populating it
            ClassPicker.ItemsSource = null;
            // Clearing both the bound source and any direct items means classes from a previously
            // chosen section do not linger if the new query fails.
            ClassPicker.Items.Clear(); // Ensure empty Picker before inserting values

            // Show loading indicator
            LoadingIndicator.IsVisible = true;
            // The indicator runs during the awaited database work and is switched off in the
            // finally block whether the load succeeds or fails.
            LoadingIndicator.IsRunning = true;

            try
            {
                // Initialize SQL connection
                using (SqlConnection connection = new SqlConnection(schoolConnectionString))
                {
                    // OpenAsync and the async reads free the UI thread while waiting on the
                    // database, so the indicator can keep spinning.
                    await connection.OpenAsync();

                    // SQL query to fetch distinct `curr_class` values based on `withdrawal`
                    string query = @"
            SELECT DISTINCT curr_class 
            FROM std_register 
            WHERE withdrawal = @withdrawal ORDER BY curr_class 
            ";

                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        // Pass the `withdrawal` value as a parameter
                        command.Parameters.AddWithValue("@withdrawal", withdrawal);

                        using (SqlDataReader reader = await command.ExecuteReaderAsync())
                        {
                            List<string> classes = new List<string>();

                            while (await reader.ReadAsync())
                            {
                                string currClass = reader["curr_class"].ToString();

                                // DISTINCT already removes repeats; this skips NULL classes, which
                                // ToString turns into an empty string, as well as empty ones.
                                if (!string.IsNullOrEmpty(currClass))
                                {
                                    classes.Add(currClass);
                                }
                            }

                            // Assign fetched `curr_class` values to the Picker
                            ClassPicker.ItemsSource = classes;

                            // Preselect the first item in the Picker
                            if (classes.Count > 0)
                            {
                                // When the result is empty, the picker keeps no selection, so the
                                // four mark buttons keep refusing to navigate.
                                ClassPicker.SelectedIndex = 0;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Handle errors gracefully
                await DisplayAlert("Error", $"An error occurred: {ex.Message}", "OK");
            }
            finally
            {
                // Hide the loading indicator
                LoadingIndicator.IsVisible = false;
                // Runs after both success and the error alert, so the indicator never stays
                // visible after a load ends.
                LoadingIndicator.IsRunning = false;
            }
        }
        private void OnclassSelected(object sender, EventArgs e)
        {
            string member = ClassPicker.SelectedItem as string;
            // Stores the chosen class in the shared GlobalData so it outlives this page; when the
            // picker has no selection, the cast gives null and null is stored.
            GlobalData.Instance.attendanceclass = member;         
        }
    }

}
