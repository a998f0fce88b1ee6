/*
 * Lets a teacher pick one of their classes and a subject, view each student's oral, written, total
 * and obtained marks for that subject from a per-pincode school database, edit them and save them
 * back. The constructor copies pincode and address number from GlobalData and then runs three
 * blocking lookups against the shared directory database. OnAppearing fills the class picker.
 * Choosing a class fills the subject picker, and choosing a subject calls LoadData, which rebuilds
 * the Examinations collection bound to the CollectionView. The update button writes every record
 * back inside one transaction and then reloads, and subjects are compared upper-cased throughout.
 */
using Microsoft.Data.SqlClient;
using System.Collections.ObjectModel;


namespace pkteachers;

public partial class SchoolDailyTestsPage : ContentPage
{
    /// <summary>
    /// pincode and addressNumber are the keys for every query on this page. The constructor sets
    /// them before any loader runs.
    /// </summary>
    private string pincode, addressNumber, local_server_ip, local_password;
    private string online_picture_path, mynic;
    private string connectionString1, attendance_class;
    /// <summary>
    /// Directory database holding teacher accounts and pincode rows. Marks live in a separate
    /// database whose name LoadData and UpdateExaminationsAsync build from pincode.
    /// </summary>
    private string connectionString = "Server=db.example,1433;User Id=app_user;Password=<password>;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";
    /// <summary>
    /// Assigned once as the CollectionView's ItemsSource. LoadData clears and refills this same
    /// instance so the view follows, and UpdateExaminationsAsync reads the edited values back out
    /// of its records.
    /// </summary>
    public ObservableCollection<ExaminationRecord> Examinations { get; set; } = new ObservableCollection<ExaminationRecord>();
    public SchoolDailyTestsPage()
    {

       

        // Must run before the loaders below, because they write to DynamicImage and
        // SchoolNameLabel.
        InitializeComponent();

        GlobalData globalData = GlobalData.Instance;
        // Access properties from GlobalData
        string school_name = globalData.Company;
        pincode = globalData.Pincode;
        addressNumber = globalData.AddressNumber;
        string c = globalData.Withdrawal;
        attendance_class = globalData.attendanceclass;
        // These three run synchronously on the UI thread, in this order. All of them report errors
        // through SchoolNameLabel, so an error from LoadTeacherImage is overwritten by a
        // successful LoadSchoolName, and an error from check_for_local_server replaces the school
        // name.
        LoadTeacherImage();
        LoadSchoolName();
        check_for_local_server();

        // Bind the data to the CollectionView
        ExaminationsCollectionView.ItemsSource = Examinations;
        
    }
    /// <summary>
    /// Reads the teacher's account row matching both pincode and number, then shows its
    /// picture_path as the page image.
    /// </summary>
    private void LoadTeacherImage()
    {
        try
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                string query = "SELECT TOP 1 * FROM pincode_teacher_accounts WHERE Pincode = @Pincode and number = @number";
                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@Pincode", pincode);
                    command.Parameters.AddWithValue("@number", addressNumber);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // With no matching row the image is left unset and no message is shown.
                        if (reader.Read())
                        {
                           
                            
                            // A NULL column gives an empty string, and new Uri("") throws
                            // UriFormatException, which the general catch shows in the label.
                            online_picture_path = reader["picture_path"].ToString();
                            // Ensure URL is using HTTPS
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
    /// Looks up the school name for the pincode and shows it in SchoolNameLabel.
    /// </summary>
    private void LoadSchoolName()
    {


        try
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                string query = "SELECT TOP 1 SCHOOL_NAME FROM pincode WHERE Pincode = @Pincode";
                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@Pincode", pincode);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // If no row is found, the label keeps whatever text it already had, which
                        // may be an error from LoadTeacherImage.
                        if (reader.Read())
                        {
                            string schooldata = reader["SCHOOL_NAME"].ToString();
                            SchoolNameLabel.Text = schooldata;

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
    /// Reads server_ip and password from the pincode row into local_server_ip and local_password.
    /// </summary>
    private void check_for_local_server()
    {
        string query = "SELECT TOP 1 server_ip,password FROM pincode WHERE Pincode = @Pincode";

        try
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@Pincode", pincode);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            local_server_ip = reader["server_ip"].ToString();
                            // A NULL column becomes an empty string, not null.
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
    /// The pincode parameter shadows the field of the same name, so the query uses the argument
    /// passed in.
    /// </summary>
    private async Task PopulateClassPickerAsync(string addNum, string pincode)
    {
        using (var connection = new SqlConnection(connectionString))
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

                using (var command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@addNum", addNum);
                    command.Parameters.AddWithValue("@pincode", pincode);

                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            var classList = new List<string>();

                            // Keeps the non-empty columns in column order and skips NULL or empty
                            // ones, so picker positions do not follow column numbers. For example,
                            // class1 "5A", class2 NULL and class3 "6B" give ["5A", "6B"].
                            // Duplicates are kept.
                            for (int i = 1; i <= 20; i++)
                            {
                                string className = reader[$"class{i}"].ToString();
                                if (!string.IsNullOrEmpty(className))
                                {
                                    classList.Add(className);
                                }
                            }

                            ClassPicker.ItemsSource = classList;
                        }
                        else
                        {
                            // Reached when the teacher account row does not exist; the picker
                            // keeps its previous items.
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
    /// Captures the subject position before the subject list is rebuilt. Comparing it afterwards
    /// shows whether the rebuild already triggered a reload through
    /// OnSubjectPickerSelectedIndexChanged.
    /// </summary>
    private async void OnClassPickerSelectedIndexChanged(object sender, EventArgs e)
    {
        int subjectIndex = SubjectPicker.SelectedIndex;
        // Check if the selection has changed
        if (ClassPicker.SelectedIndex != -1)
        {
            var selectedText = ClassPicker.SelectedItem.ToString();
            // Awaited so that the subject list and its selection are settled before the check
            // below.
            await PopulateSubjectPickerAsync(selectedText, addressNumber, pincode);
        }

        // A changed subject index has already reloaded the data through the subject picker's handler.
        if (ClassPicker.SelectedIndex != -1 && SubjectPicker.SelectedItem != null && SubjectPicker.SelectedIndex == subjectIndex)
        {
            var selectedSubject = SubjectPicker.SelectedItem.ToString().ToUpper();
            // Covers the case where a subject is still selected at the same position, so the
            // subject handler did not fire and the data would otherwise stay on the old class.
            LoadData();
        }
    }

    /// <summary>
    /// classN and subjectN are paired by number. Only subjects whose paired class equals
    /// selectedClass exactly are offered, and that class comparison is case-sensitive and
    /// untrimmed. For example, class1 "5A" with subject1 "math" and class4 "5A" with subject4
    /// "Urdu" give ["MATH", "URDU"].
    /// </summary>
    private async Task PopulateSubjectPickerAsync(string selectedClass, string addNum, string pincode)
    {
        using (var connection = new SqlConnection(connectionString))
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



                using (var command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@addNum", addNum);
                    command.Parameters.AddWithValue("@pincode", pincode);

                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            var subjectList = new List<string>();

                            for (int i = 1; i <= 20; i++)
                            {
                                string className = reader[$"class{i}"].ToString();
                                // Upper-cased here so picker values match the upper-cased subject
                                // comparisons in LoadData and UpdateExaminationsAsync. A NULL
                                // subject becomes empty and is skipped.
                                string subjectName = reader[$"subject{i}"].ToString().ToUpper();

                                if (className == selectedClass && !string.IsNullOrEmpty(subjectName))
                                {
                                    subjectList.Add(subjectName);
                                }
                            }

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

    protected override async void OnAppearing()
    {

        base.OnAppearing();
        // Runs every time the page appears, so the class list is queried again each time.
        await PopulateClassPickerAsync(addressNumber, pincode);
    }
    


    /// <summary>
    /// Selects the whole entry text on focus, so a typed mark replaces the old one instead of being
    /// appended.
    /// </summary>
    private async void OnOralMarksEntryFocused(object sender, FocusEventArgs e)
    {
        var entry = sender as Entry;
        if (entry != null)
        {
            // Wait a short delay to make sure the bubble menu is triggered
            await Task.Delay(1);
            entry.CursorPosition = 0;
            // A null Text gives a selection length of 0.
            entry.SelectionLength = entry.Text?.Length ?? 0;
        }


    }
    private async void OnWrittenMarksEntryFocused(object sender, FocusEventArgs e)
    {
        var entry = sender as Entry;
        if (entry != null)
        {
            // Wait a short delay to make sure the bubble menu is triggered
            await Task.Delay(1);
            entry.CursorPosition = 0;
            entry.SelectionLength = entry.Text?.Length ?? 0;
        }


    }
    /// <summary>
    /// async void, so callers continue before the data arrives; failures inside the try are shown
    /// as alerts. Both pickers must have a selected item, because the two reads below happen before
    /// the try block.
    /// </summary>
    private async void LoadData()
    {
     
        // The database name comes from the pincode: pincode 12345 gives database 12345_myschool.
        var local_connectionString = $"Server=db.example,1433;User Id=app_user;Password=<password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";


        var selectedClass = ClassPicker.SelectedItem.ToString().Trim().ToUpper();
        string selectedSubject = SubjectPicker.SelectedItem.ToString().Trim().ToUpper();

        // Cleared before the query, so a failed load leaves an empty list rather than stale rows
        // from the previous class or subject.
        Examinations.Clear();

        // Set when any student has obtained marks above zero. It decides below whether the Update
        // button is enabled, so marks that already exist cannot be resubmitted from this page.
        bool isObtainMarksGreaterThanZero = false;
        bool subjectMissing = false;

        try
        {
            using (var connection = new SqlConnection(local_connectionString))
            {
                await connection.OpenAsync();

                string query = "SELECT * FROM test_examination WHERE curr_class = @Class";


                using (var command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@Class", selectedClass);

                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            string rollNumber = reader["roll_number"].ToString();
                            string oralMarks = null, writtenMarks = null, totalMarks = null, obtainMarks = null;
                            bool subjectFound = false;

                            // Scans subject slots 1 to 25 of the student's row, and the first slot
                            // whose subject matches the selection wins.
                            for (int i = 1; i <= 25; i++)
                            {
                                // SqlDataReader name lookup falls back to a case-insensitive
                                // match, so the upper-cased "EXAM_SUB1" still finds the column.
                                string subjectColumn = $"exam_sub{i}".Trim().ToUpper();
                                string oralColumn = $"exam_oral{i}";
                                string writtenColumn = $"exam_written{i}";
                                string totalColumn = $"exam_tot{i}";
                                string obtainColumn = $"exam_obt{i}";

                                // A NULL subject becomes an empty string and never matches a
                                // selected subject.
                                var currentSubject = reader[subjectColumn]?.ToString().Trim().ToUpper();
                                if (currentSubject == selectedSubject)
                                {
                                    oralMarks = reader[oralColumn]?.ToString();
                                    writtenMarks = reader[writtenColumn]?.ToString();
                                    totalMarks = reader[totalColumn]?.ToString();
                                    obtainMarks = reader[obtainColumn]?.ToString();
                                    // Check if obtainMarks is greater than 0

                                    if (decimal.TryParse(obtainMarks, out decimal obtainValue) && obtainValue > 0)
                                    { 
                                          
                                    isObtainMarksGreaterThanZero = true; // Mark as true if any obtain exceeds 0

                                    }


        

                                    subjectFound = true;
                                    break;
                                }
                            }

                            // The student is not added to the list in this case, because its mark
                            // variables stay null.
                            if (!subjectFound)
                            {
                                // Alert once after all rows if the subject is not found
                                subjectMissing = true;



                            }
                                // Add record to ObservableCollection and UI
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

                                // Reset for the next record
                                oralMarks = writtenMarks = totalMarks = obtainMarks = null;



                            }
                        // One alert after all rows if any student lacked the subject, even when
                        // other students matched.
                        if (subjectMissing)
                        {
                            await Shell.Current.DisplayAlert("Error", "Please check your subject name or its spelling in the Test examination of the School.", "OK");
                        }
                    }
                }
            }
            // Reached only after a successful load. If every obtained mark is "0", "A" or empty,
            // or no rows come back, the button is enabled.
            UpdateNowButton.IsEnabled = !isObtainMarksGreaterThanZero;

        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message, "OK");
        }
    }
    /// <summary>
    /// Also fires when the subject list is rebuilt. The null check skips the moment the selection
    /// is cleared.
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
    /// Saves every listed record for the selected subject in a single transaction. Any exception
    /// leaves the using-declared transaction uncommitted, so disposing it rolls back the rows
    /// already updated and the database is left unchanged.
    /// </summary>
    private async Task UpdateExaminationsAsync()
    {
      

 
        var local_connectionString = $"Server=db.example,1433;User Id=app_user;Password=<password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";


      

        // The class is passed as shown in the picker, not upper-cased as in LoadData.
        var selectedClass = ClassPicker.SelectedItem?.ToString() ?? string.Empty;
        var selectedSubject = SubjectPicker.SelectedItem.ToString().Trim().ToUpper();

        // Show loading indicator
        LoadingIndicator.IsVisible = true;
        LoadingIndicator.IsRunning = true;

        try
        {
            using (var connection = new SqlConnection(local_connectionString))
            {
                await connection.OpenAsync();
                using var transaction = connection.BeginTransaction();

                // Loop through all rows in the ExaminationsCollectionView
                foreach (var record in Examinations)
                {
                    int subjectIndex = 0; // None found yet

                    // Stamped with the selected subject so it can be compared with each student's
                    // exam_subN values.
                    record.Subject = selectedSubject;

                    // Find the subject index based on the selected subject
                    for (int i = 1; i <= 25; i++)
                    {
                        string subjectColumn = $"exam_sub{i}";
                        // One query per slot, up to 25 round trips per student. It is run on this
                        // connection and transaction, as the comment in CheckExamSubjectAsync
                        // explains.
                        string subColumn = await CheckExamSubjectAsync(subjectColumn, record.RollNumber, connection, transaction);
                        // An empty result, returned when there is no row or when the lookup fails,
                        // never matches a selected subject.
                        subColumn = subColumn.ToString().Trim().ToUpper();

                        if (record.Subject == subColumn)
                        {
                            subjectIndex = i;
                            break;
                        }
                    }
                    if (subjectIndex == 0)
                    {
                        // Caught below after an alert. Because the transaction is never committed,
                        // none of the earlier students' changes are kept.
                        throw new InvalidOperationException($"Subject {selectedSubject} was not found for roll number {record.RollNumber}.");
                    }

                    // Update marks for the corresponding subject
                    string oralColumn = $"exam_oral{subjectIndex}";
                    string writtenColumn = $"exam_written{subjectIndex}";
                    string totalColumn = $"exam_tot{subjectIndex}";
                    string obtainColumn = $"exam_obt{subjectIndex}";

                    // Convert marks to proper format
                    decimal oraldecimal = 0, writtendecimal = 0;
                    // Obtained marks are kept as text so that "A" can be stored in the same column
                    // as a number.
                    string formattedObtainMarks = "0";

                    // Check if oral and written marks are 'A' (absent) 
                    bool isAbsentOral = record.OralMarks == "A";
                    // Only an exact uppercase "A" counts as absent. A lowercase "a" reaches
                    // Convert.ToDecimal, throws FormatException and aborts the whole save.
                    bool isAbsentWritten = record.WrittenMarks == "A";

                    if (!isAbsentOral && !string.IsNullOrEmpty(record.OralMarks))
                    {
                        // An empty mark stays 0 and is not treated as absent.
                        oraldecimal = Convert.ToDecimal(record.OralMarks);
                    }

                    if (!isAbsentWritten && !string.IsNullOrEmpty(record.WrittenMarks))
                    {
                        writtendecimal = Convert.ToDecimal(record.WrittenMarks);
                    }

                    // Determine "Obt" value based on the conditions
                    if (isAbsentOral && isAbsentWritten)
                    {
                        formattedObtainMarks = "A"; // Both absent, set "Obt" to "A"
                    }
                    else if (isAbsentOral)
                    {
                        formattedObtainMarks = writtendecimal.ToString(); // Only oral is 'A', use written marks
                    }
                    else if (isAbsentWritten)
                    {
                        formattedObtainMarks = oraldecimal.ToString(); // Only written is 'A', use oral marks
                    }
                    else
                    {
                        // Oral "10" and written "25" give "35". Oral "A" with written "30" gives
                        // "30", and both "A" gives "A". An empty oral with written "25" gives
                        // "25".
                        formattedObtainMarks = (oraldecimal + writtendecimal).ToString(); // Sum both if both are valid
                    }

                    // SQL update query
                    string updateQuery = $@"
                    UPDATE test_examination
                    SET {oralColumn} = @oralMarks,
                        {writtenColumn} = @writtenMarks,
                        {totalColumn} = @totalMarks,
                        {obtainColumn} = @obtainMarks
                    WHERE roll_number = @rollNumber
                    AND curr_class = @class";

                    // Execute the update for each record
                    using (var updateCommand = new SqlCommand(updateQuery, connection, transaction))
                    {
                        // An absent mark is stored as NULL, not as "A"; only the obtained column
                        // records "A".
                        updateCommand.Parameters.AddWithValue("@oralMarks", isAbsentOral ? (object)DBNull.Value : oraldecimal);
                        updateCommand.Parameters.AddWithValue("@writtenMarks", isAbsentWritten ? (object)DBNull.Value : writtendecimal);
                        // The total is written back exactly as it was loaded, and a null total
                        // becomes NULL.
                        updateCommand.Parameters.AddWithValue("@totalMarks", record.TotalMarks ?? (object)DBNull.Value);
                        updateCommand.Parameters.AddWithValue("@obtainMarks", formattedObtainMarks == "A" ? "A" : formattedObtainMarks);
                        updateCommand.Parameters.AddWithValue("@rollNumber", record.RollNumber);
                        updateCommand.Parameters.AddWithValue("@class", selectedClass);

                        // Execute the query asynchronously
                        await updateCommand.ExecuteNonQueryAsync();

                    }
                }
                // Committed only after every student has been updated, so a partial save is never
                // kept.
                transaction.Commit();

                // Hide loading indicator and allow refresh
                LoadingIndicator.IsVisible = false;
                LoadingIndicator.IsRunning = false;

                // Show success message and refresh the data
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
    /// Returns the value of one exam_subN column for a roll number in the currently selected class.
    /// When no row is found or an error occurs it returns an empty string, after showing an alert
    /// for the error. The caller then treats the slot as a non-match.
    /// </summary>
    private async Task<string> CheckExamSubjectAsync(string examSubColumn, string rollNumber, SqlConnection connection, SqlTransaction transaction)
    {


        // Get the value of selected class
        var selectedClass = ClassPicker.SelectedItem?.ToString() ?? string.Empty;

        string query = $"SELECT {examSubColumn} FROM test_examination WHERE curr_class = @class AND roll_number = @rollNumber";

        try
        {
            // On the update's connection and transaction: a second connection would wait on the rows the update holds.
            using (var command = new SqlCommand(query, connection, transaction))
            {
                command.Parameters.AddWithValue("@class", selectedClass);
                command.Parameters.AddWithValue("@rollNumber", rollNumber);

                using (var reader = await command.ExecuteReaderAsync())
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
    /// One student row in the list. Marks are strings so that "A" and blank values survive editing;
    /// Subject is filled only while saving.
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
    /// Checks that both pickers have a selection before saving. UpdateExaminationsAsync handles its
    /// own errors, so LoadData runs even after a failed save and reloads the stored values. The
    /// reload also re-evaluates whether the Update button is enabled.
    /// </summary>
    private async void OnUpdateNowButtonClicked(object sender, EventArgs e)
    {
        try
        {
            // Check if class and subject pickers have valid selections
            if (ClassPicker.SelectedItem == null || SubjectPicker.SelectedItem == null)
            {
                await DisplayAlert("Selection Error", "Please select both class and subject.", "OK");

                return;
            }
            // Proceed to update examination records
            await UpdateExaminationsAsync();

            // Reload the data after update
            if (SubjectPicker.SelectedItem != null)
            {
                var selectedSubject = SubjectPicker.SelectedItem.ToString().Trim().ToUpper();
                LoadData();
            }
        }
        catch (Exception ex)
        {
            // Catch and handle any potential errors
            await DisplayAlert("Error", "An error occurred: " + ex.Message, "OK");
        }
    }



}
