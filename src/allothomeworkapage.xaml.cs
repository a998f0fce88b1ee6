/*
 * Lets a teacher enter today's homework for one of their classes and subjects and save it to the
 * shared pincode_homework table. The constructor copies the pincode and address number from the
 * GlobalData singleton, then loads the teacher row (picture and name) from a per-school database
 * named pincode + "_myschool" and the school name from the directory database. Each time the page
 * appears, the class picker is filled from the teacher row. Picking a class refills the subject
 * picker, and picking a subject looks up today's homework row and keeps its serial in myserial.
 * Submit updates that row when myserial is positive, otherwise inserts one, and can hand the text
 * to WhatsAppSmsPage through GlobalData.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;

namespace pkteachers
{
    public partial class allothomeworkapage : ContentPage
    {
        /// <summary>
        /// Selects the per-school database (pincode + "_myschool") and filters rows in the pincode
        /// and pincode_homework tables; assigned once, in the constructor.
        /// </summary>
        private string pincode;
        /// <summary>
        /// Matched against teacher_accounts.number to find the signed-in teacher's row in every
        /// per-school query.
        /// </summary>
        private string addressNumber;
        private string online_picture_path;
		/// <summary>
		/// Set by LoadTeacherImage from the name column and written into the teacher column on
		/// insert; stays null when no teacher row is found.
		/// </summary>
		private string teacherName;
        /// <summary>
        /// Serial of today's pincode_homework row for the chosen class and subject, or 0 when there
        /// is none. LoadHomeworkAsync writes it and OnSubmitClicked reads it to choose between
        /// UPDATE and INSERT.
        /// </summary>
        int myserial;
        /// <summary>
        /// Base connection to the directory database. It is used as-is for the pincode and
        /// pincode_homework tables, and BuildConnectionString uses it as the template for
        /// per-school databases.
        /// </summary>
        private string connectionString = "Server=db.school-server.example,1433;User Id=YOUR_DB_USER;Password=YOUR_DB_PASSWORD;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";
        public allothomeworkapage()
        {
            InitializeComponent();
            // pincode and addressNumber must be copied before the two loads below, because both
            // queries bind them as parameters.
            var global = GlobalData.Instance;
            pincode = global.Pincode;
            addressNumber = global.AddressNumber;
            // Runs before LoadSchoolName, so a "No data found." or error text written into
            // SchoolNameLabel here is replaced whenever the school name is then found.
            LoadTeacherImage();
            LoadSchoolName();
        }
        /// <summary>
        /// Keeps the server, credentials and encryption settings of connectionString and swaps only
        /// the database name; for pincode 123456 the result targets Database=123456_myschool.
        /// </summary>
        private string BuildConnectionString(string databaseName)
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            builder.InitialCatalog = databaseName;
            return builder.ConnectionString;
        }
        /// <summary>
        /// Runs synchronously from the constructor. When no pincode row exists the label is left as
        /// it was, and errors are written into the label instead of being thrown.
        /// </summary>
        private void LoadSchoolName()
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    // TOP 1 takes a single row even if the pincode appears more than once.
                    string query = "SELECT TOP 1 SCHOOL_NAME FROM pincode WHERE Pincode = @Pincode";
                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@Pincode", pincode);
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // Set the school name text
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
        private void LoadTeacherImage()
        {
            try
            {
                // Each school's teacher accounts live in their own database, named from the
                // pincode.
                string addressDBName = pincode + "_myschool";
                string addressConnectionString = BuildConnectionString(addressDBName);
                using (SqlConnection connection = new SqlConnection(addressConnectionString))
                {
                    connection.Open();
                    // SELECT * is read only for the picture_path and name columns below.
                    string query = "SELECT TOP 1 * FROM teacher_accounts WHERE number = @number";
                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@number", addressNumber);
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                string pic_path = reader["picture_path"].ToString();
                                
                                // Convert the \\.\myschoolsplus_reports\ path to the HTTPS URL
                                if (pic_path.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase))
                                {
                                    pic_path = pic_path.Replace(@"\\.\myschoolsplus_reports\", "https://images.school-server.example/pincode_images/" + pincode + "/");
                                }

                                // Replace backslashes with forward slashes for valid URL format
                                pic_path = pic_path.Replace("\\", "/");

                                // Set the image source
                                if (Uri.TryCreate(pic_path, UriKind.Absolute, out Uri picUri))
                                {
                                    DynamicImage.Source = ImageSource.FromUri(picUri);
                                }
								// Read whether or not the picture could be shown, so submit can
								// still record the teacher's name.
								teacherName = reader["name"].ToString();
                            }
                            else
                            {
                                // Reported through the school label because this page has no other
                                // status field.
                                SchoolNameLabel.Text = "No data found.";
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
        /// The pincode parameter hides the field of the same name; OnAppearing passes the field
        /// itself.
        /// </summary>
        private async Task PopulateClassPickerAsync(string addNum, string pincode)
        {
            try
            {
                string pincodeConnectionString = BuildConnectionString(pincode + "_myschool");
                using (SqlConnection connection = new SqlConnection(pincodeConnectionString))
                {
                    await connection.OpenAsync();

                    string query = @"
                SELECT TOP 1 
                    class1, class2, class3, class4, class5,
                    class6, class7, class8, class9, class10,
                    class11,class12,class13,class14,class15,
                    class16,class17,class18,class19,class20
                FROM teacher_accounts 
                WHERE number = @addNum";

                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@addNum", addNum);

                        using (SqlDataReader reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                List<string> classes = new List<string>();

                                // Loop through class1 to class20 and collect the non-empty classes
                                for (int i = 1; i <= 20; i++)
                                {
                                    // A NULL column comes back as DBNull, whose ToString() is an
                                    // empty string, so NULL slots are skipped just like empty
                                    // ones.
                                    string currentClass = reader[$"class{i}"].ToString();
									
									// Duplicates are kept: if class1 and class2 both hold "5A"
									// (one slot per subject), "5A" is listed twice.
									if (!string.IsNullOrEmpty(currentClass))
                                    {
                                        classes.Add(currentClass);
                                    }
                                }
                                // The picker shows the slots in order, class1 first.
                                ClassPicker.ItemsSource = classes;
                                
                            }
                            else
                            {
                                // Shown when no teacher_accounts row has this number; the picker
                                // keeps its earlier items.
                                await DisplayAlert("No Data", "No data found for the provided number and pincode.", "OK");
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
        /// Refreshes the subjects for the chosen class and then reloads today's homework, but only
        /// if a subject is still selected after the refill.
        /// </summary>
        private async void OnClassPickerSelectedIndexChanged(object sender, EventArgs e)
        {
            // Make sure that there is a selected class
            if (ClassPicker.SelectedIndex != -1)
            {
                // SelectedIndex was checked just above, so SelectedItem is not null here.
                string selectedClass = ClassPicker.SelectedItem.ToString();

                // Call the method to populate subjects based on the selected class
                await PopulateSubjectPickerAsync(selectedClass, addressNumber, pincode);
                // The refilled subject list keeps its index without raising SelectedIndexChanged.
                if (SubjectPicker.SelectedItem != null)
                    await LoadHomeworkAsync(selectedClass, SubjectPicker.SelectedItem.ToString(), pincode);
            }
        }

        // Step 2: Fetch Subjects for the Selected Class and Populate the Subject Picker
        private async Task PopulateSubjectPickerAsync(string selectedClass, string addNum, string pincode)
        {
            // Slot i pairs classi with subjecti, so a class's subjects are the subjecti values
            // whose classi equals it. Example: class1="5A"/subject1="Math",
            // class2="6B"/subject2="Art", class3="5A"/subject3="Science" gives Math and Science
            // for 5A. Both column sets are fetched in one row for this matching.
            try
            {
                string pincodeConnectionString = BuildConnectionString(pincode + "_myschool");
                using (SqlConnection connection = new SqlConnection(pincodeConnectionString))
                {
                    await connection.OpenAsync();

                    // SQL query to retrieve the subjects for the selected class
                    string query = @"
            SELECT TOP 1 
                subject1, subject2, subject3, subject4, subject5,
                subject6, subject7, subject8, subject9, subject10,
                subject11,subject12,subject13,subject14,subject15,
                subject16,subject17,subject18,subject19,subject20,
                class1, class2, class3, class4, class5,
                class6, class7, class8, class9, class10,
                class11,class12,class13,class14,class15,
                class16,class17,class18,class19,class20
            FROM teacher_accounts 
            WHERE number = @addNum";

                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@addNum", addNum);

                        using (SqlDataReader reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                List<string> subjects = new List<string>();

                                // Loop through class1 to class20 to find the matching class
                                for (int i = 1; i <= 20; i++)
                                {
                                    // NULL class or subject columns become empty strings, so a
                                    // slot with an empty subject is skipped even when its class
                                    // matches.
                                    string currentClass = reader[$"class{i}"].ToString();
                                    string currentSubject = reader[$"subject{i}"].ToString();

                                    // If the current class matches the selected class, add its subject
                                    if (currentClass == selectedClass && !string.IsNullOrEmpty(currentSubject))
                                    {
                                        subjects.Add(currentSubject);  // Add the matching subject
                                    }
                                }

                                // Bind the collected subjects to the Subject Picker
                                SubjectPicker.ItemsSource = subjects;
                            }
                            else
                            {
                                // Reached only when the teacher row is missing; the previous
                                // subject list stays bound.
                                await DisplayAlert("No Data", "No data found for the provided number and pincode.", "OK");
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
        /// Runs on every appearance, including when a pushed page is popped, so the class list is
        /// re-read from the database each time.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Run here rather than in the constructor, because the constructor cannot await.
            await PopulateClassPickerAsync(addressNumber, pincode);
        }
        /// <summary>
        /// Looks up today's homework for one class and subject in the directory database, not the
        /// per-school one. It fills the editor and myserial, or clears both when no row exists.
        /// </summary>
        async Task LoadHomeworkAsync(string selectedClass, string selectedSubject, string pincode)
        {
            // Reset first, so any failure below leaves 0 and a later submit inserts instead of
            // updating.
            myserial = 0;
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();
                    // Uses the device's local date in yyyy-MM-dd format; OnSubmitClicked writes
                    // dates in the same format, so stored rows match this lookup.
                    string todayDate = DateTime.Now.ToString("yyyy-MM-dd");
                    string query = @"
            SELECT TOP 1 homework, serial
            FROM pincode_homework
            WHERE 
                [date] = @todayDate AND
                pincode = @pincode AND
                curr_class = @currClass AND
                subject = @subject";

                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@todayDate", todayDate);
                        command.Parameters.AddWithValue("@pincode", pincode);
                        command.Parameters.AddWithValue("@currClass", selectedClass);
                        command.Parameters.AddWithValue("@subject", selectedSubject);

                        using (SqlDataReader reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                HomeworkEditor.Text = reader["homework"].ToString();
                                // The serial is read through its text form. A NULL serial gives
                                // "", which makes Convert.ToInt32 throw; the catch then reports
                                // it, and myserial stays 0.
                                myserial = Convert.ToInt32(reader["serial"].ToString());
                            }
                            else
                            {
                                // If no record found for today, clear existing text
                                HomeworkEditor.Text = string.Empty;
                                myserial = 0;
                            }
                        }
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                // Load errors go to the school label rather than an alert, leaving the editor as
                // it was.
                SchoolNameLabel.Text = "SQL Error: " + sqlEx.Message;
            }
            catch (Exception ex)
            {
                SchoolNameLabel.Text = "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Clears the editor first so the previous subject's text is not shown while today's
        /// homework for the new subject loads.
        /// </summary>
        private async void SubjectPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            HomeworkEditor.Text = string.Empty;
            if (SubjectPicker.SelectedItem != null && ClassPicker.SelectedItem != null)
            {
                string selectedSubject = SubjectPicker.SelectedItem.ToString();
                string selectedClass = ClassPicker.SelectedItem.ToString();
                // Call the method to load homework for today's date
                await LoadHomeworkAsync(selectedClass, selectedSubject, pincode);
            }
            else
            {
                // Reached when either picker has no selection.
                await DisplayAlert("Selection Missing", "Please ensure both class and subject are selected.", "OK");
            }
        }



        /// <summary>
        /// Validates the pickers and editor, then saves today's homework as an UPDATE or INSERT
        /// based on myserial. On success it asks whether to continue to WhatsAppSmsPage or to
        /// OptionsPage.
        /// </summary>
        private async void OnSubmitClicked(object sender, EventArgs e)
        {
            // ?. yields null when nothing is picked, and the IsNullOrEmpty check below then
            // rejects it.
            string selectedClass = ClassPicker.SelectedItem?.ToString();
            string selectedSubject = SubjectPicker.SelectedItem?.ToString();
            string homeworkText = HomeworkEditor.Text;

            // Get today's date in yyyy-MM-dd format
            string todayDate = DateTime.Now.ToString("yyyy-MM-dd");

            // Validate inputs
            if (string.IsNullOrEmpty(selectedClass) || string.IsNullOrEmpty(selectedSubject) || string.IsNullOrEmpty(homeworkText))
            {
                // Nothing is written to the database when any field is empty.
                await DisplayAlert("Error", "Please fill in all fields.", "OK");
                return;
            }

            // Ensure teacherName is not null
            string teacherNameToInsert = string.IsNullOrEmpty(teacherName) ? string.Empty : teacherName;

            // The try sits inside the using, so failures from opening or from either command are
            // all shown as a single alert and the connection is still disposed.
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    // Updates only when myserial is positive, meaning LoadHomeworkAsync found
                    // today's row; 0 falls through to INSERT.
                    if (!string.IsNullOrEmpty(myserial.ToString()) && int.TryParse(myserial.ToString(), out int param_serial) && param_serial > 0)
                    {
                        // Perform an UPDATE
                        string sqlUpdateQuery = @"
                UPDATE pincode_homework
                SET homework = @homework
                WHERE serial = @serial";

                        using (SqlCommand command = new SqlCommand(sqlUpdateQuery, connection))
                        {
                            command.Parameters.AddWithValue("@homework", homeworkText);
                            command.Parameters.AddWithValue("@serial", param_serial);

                            // ExecuteNonQueryAsync returns the number of affected rows; 0 means no
                            // row had that serial.
                            int updateResult = await command.ExecuteNonQueryAsync();
                            if (updateResult > 0)
                            {
                                var userResponse = await DisplayAlert("Success", "Homework has been successfully updated. Do you want to send this through WhatsApp?", "Yes", "No");

                                if (userResponse)
                                {
                                    // The class, subject and text go through the GlobalData
                                    // singleton, and must be set before the push so
                                    // WhatsAppSmsPage can read them.
                                    var global = GlobalData.Instance;
                                    global.whatsappclass = selectedClass;
                                    global.whatsappsubject = selectedSubject;
                                    global.whatsappmessage = homeworkText;
                                    await Navigation.PushAsync(new WhatsAppSmsPage());
                                }
                                else
                                {
                                    // Pushes OptionsPage on top of this page, which stays on the
                                    // navigation stack.
                                    await Navigation.PushAsync(new OptionsPage());
                                }
                            }
                            else
                            {
                                await DisplayAlert("Error", "Failed to update homework. Please try again.", "OK");
                            }
                        }
                    }
                    else
                    {
                        // Perform an INSERT
                        string sqlInsertQuery = @"
                INSERT INTO pincode_homework (pincode, teacher, curr_class, subject, homework, date)
                VALUES (@pincode, @teacher, @curr_class, @subject, @homework, @date)";

                        // teacher gets an empty string when no name was loaded. date gets the same
                        // yyyy-MM-dd text that LoadHomeworkAsync searches for.
                        using (SqlCommand command = new SqlCommand(sqlInsertQuery, connection))
                        {
                            command.Parameters.AddWithValue("@pincode", pincode);
                            command.Parameters.AddWithValue("@teacher", teacherNameToInsert);
                            command.Parameters.AddWithValue("@curr_class", selectedClass);
                            command.Parameters.AddWithValue("@subject", selectedSubject);
                            command.Parameters.AddWithValue("@homework", homeworkText);
                            command.Parameters.AddWithValue("@date", todayDate);

                            // The insert does not set myserial, so a second submit before the
                            // subject is reloaded inserts another row.
                            int insertResult = await command.ExecuteNonQueryAsync();
                            if (insertResult > 0)
                            {
                                var userResponse = await DisplayAlert("Success", "Homework has been successfully submitted. Do you want to send this through WhatsApp?", "Yes", "No");

                                if (userResponse)
                                {
                                    var global = GlobalData.Instance;
                                    global.whatsappclass = selectedClass;
                                    global.whatsappsubject = selectedSubject;
                                    global.whatsappmessage = homeworkText;
                                    await Navigation.PushAsync(new WhatsAppSmsPage());
                                }
                                else
                                {
                                    await Navigation.PushAsync(new OptionsPage());
                                }
                            }
                            else
                            {
                                await DisplayAlert("Error", "Failed to submit homework. Please try again.", "OK");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a failed open, ends as this alert, and no navigation
                    // happens.
                    await DisplayAlert("Error", $"An error occurred: {ex.Message}", "OK");
                }
            }
        }
    }
}
