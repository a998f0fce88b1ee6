/*
 * Lets a teacher pick a class and a subject, shows each student's stored oral, written, total and
 * obtained marks for that subject, and writes edited marks back. The constructor reads the session
 * values from GlobalData, then synchronously queries a shared directory database for the teacher
 * picture, school name and local server details. OnAppearing fills the class picker from the
 * teacher's account row. Choosing a class fills the subject picker from the same row, and choosing
 * a subject calls LoadData, which refills the Examinations collection from a per-school database.
 * The update button writes all listed rows in one transaction and then reloads them.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;

namespace pkteachers
{
    public partial class CollegeDailyTestsPage : ContentPage
    {
        /// <summary>
        /// One list row per roll number for the selected subject. Marks are kept as text so that
        /// the value "A" can sit beside numeric marks, and UpdateExaminationsAsync treats "A"
        /// specially. Subject is empty after loading and is set only while updating.
        /// </summary>
        public class ExaminationRecord
        {
            public string RollNumber { get; set; }
            public string OralMarks { get; set; }
            public string WrittenMarks { get; set; }
            public string TotalMarks { get; set; }
            public string ObtainMarks { get; set; }
            public string Subject { get; set; }
        }

        /// <summary>
        /// Bound as the list's ItemsSource in the constructor. LoadData clears and refills it, and
        /// UpdateExaminationsAsync reads the user's edits from it. Because it is an
        /// ObservableCollection, each Add or Clear shows up in the view at once.
        /// </summary>
        public ObservableCollection<ExaminationRecord> Examinations { get; set; } = new ObservableCollection<ExaminationRecord>();

        /// <summary>
        /// Every query on this page filters by pincode, and the teacher account queries also filter
        /// by addressNumber. The marks database name is also built from pincode.
        /// </summary>
        private string pincode;
        private string addressNumber;
        private string local_server_ip;
        private string local_password;
        private string online_picture_path;
        private string mynic;
        /// <summary>
        /// Used by the constructor loaders and both picker loaders. The marks themselves live in a
        /// separate database whose name is built from the pincode in LoadData and
        /// UpdateExaminationsAsync.
        /// </summary>
        private string connectionString = "Server=db-host.example,1433;User Id=app_user;Password=<db-password>;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";
        private string connectionString1;
        private string attendance_class;

        public CollegeDailyTestsPage()
        {
            InitializeComponent();

            // pincode and addressNumber are copied here once, so later changes to GlobalData do
            // not reach an open page.
            GlobalData globalData = GlobalData.Instance;
            string company = globalData.Company;
            this.pincode = globalData.Pincode;
            this.addressNumber = globalData.AddressNumber;
            string withdrawal = globalData.Withdrawal;

            attendance_class = globalData.attendanceclass;
            // Each of these three calls opens its own connection and blocks the constructor until
            // it finishes. Any failure is written into SchoolNameLabel, so the order matters. An
            // image error is overwritten by a successful school name. An error in
            // check_for_local_server then overwrites the name.
            LoadTeacherImage();
            LoadSchoolName();

            check_for_local_server();

            // The list stays empty until a subject is chosen and LoadData runs.
            ExaminationsCollectionView.ItemsSource = Examinations;
        }

        /// <summary>
        /// Reads the first teacher account row that matches both the pincode and the number, and
        /// shows its picture. If no row matches, the image is left as it is. A malformed path makes
        /// the Uri constructor throw, and the general catch puts that message into SchoolNameLabel.
        /// </summary>
        private void LoadTeacherImage()
        {
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();

                    using (SqlCommand sqlCommand = new SqlCommand("SELECT TOP 1 * FROM pincode_teacher_accounts WHERE Pincode = @Pincode and number = @number", sqlConnection))
                    {
                        sqlCommand.Parameters.AddWithValue("@Pincode", pincode);
                        sqlCommand.Parameters.AddWithValue("@number", addressNumber);

                        using (SqlDataReader reader = sqlCommand.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                online_picture_path = reader["picture_path"].ToString();
                                if (online_picture_path.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                                {
                                    online_picture_path = online_picture_path.Replace("http://", "https://", StringComparison.OrdinalIgnoreCase);
                                }

                                DynamicImage.Source = ImageSource.FromUri(new Uri(online_picture_path));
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
        /// Sets SchoolNameLabel to the SCHOOL_NAME of the first pincode row. If there is no row,
        /// the label keeps whatever text it already had.
        /// </summary>
        private void LoadSchoolName()
        {
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();

                    using (SqlCommand sqlCommand = new SqlCommand("SELECT TOP 1 SCHOOL_NAME FROM pincode WHERE Pincode = @Pincode", sqlConnection))
                    {
                        sqlCommand.Parameters.AddWithValue("@Pincode", pincode);

                        using (SqlDataReader reader = sqlCommand.ExecuteReader())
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
        /// Copies server_ip and password from the first pincode row into fields. Errors are
        /// reported through SchoolNameLabel, the same way as the other constructor loaders.
        /// </summary>
        private void check_for_local_server()
        {
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();

                    using (SqlCommand sqlCommand = new SqlCommand("SELECT TOP 1 server_ip,password FROM pincode WHERE Pincode = @Pincode", sqlConnection))
                    {
                        sqlCommand.Parameters.AddWithValue("@Pincode", pincode);

                        using (SqlDataReader reader = sqlCommand.ExecuteReader())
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
        /// Builds the class list from the ten class slots and ten more, class1 through class20, of
        /// the teacher account row. It runs on every OnAppearing, so the list is rebuilt each time
        /// the page shows.
        /// </summary>
        private async Task PopulateClassPickerAsync(string addNum, string pincode)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                try
                {
                    await connection.OpenAsync();
                    string query = @"
                SELECT TOP 1 
                    class1, class2, class3, class4, class5,
                    class6, class7, class8, class9, class10,
                    class11, class12, class13, class14, class15,
                    class16, class17, class18, class19, class20
                FROM pincode_teacher_accounts 
                WHERE number = @addNum AND pincode = @pincode";

                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@addNum", addNum);
                        command.Parameters.AddWithValue("@pincode", pincode);

                        using (SqlDataReader reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                var classes = new List<string>();

                                for (int i = 1; i <= 20; i++)
                                {
                                    // A NULL column comes back as DBNull, whose ToString is an
                                    // empty string, so it is skipped. For example, class1 "XI",
                                    // class2 NULL and class3 "XII" give ["XI", "XII"]. Slot order
                                    // is kept, and duplicate class names are kept too.
                                    string className = reader[$"class{i}"]?.ToString();
                                    if (!string.IsNullOrEmpty(className))
                                    {
                                        classes.Add(className);
                                    }
                                }

                                // Replacing ItemsSource clears the picker's selection, so the
                                // subject list is not rebuilt until the user picks a class again.
                                ClassPicker.ItemsSource = classes;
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

        private async void OnClassPickerSelectedIndexChanged(object sender, EventArgs e)
        {
            // Captured before the subject list is rebuilt. Assigning a new ItemsSource to
            // SubjectPicker can change its index and fire OnSubjectPickerSelectedIndexChanged,
            // which loads data on its own.
            int subjectIndex = SubjectPicker.SelectedIndex;
            if (ClassPicker.SelectedIndex != -1)
            {
                string selectedClass = ClassPicker.SelectedItem.ToString();
                // Awaited so that the subject list for the new class is in place before the check
                // below.
                await PopulateSubjectPickerAsync(selectedClass,addressNumber,pincode);

            }
            // A changed subject index has already reloaded the data through the subject picker's handler.
            if(ClassPicker.SelectedIndex != -1 && SubjectPicker.SelectedItem != null && SubjectPicker.SelectedIndex == subjectIndex)
            {
                string selectedColumn = SubjectPicker.SelectedItem.ToString().ToUpper();
                LoadData();
            }
        }

        /// <summary>
        /// classN and subjectN in the teacher row form pairs, so a subject is offered only where
        /// its paired class equals the chosen class. The comparison is exact and case-sensitive.
        /// For example, (XI, physics), (XII, chemistry) and (XI, maths) give ["PHYSICS", "MATHS"]
        /// for "XI".
        /// </summary>
        private async Task PopulateSubjectPickerAsync(string selectedClass, string addNum, string pincode)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                try
                {
                    await connection.OpenAsync();
                    string query = @"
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

                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@addNum", addNum);
                        command.Parameters.AddWithValue("@pincode", pincode);

                        using (SqlDataReader reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                var subjects = new List<string>();

                                for (int i = 1; i <= 20; i++)
                                {
                                    string className = reader[$"class{i}"]?.ToString();
                                    // Subjects are upper-cased here, and LoadData and
                                    // UpdateExaminationsAsync compare against upper-cased stored
                                    // names. An empty or NULL subject stays empty and is skipped.
                                    string subjectName = reader[$"subject{i}"]?.ToString().ToUpper();
                                    if (className == selectedClass && !string.IsNullOrEmpty(subjectName))
                                    {
                                        subjects.Add(subjectName);
                                    }
                                }

                                SubjectPicker.ItemsSource = subjects;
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
        /// Runs each time the page is shown, so the class list always reflects the teacher account
        /// row as it is at that moment.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            await PopulateClassPickerAsync(addressNumber, pincode);
        }

        /// <summary>
        /// Selects the whole mark when the field gains focus, so typing replaces it instead of
        /// adding to it. OnWrittenMarksEntryFocused does the same for the written field.
        /// </summary>
        private async void OnOralMarksEntryFocused(object sender, FocusEventArgs e)
        {
            // Assuming sender is the Entry control
            var entry = sender as Entry;
            if (entry != null)
            {
                await Task.Delay(1); // Delay to ensure focus event completes
                entry.CursorPosition = 0; // Place cursor at the beginning to simulate hover
                entry.SelectionLength = entry.Text?.Length ?? 0; // Optionally, select all text
            }
        }

        private async void OnWrittenMarksEntryFocused(object sender, FocusEventArgs e)
        {
            // Assuming sender is the Entry control
            var entry = sender as Entry;
            if (entry != null)
            {
                await Task.Delay(1); // Delay to ensure focus event completes
                entry.CursorPosition = 0; // Place cursor at the beginning to simulate hover
                entry.SelectionLength = entry.Text?.Length ?? 0; // Optionally, select all text
            }
        }

        /// <summary>
        /// Declared async void, so callers neither await it nor see its exceptions. It reads
        /// SelectedItem from both pickers before the try block, so both pickers must have a
        /// selection when it is called, and every caller checks this first.
        /// </summary>
        private async void LoadData()
        {
            string myDatabaseConnectionString = $"Server=db-host.example,1433;User Id=app_user;Password=<db-password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";
            string selectedClass = ClassPicker.SelectedItem.ToString().Trim().ToUpper();
            string selectedSubject = SubjectPicker.SelectedItem.ToString().Trim().ToUpper();

            // Cleared before the query, so rows from the previous class or subject never stay in
            // the list, even when the query then fails.
            Examinations.Clear();
            bool isObtainMarksGreaterThanZero = false;
            bool subjectMissing = false;

            try
            {
                using (SqlConnection connection = new SqlConnection(myDatabaseConnectionString))
                {
                    await connection.OpenAsync();
                    string query = "SELECT * FROM test_examination_college WHERE curr_class = @Class";

                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@Class", selectedClass);
                        using (SqlDataReader reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                string rollNumber = reader["roll_number"].ToString();
                                string oralMarks = null;
                                string writtenMarks = null;
                                string totalMarks = null;
                                string obtainMarks = null;
                                bool subjectefound = false;
                                // Scans the 25 subject slots of each student row and uses the
                                // first slot whose trimmed, upper-cased name equals the chosen
                                // subject. For example, exam_sub3 "Physics " matches "PHYSICS", so
                                // exam_oral3, exam_written3, exam_tot3 and exam_obt3 are read. The
                                // upper-cased column name still resolves, because SqlDataReader
                                // falls back to a case-insensitive name lookup.
                                for (int i = 1; i <= 25; i++)
                                {
                                    string testSubColumn = $"exam_sub{i}".Trim().ToUpper();
                                    string oralColumn = $"exam_oral{i}";
                                    string writtenColumn = $"exam_written{i}";
                                    string totalColumn = $"exam_tot{i}";
                                    string obtainColumn = $"exam_obt{i}";


                                    if (reader[testSubColumn]?.ToString().Trim().ToUpper() == selectedSubject)
                                    {
                                        oralMarks = reader[oralColumn]?.ToString();
                                        writtenMarks = reader[writtenColumn]?.ToString();
                                        totalMarks = reader[totalColumn]?.ToString();
                                        obtainMarks = reader[obtainColumn]?.ToString();

                                        // Check if obt marks are greater than 0
                                        if (decimal.TryParse(obtainMarks, out decimal obtainMarksValue) && obtainMarksValue > 0)
                                        {
                                            // One student with an obtained mark above zero is
                                            // enough to disable the update button for the whole
                                            // class and subject. For example, obtained marks "0"
                                            // and "A" leave it enabled, while "12.5" disables it.
                                            isObtainMarksGreaterThanZero = true;
                                        }
                                        subjectefound = true;
                                        break;

                                    }
                                    
                                }
                                // Set when any student row has no slot for the subject. The alert
                                // below is then shown once, after all rows have been read.
                                if (!subjectefound)
                                {
                                    subjectMissing = true;
                                }

                                // A matched slot gives empty strings rather than null for NULL
                                // columns, because DBNull converts to "". So this test is true
                                // exactly when the subject was found, and students without the
                                // subject are left out of the list.
                                if (oralMarks != null || writtenMarks != null || totalMarks != null || obtainMarks != null)
                                {
                                    Examinations.Add(new ExaminationRecord
                                    {
                                        RollNumber = rollNumber,
                                        OralMarks = oralMarks,
                                        WrittenMarks = writtenMarks,
                                        TotalMarks = totalMarks,
                                        ObtainMarks = obtainMarks
                                    });
                                }

                                // Reset marks after processing each roll number
                                oralMarks = null;
                                writtenMarks = null;
                                totalMarks = null;
                                obtainMarks = null;
                            }
                            if (subjectMissing)
                            {
                                await Shell.Current.DisplayAlert("Error", "Please check your subject name or its spelling in the test examination of the College.", "OK");
                            }
                        }
                    }
                }
                // Reached only when the whole load succeeded. After an error, the button keeps its
                // previous state.
                UpdateNowButton.IsEnabled = !isObtainMarksGreaterThanZero;
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "OK");
            }
        }

        /// <summary>
        /// SelectedItem is null while the subject list is being replaced, and no load is made then.
        /// The class picker already has a selection here, because subjects are listed only after a
        /// class is chosen.
        /// </summary>
        private void OnSubjectPickerSelectedIndexChanged(object sender, EventArgs e)
        {
            if (SubjectPicker.SelectedItem != null)
            {
                string selectedSubject = SubjectPicker.SelectedItem.ToString().Trim().ToUpper();
                LoadData();
            }
        }

        /// <summary>
        /// For each listed student, it finds the subject's slot again in the database, then writes
        /// that slot's four columns, all inside one transaction. Any exception skips Commit, and
        /// disposing the uncommitted transaction rolls back every row written so far.
        /// </summary>
        private async Task UpdateExaminationsAsync()
        {
            string myDatabaseConnectionString = $"Server=db-host.example,1433;User Id=app_user;Password=<db-password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";
            string selectedClass = ClassPicker.SelectedItem?.ToString() ?? string.Empty;
            string selectedSubject = SubjectPicker.SelectedItem.ToString().Trim().ToUpper();

            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;

            try
            {
                using (SqlConnection connection = new SqlConnection(myDatabaseConnectionString))
                {
                    await connection.OpenAsync();
                    using SqlTransaction transaction = connection.BeginTransaction();

                    foreach (var record in Examinations)
                    {
                        int subjectIndex = 0;
                        record.Subject = selectedSubject;
                        // Reads exam_sub1 through exam_sub25 one query at a time and stops at the
                        // first slot whose trimmed, upper-cased value equals the subject.
                        // CheckExamSubjectAsync returns "" for a missing row or an error, so such
                        // a slot never matches.
                        for (int i = 1; i <= 25; i++)
                        {
                            string examSubColumn = $"exam_sub{i}";
                            string subject = await CheckExamSubjectAsync(examSubColumn, record.RollNumber, connection, transaction);
                            subject = subject.ToString().Trim().ToUpper();

                            if (record.Subject == subject)
                            {
                                subjectIndex = i;
                                break;
                            }
                        }
                        if (subjectIndex == 0)
                        {
                            throw new InvalidOperationException($"Subject {selectedSubject} was not found for roll number {record.RollNumber}.");
                        }

                        string oralColumn = $"exam_oral{subjectIndex}";
                        string writtenColumn = $"exam_written{subjectIndex}";
                        string totalColumn = $"exam_tot{subjectIndex}";
                        string obtainColumn = $"exam_obt{subjectIndex}";

                        decimal oralValue = 0;
                        decimal writtenValue = 0;
                        string totalValue = "0";

                        bool isOralA = record.OralMarks == "A";
                        bool isWrittenA = record.WrittenMarks == "A";

                        // An empty mark counts as 0. A non-numeric mark other than "A" makes
                        // Convert.ToDecimal throw, which rolls back the whole update.
                        if (!isOralA && !string.IsNullOrEmpty(record.OralMarks))
                        {
                            oralValue = Convert.ToDecimal(record.OralMarks);
                        }

                        if (!isWrittenA && !string.IsNullOrEmpty(record.WrittenMarks))
                        {
                            writtenValue = Convert.ToDecimal(record.WrittenMarks);
                        }

                        // The computed obtained value follows these rules. Oral "8" and written
                        // "45" give "53". Oral "A" and written "45" give "45". Both "A" give "A".
                        if (isOralA && isWrittenA)
                        {
                            totalValue = "A";
                        }
                        else if (isOralA)
                        {
                            totalValue = writtenValue.ToString();
                        }
                        else if (isWrittenA)
                        {
                            totalValue = oralValue.ToString();
                        }
                        else
                        {
                            totalValue = (oralValue + writtenValue).ToString();
                        }

                        string updateQuery = $@"
                    UPDATE test_examination_college
                    SET {oralColumn} = @oralMarks,
                        {writtenColumn} = @writtenMarks,
                        {totalColumn} = @totalMarks,
                        {obtainColumn} = @obtainMarks
                    WHERE roll_number = @rollNumber
                    AND curr_class = @class";

                        using (SqlCommand updateCommand = new SqlCommand(updateQuery, connection, transaction))
                        {
                            // An "A" mark is stored as NULL in its column, and an empty mark is
                            // stored as 0. The total column gets the TotalMarks value exactly as
                            // it was loaded, while the obtained column gets the sum computed
                            // above.
                            updateCommand.Parameters.AddWithValue("@oralMarks", isOralA ? (object)DBNull.Value : oralValue);
                            updateCommand.Parameters.AddWithValue("@writtenMarks", isWrittenA ? (object)DBNull.Value : writtenValue);
                            updateCommand.Parameters.AddWithValue("@totalMarks", (object)record.TotalMarks ?? DBNull.Value);
                            updateCommand.Parameters.AddWithValue("@obtainMarks", totalValue == "A" ? (object)"A" : totalValue);
                            updateCommand.Parameters.AddWithValue("@rollNumber", record.RollNumber);
                            updateCommand.Parameters.AddWithValue("@class", selectedClass);

                            await updateCommand.ExecuteNonQueryAsync();
                        }
                    }
                    // Committed only after every student's update has run. A student whose subject
                    // slot is missing throws before this point, so nothing is saved.
                    transaction.Commit();

                    LoadingIndicator.IsVisible = false;
                    LoadingIndicator.IsRunning = false;

                    await RefreshExaminationsAsync();
                    await DisplayAlert("Success", "Examination records have been updated.", "OK");
                }
            }
            catch (Exception ex)
            {
                LoadingIndicator.IsVisible = false;
                LoadingIndicator.IsRunning = false;
                await DisplayAlert("Error", "An error occurred: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// Returns the text of one exam_subN column for the student in the selected class. It
        /// returns "" when there is no row, when the value is NULL, or when the query fails; in the
        /// last case it first shows an alert. The column name in the query comes only from the
        /// caller's loop index.
        /// </summary>
        private async Task<string> CheckExamSubjectAsync(string examSubColumn, string rollNumber, SqlConnection connection, SqlTransaction transaction)
        {
            string selectedClass = ClassPicker.SelectedItem?.ToString() ?? string.Empty;
            string query = $"SELECT {examSubColumn} FROM test_examination_college WHERE curr_class = @class AND roll_number = @rollNumber";

            try
            {
                // On the update's connection and transaction: a second connection would wait on the rows the update holds.
                using (SqlCommand command = new SqlCommand(query, connection, transaction))
                {
                    command.Parameters.AddWithValue("@class", selectedClass);
                    command.Parameters.AddWithValue("@rollNumber", rollNumber);
                    using (SqlDataReader reader = await command.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            return reader[examSubColumn]?.ToString() ?? string.Empty;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Error checking subject: " + ex.Message, "OK");
            }

            return string.Empty;
        }

        private async Task RefreshExaminationsAsync()
        {
            await LoadExaminationsAsync();
        }

        private async Task LoadExaminationsAsync()
        {
        }

        /// <summary>
        /// Requires both a class and a subject before updating. UpdateExaminationsAsync handles its
        /// own errors, so LoadData runs afterwards even when the save failed, and the list is then
        /// reloaded from the database, dropping any unsaved edits. After a successful save of marks
        /// above zero, that reload disables the update button.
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

                await UpdateExaminationsAsync();
                if (SubjectPicker.SelectedItem != null)
                {
                    string selectedSubject = SubjectPicker.SelectedItem.ToString().Trim().ToUpper();
                    LoadData();
                }

            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "An error occurred: " + ex.Message, "OK");
            }
        }
    }
}
