/*
 * Shows a teacher's picture and school name, lists the classes and subjects assigned to the
 * teacher, and collects total and pass marks for a daily test before opening the marks entry page.
 * The constructor reads the pincode and address number from the GlobalData singleton and runs
 * three blocking lookups. Each lookup opens its own SQL connection and queries either the teacher
 * account row or the pincode row. OnAppearing fills the class picker; choosing a class fills the
 * subject picker from the matching column pairs of the same teacher row. The update button checks
 * the inputs, writes the chosen class, subject and marks back to GlobalData, and then pushes the
 * next page.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace pkteachers
{
    public partial class SchoolDailyBasedTestsPage : ContentPage
    {
        /// <summary>
        /// Copied once in the constructor, these two values key every query on the page; a later
        /// change to GlobalData is not seen here.
        /// </summary>
        private string pincode;
        private string addressNumber;
        /// <summary>
        /// Filled from the pincode row by check_for_local_server; they stay null if no row matches
        /// or the query fails.
        /// </summary>
        private string local_server_ip;
        private string local_password;
        private string online_picture_path;
        private string mynic;
        private string connectionString1;
        private string attendance_class;

        /// <summary>
        /// Every method opens a new connection from this string and disposes it at the end of its
        /// using block.
        /// </summary>
        private string connectionString = "Server=db.example,1433;User Id=YOUR_DB_USER;Password=YOUR_DB_PASSWORD;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";
        public SchoolDailyBasedTestsPage()
        {
            // Must come before the loaders, because they write to DynamicImage and
            // SchoolNameLabel, which come from the XAML.
            InitializeComponent();
            var instance = GlobalData.Instance;
            string company = instance.Company;
            pincode = instance.Pincode;
            addressNumber = instance.AddressNumber;
            string withdrawal = instance.Withdrawal;
            attendance_class = instance.attendanceclass;
            // These three loaders run synchronously while the page is constructed. Their errors
            // all go to SchoolNameLabel, so a successful LoadSchoolName overwrites an error left
            // by LoadTeacherImage.
            LoadTeacherImage();
            LoadSchoolName();
            check_for_local_server();
        }

        /// <summary>
        /// Looks up the teacher account row by pincode and address number and shows its
        /// picture_path as a remote image; if no row matches, the image is left unset.
        /// </summary>
        private void LoadTeacherImage()
        {
            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (var command = new SqlCommand("SELECT TOP 1 * FROM pincode_teacher_accounts WHERE Pincode = @Pincode and number = @number", connection))
                    {
                        command.Parameters.AddWithValue("@Pincode", pincode);
                        command.Parameters.AddWithValue("@number", addressNumber);
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                online_picture_path = reader["picture_path"].ToString();
                                if (online_picture_path.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                                {
                                    online_picture_path = online_picture_path.Replace("http://", "https://", StringComparison.OrdinalIgnoreCase);
                                }
                                // An empty or relative path makes the Uri constructor throw
                                // UriFormatException, which reaches the general catch below.
                                DynamicImage.Source = ImageSource.FromUri(new Uri(online_picture_path));
                            }
                        }
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                // Errors are written into the school name label rather than shown in an alert.
                SchoolNameLabel.Text = "SQL Error: " + sqlEx.Message;
            }
            catch (Exception ex)
            {
                SchoolNameLabel.Text = "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Only writes the label when a row matches; with no match the label keeps whatever text it
        /// had.
        /// </summary>
        private void LoadSchoolName()
        {
            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (var command = new SqlCommand("SELECT TOP 1 SCHOOL_NAME FROM pincode WHERE Pincode = @Pincode", connection))
                    {
                        command.Parameters.AddWithValue("@Pincode", pincode);
                        using (var reader = command.ExecuteReader())
                        {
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
                SchoolNameLabel.Text = "SQL Error: " + sqlEx.Message;
            }
            catch (Exception ex)
            {
                SchoolNameLabel.Text = "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Reads the server_ip and password columns of the pincode row into fields.
        /// </summary>
        private void check_for_local_server()
        {
            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (var command = new SqlCommand("SELECT TOP 1 server_ip,password FROM pincode WHERE Pincode = @Pincode", connection))
                    {
                        command.Parameters.AddWithValue("@Pincode", pincode);
                        using (var reader = command.ExecuteReader())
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
                SchoolNameLabel.Text = "SQL Error: " + sqlEx.Message;
            }
            catch (Exception ex)
            {
                SchoolNameLabel.Text = "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Reads the teacher row and lists each non-empty class1 to class20 value in column order.
        /// A class repeated across columns appears once per column, because each column is paired
        /// with the subjectN column of the same number.
        /// </summary>
        private async Task PopulateClassPickerAsync(string addNum, string pincode)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    // Query to fetch all class fields (class1-class20) for the specified teacher
                    string classQuery = @"
                SELECT TOP 1 
                    class1, class2, class3, class4, class5,
                    class6, class7, class8, class9, class10,
                    class11, class12, class13, class14, class15,
                    class16, class17, class18, class19, class20
                FROM pincode_teacher_accounts 
                WHERE number = @addNum AND pincode = @pincode";

                    using (SqlCommand command = new SqlCommand(classQuery, connection))
                    {
                        command.Parameters.AddWithValue("@addNum", addNum);
                        command.Parameters.AddWithValue("@pincode", pincode);

                        using (SqlDataReader reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                List<string> classList = new List<string>();

                                // Iterate through class fields and add non-empty values to the list
                                for (int i = 1; i <= 20; i++)
                                {
                                    // A NULL column comes back as DBNull, whose ToString gives an
                                    // empty string, so the IsNullOrEmpty check below skips it.
                                    string className = reader[$"class{i}"].ToString();
                                    if (!string.IsNullOrEmpty(className))
                                    {
                                        classList.Add(className);
                                    }
                                }

                                // Set the class list for the picker
                                ClassPicker.ItemsSource = classList;
                            }
                            else
                            {
                                // No matching row leaves the picker's previous items in place and
                                // only alerts.
                                await DisplayAlert("No Data", "No data found for the provided number and pincode.", "OK");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Covers opening the connection as well as reading, so a network failure also
                    // ends here as an alert.
                    await DisplayAlert("Error", "An error occurred: " + ex.Message, "OK");
                }
            }
        }

        /// <summary>
        /// Async void, as event handlers must be; exceptions from the subject load are already
        /// caught inside PopulateSubjectPickerAsync.
        /// </summary>
        private async void OnClassPickerSelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, in which case no subject query is run.
            if (ClassPicker.SelectedIndex != -1)
            {
                string selectedClass = ClassPicker.SelectedItem.ToString().Trim();
                await PopulateSubjectPickerAsync(selectedClass, addressNumber, pincode);
            }

            if (SubjectPicker.SelectedItem != null)
            {
                string selectedSubject = SubjectPicker.SelectedItem.ToString().Trim().ToUpper();
            }
        }

        /// <summary>
        /// Rereads the whole teacher row and keeps subjectN whenever classN equals the selected
        /// class. Classes are trimmed before comparison, and the comparison is case-sensitive.
        /// </summary>
        private async Task PopulateSubjectPickerAsync(string selectedClass, string addNum, string pincode)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    // Query to fetch subjects based on the selected class, number, and pincode
                    string subjectQuery = @"
            SELECT TOP 1 
                subject1, subject2, subject3, subject4, subject5,
                subject6, subject7, subject8, subject9, subject10,
                subject11, subject12, subject13, subject14, subject15,
                subject16, subject17, subject18, subject19, subject20,
                class1, class2, class3, class4, class5,
                class6, class7, class8, class9, class10,
                class11, class12, class13, class14, class15,
                class16, class17, class18, class19, class20
            FROM pincode_teacher_accounts 
            WHERE number = @addNum AND pincode = @pincode";

                    using (SqlCommand command = new SqlCommand(subjectQuery, connection))
                    {
                        command.Parameters.AddWithValue("@addNum", addNum);
                        command.Parameters.AddWithValue("@pincode", pincode);

                        using (SqlDataReader reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                List<string> subjectList = new List<string>();

                                // Loop through subject fields and match with selected class
                                for (int i = 1; i <= 20; i++)
                                {
                                    string classFieldValue = reader[$"class{i}"].ToString().Trim();
                                    string subjectFieldValue = reader[$"subject{i}"].ToString().Trim().ToUpper();

                                    // Example: if class3 is "8A " and subject3 is "math",
                                    // selecting "8A" trims both sides, matches, and adds "MATH";
                                    // an empty subject beside a matching class is dropped.
                                    if (classFieldValue == selectedClass && !string.IsNullOrEmpty(subjectFieldValue))
                                    {
                                        subjectList.Add(subjectFieldValue);
                                    }
                                }

                                // Replaces any earlier list, so a class with no subjects leaves
                                // the picker empty.
                                SubjectPicker.ItemsSource = subjectList;
                            }
                            else
                            {
                                await DisplayAlert("No Data", "No data found for the provided number and pincode.", "OK");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Error", "An error occurred: " + ex.Message, "OK");
                }
            }
        }

        /// <summary>
        /// Runs each time the page becomes visible, including after returning from the marks entry
        /// page, so the class list is queried again each time.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await PopulateClassPickerAsync(addressNumber, pincode);
        }

        /// <summary>
        /// Selects all text on focus, so typing replaces the current mark instead of appending to
        /// it.
        /// </summary>
        private async void OnOralMarksEntryFocused(object sender, FocusEventArgs e)
        {
            if (sender is Entry entry)
            {
                await Task.Delay(1); // Slight delay to ensure the text is set before manipulating the cursor
                entry.CursorPosition = 0;
                // A null Text gives a selection length of 0.
                entry.SelectionLength = entry.Text?.Length ?? 0;
            }
        }

        private async void OnWrittenMarksEntryFocused(object sender, FocusEventArgs e)
        {
            if (sender is Entry entry)
            {
                await Task.Delay(1); // Slight delay to ensure the text is set before manipulating the cursor
                entry.CursorPosition = 0;
                entry.SelectionLength = entry.Text?.Length ?? 0;
            }
        }

        private void OnSubjectPickerSelectedIndexChanged(object sender, EventArgs e)
        {
            if (SubjectPicker.SelectedItem != null)
            {
                string selectedSubject = SubjectPicker.SelectedItem.ToString().Trim().ToUpper();
            }
        }

        /// <summary>
        /// Checks that a class and a subject are chosen and that both mark fields hold integers,
        /// then passes the choices on through GlobalData.
        /// </summary>
        private async void OnUpdateNowButtonClicked(object sender, EventArgs e)
        {
            try
            {
                if (ClassPicker.SelectedItem == null || SubjectPicker.SelectedItem == null)
                {
                    await DisplayAlert("Selection Error", "Please select both class and subject.", "OK");
                    return;
                }

                // Validate Total Marks and Pass Marks
                if (string.IsNullOrWhiteSpace(TotalMarksEntry.Text) || string.IsNullOrWhiteSpace(PassMarksEntry.Text))
                {
                    await DisplayAlert("Input Error", "Please enter both Total Marks and Pass Marks.", "OK");
                    return;
                }

                int totalMarks;
                int passMarks;

                // TryParse rejects text such as "abc" or "45.5". Because of the || short-circuit,
                // passMarks is only parsed once totalMarks has parsed.
                if (!int.TryParse(TotalMarksEntry.Text, out totalMarks) || !int.TryParse(PassMarksEntry.Text, out passMarks))
                {
                    await DisplayAlert("Input Error", "Please enter valid numbers for Total Marks and Pass Marks.", "OK");
                    return;
                }

                string className = ClassPicker.SelectedItem?.ToString().Trim() ?? string.Empty;
                // Uppercased the same way as the items built in PopulateSubjectPickerAsync.
                string subjectName = SubjectPicker.SelectedItem.ToString().Trim().ToUpper();

                // Save selections to GlobalData
                GlobalData.Instance.whatsappclass = className;
                GlobalData.Instance.whatsappsubject = subjectName;
                GlobalData.Instance.totalMarks = totalMarks;  // Save Total Marks
                // These four GlobalData values carry the selection to
                // SchoolDailyBasedTestsMarksEntryPage, so they are set before the push below.
                GlobalData.Instance.passMarks = passMarks;    // Save Pass Marks

                // Navigate to the next page
                await Navigation.PushAsync(new SchoolDailyBasedTestsMarksEntryPage());
            }
            catch (Exception ex)
            {
                // Also catches navigation failures, which are shown as an alert instead of
                // crashing the async void handler.
                await DisplayAlert("Error", "An error occurred: " + ex.Message, "OK");
            }
        }


    }
}
