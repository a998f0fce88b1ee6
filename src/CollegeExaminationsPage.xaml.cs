/*
 * Lets a teacher pick a class and subject, shows each roll number's oral, written, total and
 * obtained marks for that subject, and saves edited marks back. The constructor reads pincode and
 * addressNumber from GlobalData and runs three synchronous lookups against the directory database.
 * OnAppearing fills the class picker. A class choice fills the subject picker, and a subject
 * choice runs LoadData, which refills Examinations from the per-pincode database. The update
 * button runs UpdateExaminationsAsync, which writes every record in one transaction and then
 * reloads through LoadData.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ZXing;

namespace pkteachers
{
    public partial class CollegeExaminationsPage : ContentPage
    {
        /// <summary>
        /// Bound to ExaminationsCollectionView. LoadData clears and refills it, and
        /// UpdateExaminationsAsync writes each entry back, so the values the records hold when
        /// Update runs are the ones saved.
        /// </summary>
        public ObservableCollection<ExaminationRecord> Examinations { get; set; } = new ObservableCollection<ExaminationRecord>();
        /// <summary>
        /// Used as a key in every query. It also forms the name of the per-school marks database:
        /// pincode 12345 gives database 12345_myschool.
        /// </summary>
        private string pincode;
        /// <summary>
        /// Matched, together with pincode, against the number column of pincode_teacher_accounts to
        /// find this teacher's row.
        /// </summary>
        private string addressNumber;
        private string local_server_ip;
        private string local_password;
        /// <summary>
        /// Points at the directory database that holds teacher accounts, school names and class and
        /// subject lists. Marks are read and written through the per-pincode connection strings
        /// built in LoadData and UpdateExaminationsAsync.
        /// </summary>
        private string connectionString = "Server=db.school-portal.example,1433;User Id=app_user;Password=YOUR_PASSWORD;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";
        private string online_picture_path;
        string mynic;
        private string connectionString1;
        private string attendance_class;

        /// <summary>
        /// One student's marks for the selected subject. All fields are strings so that an absent
        /// mark "A" can sit beside numbers. Subject is filled only during UpdateExaminationsAsync,
        /// from the subject picker.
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
        /// The shared session values are read first because the three loaders that follow query
        /// with pincode and addressNumber. They run synchronously during construction. The class
        /// picker is filled later, in OnAppearing.
        /// </summary>
        public CollegeExaminationsPage()
        {
            InitializeComponent();
            var companyDetails = GlobalData.Instance;
            string company = companyDetails.Company;
            pincode = companyDetails.Pincode;
            addressNumber = companyDetails.AddressNumber;
            string withdrawal = companyDetails.Withdrawal;
            attendance_class = companyDetails.attendanceclass;

            // None of these loaders throws. Each reports failure in SchoolNameLabel, so a
            // successful LoadSchoolName overwrites an error from LoadTeacherImage, and an error
            // from check_for_local_server overwrites the school name.
            LoadTeacherImage();
            LoadSchoolName();
            check_for_local_server();

            // Bind the CollectionView to the ObservableCollection
            ExaminationsCollectionView.ItemsSource = Examinations;
        }

        /// <summary>
        /// Takes the first teacher account row for this pincode and number and shows its
        /// picture_path in DynamicImage. If no row matches, the image is left unchanged.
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
                                online_picture_path = reader["picture_path"].ToString();

                                // Check if the URL uses http and replace it with https if necessary
                                if (online_picture_path.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                                {
                                    online_picture_path = online_picture_path.Replace("http://", "https://", StringComparison.OrdinalIgnoreCase);
                                }

                                // new Uri throws UriFormatException for a relative or malformed
                                // path. The general catch then shows that message in
                                // SchoolNameLabel.
                                DynamicImage.Source = ImageSource.FromUri(new Uri(online_picture_path));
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
        /// Shows SCHOOL_NAME from the first pincode row. With no match, the label keeps whatever it
        /// held, which may be an error from LoadTeacherImage.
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
        /// Copies server_ip and password from the pincode row into local_server_ip and
        /// local_password. When no row matches, both stay null.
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
        /// Lists the non-empty values of class1 to class20 from the teacher's row, in column order.
        /// NULL converts to an empty string through ToString, so NULL and empty columns are both
        /// skipped. For example, class1 "7A", class2 NULL and class3 "8B" give ["7A", "8B"].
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
                                    string classValue = reader[$"class{i}"].ToString();
                                    if (!string.IsNullOrEmpty(classValue))
                                    {
                                        classes.Add(classValue);
                                    }
                                }

                                ClassPicker.ItemsSource = classes;
                            }
                            else
                            {
                                // A missing teacher row is reported, and the picker keeps the
                                // items it already had.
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
            // Captured before the subject list is replaced. Example: index 1 before and 1 after
            // means no subject event fired, so this handler calls LoadData itself.
            int subjectIndex = SubjectPicker.SelectedIndex;
            // SelectedIndex is -1 when the class selection is cleared. The subject list then keeps
            // its old items and no data loads.
            if (ClassPicker.SelectedIndex != -1)
            {
                var selectedClass = ClassPicker.SelectedItem.ToString();
                await PopulateSubjectPickerAsync(selectedClass, addressNumber, pincode);
            }

            // A changed subject index has already reloaded the data through the subject picker's handler.
            if (ClassPicker.SelectedIndex != -1 && SubjectPicker.SelectedItem != null && SubjectPicker.SelectedIndex == subjectIndex)
            {
                string selectedTable = SubjectPicker.SelectedItem.ToString().ToUpper();
                // LoadData is async void and is not awaited. It reads both picker selections as
                // soon as it starts.
                LoadData();
            }
        }
        /// <summary>
        /// Reads subjectN and classN as pairs from the same row and keeps subjectN, upper-cased,
        /// where classN equals the selected class. Example: class2 "9A"/subject2 "math" and class5
        /// "9A"/subject5 "physics" give ["MATH", "PHYSICS"] for 9A. The class comparison is exact
        /// and case-sensitive, without the trimming and upper-casing LoadData applies.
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
                                    string classValue = reader[$"class{i}"].ToString();
                                    string subjectValue = reader[$"subject{i}"].ToString().ToUpper();
                                    if (classValue == selectedClass && !string.IsNullOrEmpty(subjectValue))
                                    {
                                        subjects.Add(subjectValue);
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
        /// Refills the class picker each time the page appears, so changes to the teacher's class
        /// columns show up on return.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await PopulateClassPickerAsync(addressNumber, pincode);
        }
               
        /// <summary>
        /// Yields once before setting the selection, so it applies after the focus event has
        /// returned. The whole existing text is then selected and typing replaces it. With null or
        /// empty text, the selection length is 0.
        /// </summary>
        private async void OnOralMarksEntryFocused(object sender, FocusEventArgs e)
        {
            if (sender is Entry entry)
            {
                await Task.Delay(1);
                entry.CursorPosition = 0;
                entry.SelectionLength = entry.Text?.Length ?? 0;
            }
        }

        /// <summary>
        /// Same select-all-on-focus behavior as the oral entry, for the written marks entry.
        /// </summary>
        private async void OnWrittenMarksEntryFocused(object sender, FocusEventArgs e)
        {
            if (sender is Entry entry)
            {
                await Task.Delay(1);
                entry.CursorPosition = 0;
                entry.SelectionLength = entry.Text?.Length ?? 0;
            }
        }

        /// <summary>
        /// Reads every college_examination row for the selected class. For each roll number it
        /// finds the first of exam_sub1 to exam_sub25 whose trimmed upper-case value equals the
        /// selected subject, then takes the oral, written, total and obtained columns with that
        /// index. Rows without the subject add no record, and together they raise one alert after
        /// the loop. The update button stays enabled only if no found row has an obtained mark
        /// above zero.
        /// </summary>
        private async void LoadData()
        {
            // This local shadows the connectionString1 field. Only the database name varies, taken
            // from pincode.
            string connectionString1 = $"Server=db.school-portal.example,1433;User Id=app_user;Password=YOUR_PASSWORD;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";

            // Both pickers need a selection before this runs. Each caller checks for one first.
            string selectedClass = ClassPicker.SelectedItem.ToString().Trim().ToUpper();
            string selectedSubject = SubjectPicker.SelectedItem.ToString().Trim().ToUpper();

            // Cleared before the query, so a failed load leaves the list empty instead of showing
            // the previous class's marks.
            Examinations.Clear();
            // Shared across all rows, not reset per row. One matched row with obtained marks above
            // zero is enough to disable updating.
            bool isObtainMarksGreaterThanZero = false;
            // Also shared across rows, so a single alert covers every roll number that lacks the
            // subject.
            bool subjectMissing = false;
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString1))
                {
                    await connection.OpenAsync();
                    string query = "SELECT * FROM college_examination WHERE curr_class = @Class";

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

                                bool subjectFound = false;

                                // Every index from 1 to 25 must exist as a column; reader[name]
                                // throws IndexOutOfRangeException for a missing one, which aborts
                                // the load into the catch. The loop stops at the first match, so a
                                // subject stored in two slots uses the lower index, as
                                // UpdateExaminationsAsync does.
                                for (int i = 1; i <= 25; i++)
                                {
                                    string subjectColumn = $"exam_sub{i}".Trim().ToUpper();
                                    string oralColumn = $"exam_oral{i}";
                                    string writtenColumn = $"exam_written{i}";
                                    string totalColumn = $"exam_tot{i}";
                                    string obtainColumn = $"exam_obt{i}";

                                    // DBNull converts to an empty string, so an empty slot matches
                                    // only when the selected subject is itself empty.
                                    if (reader[subjectColumn]?.ToString().Trim().ToUpper() == selectedSubject)
                                    {
                                        oralMarks = reader[oralColumn]?.ToString();
                                        writtenMarks = reader[writtenColumn]?.ToString();
                                        totalMarks = reader[totalColumn]?.ToString();
                                        obtainMarks = reader[obtainColumn]?.ToString();

                                       
                                        // Values such as "A" or "" fail TryParse and do not count,
                                        // and "0" parses but is not above zero. For example,
                                        // obtained values "A", "0" and "35" set the flag only
                                        // because of "35".
                                        if (decimal.TryParse(obtainMarks, out decimal obtainMarksValue) && obtainMarksValue > 0)
                                        {
                                            isObtainMarksGreaterThanZero = true; 
                                        }                                      

                                        subjectFound = true;
                                        break; 
                                    }
                                }
                                if (!subjectFound)
                                {
                                    subjectMissing = true;
                                }

                                // NULL columns come back as "" rather than null, so every row with
                                // a matched subject adds a record even when all four marks are
                                // empty. Only rows without the subject are left out.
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
                                oralMarks = null;
                                writtenMarks = null;
                                totalMarks = null;
                                obtainMarks = null;
                            }
                            if (subjectMissing)
                            {
                                // Shown once, after all rows have been read, through the current
                                // Shell page.
                                await Shell.Current.DisplayAlert("Error", "Please check your subject name or its spelling in the examination of the College.", "OK");
                            }
                        }
                    }
                }
                // Disables the update button once any obtained mark above zero exists for this
                // class and subject. If the query throws, this line is skipped and the button
                // keeps its previous state.
                UpdateNowButton.IsEnabled = !isObtainMarksGreaterThanZero;
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "OK");
            }
        }
        /// <summary>
        /// Reloads marks whenever a subject is chosen. When the selection is cleared and
        /// SelectedItem is null, nothing loads.
        /// </summary>
        private void OnSubjectPickerSelectedIndexChanged(object sender, EventArgs e)
        {
            if (SubjectPicker.SelectedItem != null)
            {
                var selectedTable = SubjectPicker.SelectedItem.ToString().Trim().ToUpper();

                LoadData();
            }
        }

        /// <summary>
        /// Writes every record in Examinations within one transaction. For each roll number it
        /// finds the exam_subN slot equal to the selected subject, derives the obtained mark from
        /// oral and written, and updates that slot's four columns. Any exception skips Commit, and
        /// disposing the uncommitted transaction rolls back all rows before the error alert.
        /// </summary>
        private async Task UpdateExaminationsAsync()
        {
            string connectionString1 = $"Server=db.school-portal.example,1433;User Id=app_user;Password=YOUR_PASSWORD;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";

            // The class is passed as shown in the picker, without the trim and upper-casing
            // LoadData applies. The WHERE clauses compare it to curr_class under the database's
            // collation.
            string selectedClass = ClassPicker.SelectedItem?.ToString() ?? string.Empty;
            string selectedSubject = SubjectPicker.SelectedItem.ToString().Trim().ToUpper();

            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;

            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString1))
                {
                    // The transaction begun next is declared with a using statement, so leaving
                    // this block without Commit rolls it back.
                    await connection.OpenAsync();
                    using SqlTransaction transaction = connection.BeginTransaction();

                    foreach (var record in Examinations)
                    {
                        int subjectIndex = 0;
                        record.Subject = selectedSubject;
                        
                        // Runs one query per exam_subN column, up to 25 round trips per student.
                        // The first slot equal to the subject wins, matching LoadData's choice of
                        // columns.
                        for (int i = 1; i <= 25; i++)
                        {
                            string examsubColumn = $"exam_sub{i}";

                            // An empty string comes back when no row exists or the lookup fails,
                            // so that slot counts as a non-match rather than an exception.
                            string subject = await CheckExamSubjectAsync(examsubColumn, record.RollNumber, connection, transaction);
                            subject = subject.ToString().Trim().ToUpper();

                            if (record.Subject == subject)
                            {
                                subjectIndex = i;
                                break;
                            }
                        }
                        // Throwing here abandons the transaction, so if any one student lacks the
                        // subject, no student's marks are saved.
                        if (subjectIndex == 0)
                        {
                            throw new InvalidOperationException($"Subject {selectedSubject} was not found for roll number {record.RollNumber}.");
                        }

                        string oralColumn = $"exam_oral{subjectIndex}";
                        string writtenColumn = $"exam_written{subjectIndex}";
                        string totalColumn = $"exam_tot{subjectIndex}";
                        string obtainColumn = $"exam_obt{subjectIndex}";

                        decimal oralMarks = 0;
                        decimal writtenMarks = 0;
                        string obtMarks = "0";

                        // Only the exact string "A" means absent. Any other text, such as "a" or
                        // "abc", goes to Convert.ToDecimal, and its FormatException aborts the
                        // whole update.
                        bool isOralAbsent = record.OralMarks == "A";
                        bool isWrittenAbsent = record.WrittenMarks == "A";

                        // An empty or null mark counts as 0 and is written as 0, not NULL.
                        if (!isOralAbsent && !string.IsNullOrEmpty(record.OralMarks))
                        {
                            oralMarks = Convert.ToDecimal(record.OralMarks);
                        }

                        if (!isWrittenAbsent && !string.IsNullOrEmpty(record.WrittenMarks))
                        {
                            writtenMarks = Convert.ToDecimal(record.WrittenMarks);
                        }
                        
                        // Traced cases: oral "A" and written "40" give "40"; oral "12" and written
                        // "30" give "42"; both "A" give "A"; oral empty and written "30" give
                        // "30".
                        if (isOralAbsent && isWrittenAbsent)
                        {
                            obtMarks = "A"; 
                        }
                        else if (isOralAbsent)
                        {
                            obtMarks = writtenMarks.ToString(); 
                        }
                        else if (isWrittenAbsent)
                        {
                            obtMarks = oralMarks.ToString(); 
                        }
                        else
                        {
                            obtMarks = (oralMarks + writtenMarks).ToString(); 
                        }  


                        // Column names are interpolated from the found index, so they can only be
                        // exam_oralN, exam_writtenN, exam_totN and exam_obtN with N from 1 to 25.
                        // All values go through parameters.
                        string updateQuery = $@"
                    UPDATE college_examination
                    SET {oralColumn} = @oralMarks,
                        {writtenColumn} = @writtenMarks,
                        {totalColumn} = @totalMarks,
                        {obtainColumn} = @obtainMarks
                    WHERE roll_number = @rollNumber
                    AND curr_class = @class";

                        using (SqlCommand updateCommand = new SqlCommand(updateQuery, connection, transaction))
                        {
                            // An absent mark is stored as NULL. LoadData later reads NULL back as
                            // an empty string, not as "A".
                            updateCommand.Parameters.AddWithValue("@oralMarks", isOralAbsent ? (object)DBNull.Value : oralMarks);
                            updateCommand.Parameters.AddWithValue("@writtenMarks", isWrittenAbsent ? (object)DBNull.Value : writtenMarks);
                            // TotalMarks is sent back exactly as loaded. A column that was NULL
                            // was loaded as "", so it is written as an empty string rather than
                            // NULL.
                            updateCommand.Parameters.AddWithValue("@totalMarks", record.TotalMarks ?? (object)DBNull.Value);
                            // The obtained mark is always sent as a string, for example "42" or
                            // "A".
                            updateCommand.Parameters.AddWithValue("@obtainMarks", obtMarks == "A" ? "A" : obtMarks);

                            updateCommand.Parameters.AddWithValue("@rollNumber", record.RollNumber);
                            updateCommand.Parameters.AddWithValue("@class", selectedClass);

                            await updateCommand.ExecuteNonQueryAsync();
                        }
                        
                    }
                    // Reached only after every record has updated. The loading indicator is hidden
                    // before the refresh and the success alert.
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
        /// Returns one exam_subN value for a roll number in the selected class. It returns an empty
        /// string when no row matches or the value is NULL, and also when the query fails, after an
        /// alert. If several rows share the class and roll number, only the first read is used.
        /// </summary>
        private async Task<string> CheckExamSubjectAsync(string examSubColumn, string rollNumber, SqlConnection connection, SqlTransaction transaction)
        {
            string selectedClass = ClassPicker.SelectedItem?.ToString() ?? string.Empty;

            // The column name is interpolated because SQL parameters cannot name columns. The only
            // caller passes exam_sub1 to exam_sub25.
            string query = $"SELECT {examSubColumn} FROM college_examination WHERE curr_class = @class AND roll_number = @rollNumber";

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
                // The error is shown but not rethrown, so the caller keeps looping. If every slot
                // fails, the caller ends with its subject-not-found exception.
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
        /// Requires both selections, saves, and then reloads from the database, so the list and the
        /// button state reflect what was stored. UpdateExaminationsAsync catches its own errors, so
        /// the reload also runs after a failed save and replaces unsaved edits with the stored
        /// values.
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
                    var selectedTable = SubjectPicker.SelectedItem.ToString().Trim().ToUpper();

                    // Not awaited. The reload rebuilds Examinations and works out again whether
                    // the update button stays enabled.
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
