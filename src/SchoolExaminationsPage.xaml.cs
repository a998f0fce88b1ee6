/*
 * Lets a teacher pick one of their classes and subjects, shows each student's marks for that
 * subject, and saves edited oral and written marks back to the school's examination table. The
 * constructor copies the pincode and address number from the GlobalData singleton and then queries
 * the directory database synchronously for the teacher's picture, the school name and the local
 * server details. OnAppearing fills the class picker, choosing a class fills the subject picker,
 * and a subject choice runs LoadData, which refills the Examinations collection bound to the
 * CollectionView. The update button writes every listed record in one transaction and then reloads
 * the grid through LoadData.
 */
using Microsoft.Data.SqlClient;
using System.Collections.ObjectModel;

namespace pkteachers
{
    public partial class SchoolExaminationsPage : ContentPage
    {
        private string pincode;
        private string addressNumber;
        /// <summary>
        /// Directory database used by the constructor loaders and both picker loaders. LoadData and
        /// the update methods instead build a per-school connection whose database name is the
        /// pincode followed by _myschool.
        /// </summary>
        private string connectionString = "Server=db.example,1433;User Id=YOUR_DB_USER;Password=YOUR_DB_PASSWORD;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";
        private string local_server_ip;
        private string local_password;
        private string online_picture_path;
        private string mynic;
        private string connectionString1;
        private string attendance_class;

        /// <summary>
        /// Bound as the CollectionView's source in the constructor. LoadData clears and refills it,
        /// and UpdateExaminationsAsync reads the user's edits from these same objects, so the grid
        /// and the save always see one list.
        /// </summary>
        public ObservableCollection<ExaminationRecord> Examinations { get; set; } = new ObservableCollection<ExaminationRecord>();

        public SchoolExaminationsPage()
        {
            InitializeComponent();

            GlobalData globalData = GlobalData.Instance;
            var company = globalData.Company;
            // pincode and addressNumber have to be set before the loaders below run, because every
            // query on this page filters on them.
            pincode = globalData.Pincode;
            addressNumber = globalData.AddressNumber;
            var withdrawal = globalData.Withdrawal;
            attendance_class = globalData.attendanceclass;
            // These three loaders block the constructor, and each opens its own connection. None
            // of them throws: errors are written to SchoolNameLabel, so an error from a later
            // loader replaces the school name or an earlier message.
            LoadTeacherImage();
            LoadSchoolName();

            check_for_local_server();

            ExaminationsCollectionView.ItemsSource = Examinations;
        }

        /// <summary>
        /// Reads the first teacher account row for this pincode and number and shows its
        /// picture_path as the page image. If no row matches, the image is left unset. A path that
        /// is not an absolute URI makes new Uri throw, and that error is then shown in the school
        /// name label.
        /// </summary>
        private void LoadTeacherImage()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 * FROM pincode_teacher_accounts WHERE Pincode = @Pincode and number = @number", conn))
                    {
                        cmd.Parameters.AddWithValue("@Pincode", pincode);
                        cmd.Parameters.AddWithValue("@number", addressNumber);
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // Ensure the URL uses 'https'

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
        /// Shows SCHOOL_NAME from the first pincode row. With no matching row the label keeps its
        /// XAML text, and a NULL name shows as an empty label because DBNull converts to an empty
        /// string.
        /// </summary>
        private void LoadSchoolName()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 SCHOOL_NAME FROM pincode WHERE Pincode = @Pincode", conn))
                    {
                        cmd.Parameters.AddWithValue("@Pincode", pincode);
                        using (SqlDataReader reader = cmd.ExecuteReader())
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
        /// Stores the server_ip and password of the pincode row in fields. If no row matches, both
        /// fields stay null, and errors go to the school name label like the other constructor
        /// loaders.
        /// </summary>
        private void check_for_local_server()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 server_ip,password FROM pincode WHERE Pincode = @Pincode", conn))
                    {
                        cmd.Parameters.AddWithValue("@Pincode", pincode);
                        using (SqlDataReader reader = cmd.ExecuteReader())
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
        /// Fills the class picker from the teacher's class1 to class20 columns in column order,
        /// keeping duplicates. The connection is created outside the try block, but the open call
        /// is inside it, so connection failures also end up in the alert.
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
                                List<string> classes = new List<string>();
                                // DBNull converts to an empty string, so NULL and blank columns
                                // are both skipped. For example, class1 "9A", class2 NULL and
                                // class3 "10B" give the list ["9A", "10B"].
                                for (int i = 1; i <= 20; i++)
                                {
                                    var classColumn = reader[$"class{i}"].ToString();
                                    if (!string.IsNullOrEmpty(classColumn))
                                        classes.Add(classColumn);
                                }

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
            // Captured before the subject picker is repopulated. If replacing its items changes
            // the index, the subject picker's own handler has already called LoadData, and the
            // check below prevents loading a second time.
            int subjectIndex = SubjectPicker.SelectedIndex;
            // Check if an item is selected
            if (ClassPicker.SelectedIndex != -1)
            {
                // Get the selected class
                string selectedClass = ClassPicker.SelectedItem.ToString();

                // Populate the subject picker
                await PopulateSubjectPickerAsync(selectedClass, addressNumber, pincode);

            }
            // A changed subject index has already reloaded the data through the subject picker's handler.
            if (ClassPicker.SelectedIndex != -1 && SubjectPicker.SelectedItem != null && SubjectPicker.SelectedIndex == subjectIndex)
            {
                var selected_subject = SubjectPicker.SelectedItem.ToString().ToUpper();

                LoadData();
            }

        }

        /// <summary>
        /// Builds the subject list for one class by pairing classN with subjectN at the same N in
        /// the teacher's row. The class match is exact and case-sensitive, and subjects are
        /// upper-cased before they are added. For example, class1 "9A" with subject1 "math", class2
        /// "9A" with subject2 "urdu", and class3 "10B" give ["MATH", "URDU"] for 9A.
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
                                List<string> subjects = new List<string>();
                                for (int i = 1; i <= 20; i++)
                                {
                                    var classColumn = reader[$"class{i}"].ToString();
                                    var subjectColumn = reader[$"subject{i}"].ToString().ToUpper();

                                    // Because of the upper-casing, an empty check here only drops
                                    // subject columns that are NULL or blank.
                                    if (classColumn == selectedClass && !string.IsNullOrEmpty(subjectColumn))
                                        subjects.Add(subjectColumn);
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
        /// Runs each time the page appears, so the class list is re-read from the database on every
        /// return to the page.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            await PopulateClassPickerAsync(addressNumber, pincode);
        }

        /// <summary>
        /// The await hands control back before the cursor is set, so the selection is applied after
        /// the focus event has finished. Selecting from 0 across the full length lets typing
        /// replace the old mark; a null Text gives a length of 0.
        /// </summary>
        private async void OnOralMarksEntryFocused(object sender, FocusEventArgs e)
        {
            if (sender is Entry entry)
            {
                // Add a small delay before setting the cursor position
                await Task.Delay(1);
                entry.CursorPosition = 0;
                entry.SelectionLength = entry.Text?.Length ?? 0;
            }
        }

        /// <summary>
        /// Same select-all-on-focus behaviour as the oral entry, applied to the written mark entry.
        /// </summary>
        private async void OnWrittenMarksEntryFocused(object sender, FocusEventArgs e)
        {
            if (sender is Entry entry)
            {
                // Add a small delay before setting the cursor position
                await Task.Delay(1);
                entry.CursorPosition = 0;
                entry.SelectionLength = entry.Text?.Length ?? 0;
            }
        }


        /// <summary>
        /// Expects both pickers to have a selection, which every caller checks first. It reads
        /// every examination row of the class, finds the selected subject among that row's
        /// exam_sub1 to exam_sub25 columns, and lists that subject's marks. It also raises one
        /// alert if any row lacks the subject, and disables the update button once any student has
        /// a positive obtained mark.
        /// </summary>
        private async void LoadData()
        {
            string connectionString1 = $"Server=db.example,1433;User Id=YOUR_DB_USER;Password=YOUR_DB_PASSWORD;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";
            // Trimmed and upper-cased before the query; whether the SQL comparison also ignores
            // case depends on the column's collation.
            var selectedClass = ClassPicker.SelectedItem.ToString().Trim().ToUpper();
            var selectedSubject = SubjectPicker.SelectedItem.ToString().Trim().ToUpper();

            Examinations.Clear();
            bool isObtainMarksGreaterThanZero = false;
            bool isSubjectMissing = false;

            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString1))
                {
                    await connection.OpenAsync();
                    string query = "SELECT * FROM examination WHERE curr_class = @Class";

                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@Class", selectedClass);

                        using (SqlDataReader reader = await command.ExecuteReaderAsync())
                        {
                            // The marks variables are declared inside this loop, so each row
                            // starts with all four set to null.
                            while (await reader.ReadAsync())
                            {
                                var rollNumber = reader["roll_number"].ToString();
                                string oralMarks = null;
                                string writtenMarks = null;
                                string totalMarks = null;
                                string obtainMarks = null;
                                bool isSubjectMatched = false;
                                // Loop through the subjects to match the selected subject and get its marks
                                for (int i = 1; i <= 25; i++)
                                {
                                    // Trim and ToUpper act on the column name itself, giving for
                                    // example "EXAM_SUB3". SqlDataReader falls back to a
                                    // case-insensitive name lookup, so the column is still found.
                                    var subject = $"exam_sub{i}".Trim().ToUpper();
                                    var oralColumn = $"exam_oral{i}";
                                    var writtenColumn = $"exam_written{i}";
                                    var totalColumn = $"exam_tot{i}";
                                    var obtainColumn = $"exam_obt{i}";

                                    // Both sides are trimmed and upper-cased, so " math " in the
                                    // table matches the picker's "MATH". Only the first matching
                                    // column counts.
                                    var subjectValue = reader[subject]?.ToString().Trim().ToUpper();
                                    if (subjectValue == selectedSubject)
                                    {
                                        // The reader returns DBNull rather than null for an empty
                                        // column, so after a match these are non-null strings
                                        // (possibly empty). As a result, every matched row is
                                        // listed even when it has no marks yet.
                                        oralMarks = reader[oralColumn]?.ToString();
                                        writtenMarks = reader[writtenColumn]?.ToString();
                                        totalMarks = reader[totalColumn]?.ToString();
                                        obtainMarks = reader[obtainColumn]?.ToString();
                                        // Parsed with the current culture. For example, "35"
                                        // disables the update button, while "0", an empty string
                                        // or "A" leave it enabled.
                                        if (decimal.TryParse(obtainMarks, out decimal result) && result > 0)
                                        {
                                            isObtainMarksGreaterThanZero = true;
                                        }

                                        isSubjectMatched = true;
                                        break; // Exit the loop once the subject matches
                                    }
                                }
                                if (!isSubjectMatched)
                                {
                                    // One missing row is enough to set this flag, but the alert is
                                    // only shown once, after all rows have been read.
                                    isSubjectMissing = true;
                                }
                                // By the rule above, this holds exactly when the subject was
                                // matched, so rows without the subject are left out of the grid.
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

                                // Reset marks for the next record
                                oralMarks = null;
                                writtenMarks = null;
                                totalMarks = null;
                                obtainMarks = null;
                            }
                            if (isSubjectMissing)
                            {
                                await Shell.Current.DisplayAlert("Error", "Please check your subject name or its spelling in the Test examination of the School.", "OK");
                            }
                        }
                    }
                }
                // Disable UpdateNowButton if any Obtain Marks are greater than 0
                UpdateNowButton.IsEnabled = !isObtainMarksGreaterThanZero;
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "OK");
            }
        }


        /// <summary>
        /// Also fires when repopulating the subject picker changes its selection. A cleared picker
        /// has a null SelectedItem and is skipped. LoadData is async void, so this handler returns
        /// before the data has loaded.
        /// </summary>
        private void OnSubjectPickerSelectedIndexChanged(object sender, EventArgs e)
        {
            if (SubjectPicker.SelectedItem != null)
            {
                var selectedSubject = SubjectPicker.SelectedItem.ToString().Trim().ToUpper();
                LoadData();
            }
        }

        /// <summary>
        /// Writes every listed record inside one transaction. For each student it finds the column
        /// index holding the selected subject, then updates the oral, written, total and obtained
        /// columns at that index for the student's roll number and class. The column names spliced
        /// into the SQL come only from fixed prefixes plus a loop index between 1 and 25.
        /// </summary>
        private async Task UpdateExaminationsAsync()
        {
            var connectionString1 = $"Server=db.example,1433;User Id=YOUR_DB_USER;Password=YOUR_DB_PASSWORD;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";
            var selectedClass = ClassPicker.SelectedItem?.ToString() ?? string.Empty;
            var selectedSubject = SubjectPicker.SelectedItem.ToString().Trim().ToUpper();

            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;

            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString1))
                {
                    await connection.OpenAsync();
                    using SqlTransaction transaction = connection.BeginTransaction();

                    foreach (var examination in Examinations)
                    {
                        // Valid column indexes run from 1 to 25, so 0 means no match was found.
                        int subjectIndex = 0; // None found yet
                        examination.Subject = selectedSubject;

                        // Find the column that matches the selected subject
                        for (int i = 1; i <= 25; i++)
                        {
                            var examSubColumn = $"exam_sub{i}";
                            var examSubValue = await CheckExamSubjectAsync(examSubColumn, examination.RollNumber, connection, transaction);
                            examSubValue = examSubValue.ToString().Trim().ToUpper();

                            if (examination.Subject == examSubValue)
                            {
                                subjectIndex = i;
                                break;
                            }
                        }
                        if (subjectIndex == 0)
                        {
                            // A single student without the subject aborts the whole batch. The
                            // transaction is then disposed without a commit, so none of the
                            // earlier updates are kept.
                            throw new InvalidOperationException($"Subject {selectedSubject} was not found for roll number {examination.RollNumber}.");
                        }

                        var oralColumn = $"exam_oral{subjectIndex}";
                        var writtenColumn = $"exam_written{subjectIndex}";
                        var totalColumn = $"exam_tot{subjectIndex}";
                        var obtainColumn = $"exam_obt{subjectIndex}";

                        // Determine the values to be updated based on the condition
                        decimal calculatedOralMarks = 0;
                        decimal calculatedWrittenMarks = 0;
                        string calculatedObtainMarks = "0";
                        // Only an exact uppercase "A" marks an absence. A lowercase "a" or any
                        // other text that is not a number makes Convert.ToDecimal throw a
                        // FormatException, which also rolls back the batch.
                        bool isOralAbsent = examination.OralMarks == "A";
                        bool isWrittenAbsent = examination.WrittenMarks == "A";

                        // A blank mark counts as 0 but is still stored as 0, not as NULL; only "A"
                        // is stored as NULL.
                        if (!isOralAbsent && !string.IsNullOrEmpty(examination.OralMarks))
                        {
                            calculatedOralMarks = Convert.ToDecimal(examination.OralMarks);
                        }
                        if (!isWrittenAbsent && !string.IsNullOrEmpty(examination.WrittenMarks))
                        {
                            calculatedWrittenMarks = Convert.ToDecimal(examination.WrittenMarks);
                        }

                        // Present marks are summed, and "A" is kept only when both parts are
                        // absent. For example, oral "12" with written "30" gives "42"; oral "12"
                        // with written "A" stores 12 and NULL and gives "12"; "A" with "A" gives
                        // "A".
                        if (isOralAbsent && isWrittenAbsent)
                        {
                            calculatedObtainMarks = "A";
                        }
                        else if (isOralAbsent)
                        {
                            calculatedObtainMarks = calculatedWrittenMarks.ToString();
                        }
                        else if (isWrittenAbsent)
                        {
                            calculatedObtainMarks = calculatedOralMarks.ToString();
                        }
                        else
                        {
                            calculatedObtainMarks = (calculatedOralMarks + calculatedWrittenMarks).ToString();
                        }

                        var updateQuery = $@"
                    UPDATE examination
                    SET {oralColumn} = @oralMarks,
                        {writtenColumn} = @writtenMarks,
                        {totalColumn} = @totalMarks,
                        {obtainColumn} = @obtainMarks
                    WHERE roll_number = @rollNumber
                    AND curr_class = @class";

                        using (SqlCommand updateCommand = new SqlCommand(updateQuery, connection, transaction))
                        {
                            updateCommand.Parameters.AddWithValue("@oralMarks", isOralAbsent ? DBNull.Value : calculatedOralMarks);
                            updateCommand.Parameters.AddWithValue("@writtenMarks", isWrittenAbsent ? DBNull.Value : calculatedWrittenMarks);
                            // The total mark is written back exactly as it is held in the record,
                            // and a null total becomes a NULL column.
                            updateCommand.Parameters.AddWithValue("@totalMarks", examination.TotalMarks ?? (object)DBNull.Value);
                            updateCommand.Parameters.AddWithValue("@obtainMarks", calculatedObtainMarks == "A" ? "A" : calculatedObtainMarks);
                            updateCommand.Parameters.AddWithValue("@rollNumber", examination.RollNumber);
                            updateCommand.Parameters.AddWithValue("@class", selectedClass);

                            await updateCommand.ExecuteNonQueryAsync();
                        }
                    }
                    // Committed only after every row has been updated. Any exception before this
                    // point leaves the using block without a commit, and disposing the transaction
                    // rolls it back.
                    transaction.Commit();
                }

                // The loading indicator is hidden on both the success path and the error path.
                LoadingIndicator.IsVisible = false;
                LoadingIndicator.IsRunning = false;

                await RefreshExaminationsAsync();
                await DisplayAlert("Success", "Examination records have been updated.", "OK");
            }
            catch (Exception ex)
            {
                LoadingIndicator.IsVisible = false;
                LoadingIndicator.IsRunning = false;
                await DisplayAlert("Error", "An error occurred: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// Returns the value of one exam_sub column for the student in the selected class. It
        /// returns an empty string when there is no row, when the column is NULL, or when the query
        /// fails; a failure also raises an alert. In every one of these cases the caller moves on
        /// to the next column.
        /// </summary>
        private async Task<string> CheckExamSubjectAsync(string examSubColumn, string rollNumber, SqlConnection connection, SqlTransaction transaction)
        {
            var selectedClass = ClassPicker.SelectedItem?.ToString() ?? string.Empty;
            string query = $"SELECT {examSubColumn} FROM examination WHERE curr_class = @class AND roll_number = @rollNumber";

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
                            // DBNull converts to an empty string, which never equals a selected
                            // subject.
                            var examSubValue = reader[examSubColumn]?.ToString() ?? string.Empty;
                            return examSubValue;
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
        /// Guards against a missing class or subject before saving. After the save it calls
        /// LoadData again, without awaiting it, so the grid shows the stored values and the update
        /// button reflects the new obtained marks.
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

                // Errors inside the update are shown by UpdateExaminationsAsync itself, so this
                // catch only sees failures from outside it.
                await UpdateExaminationsAsync();
                if (SubjectPicker.SelectedItem != null)
                {
                    var selectedSubject = SubjectPicker.SelectedItem.ToString().Trim().ToUpper();
                    LoadData();
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "An error occurred: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// One grid row. The marks are strings so that the absence marker "A" and blank entries
        /// round-trip unchanged. Subject is set only while saving, from the subject picker.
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
    }
}
