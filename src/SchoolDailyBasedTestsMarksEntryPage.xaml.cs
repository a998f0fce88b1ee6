/*
 * Shows the pupils of one class from a school's own database, with each pupil's mark for one
 * chosen subject, lets the teacher edit those marks, and writes them back. The constructor reads
 * class, subject and mark limits from GlobalData.Instance. It fills the header from the shared
 * directory database, binds Examinations to the list and starts LoadData. Saving runs
 * UpdateExaminationsAsync, which finds the subject's column pair for each pupil through
 * CheckExamSubjectAsync, updates the matching marks column, can hand the same values on to
 * WhatsAppDailyBasedTestPage, and is followed by a reload.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace pkteachers;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SchoolDailyBasedTestsMarksEntryPage : ContentPage
{
    /// <summary>
    /// One row of the list. Marks stay a string as read from the database, and Subject is filled in
    /// only while saving.
    /// </summary>
    public class ExaminationRecord
    {
        public string RollNumber { get; set; }
        public string StudentName { get; set; }
        public string ObtainMarks { get; set; }
        public string Subject { get; set; }
    }

    /// <summary>
    /// Directory database shared by all schools; the three header lookups use it, while the marks
    /// queries build a database name from pincode instead.
    /// </summary>
    string connectionString = "Server=db.example,1433;User Id=app_user;Password=<db-password>;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";
    private string pincode;
    private string addressNumber;
    private string local_server_ip;
    private string local_password;
    private string online_picture_path;
    private string mynic;
    /// <summary>
    /// The constructor binds this same instance once, so LoadData clears and refills it rather than
    /// replacing it, and the save loop reads the edited marks from it.
    /// </summary>
    public ObservableCollection<ExaminationRecord> Examinations { get; set; } = new ObservableCollection<ExaminationRecord>();
    string connectionString1;
    private string attendance_class;
    private string selectedClass;
    private string selectedSubject;
    /// <summary>
    /// These limits are not used on this page; they are only copied back to GlobalData before
    /// opening the WhatsApp page.
    /// </summary>
    private int totalMarks;
    private int passMarks;

    public SchoolDailyBasedTestsMarksEntryPage()
    {
        InitializeComponent();

        var globalVariable = GlobalData.Instance;
        var company = globalVariable.Company;
        pincode = globalVariable.Pincode;
        addressNumber = globalVariable.AddressNumber;
        var withdrawal = globalVariable.Withdrawal;
        attendance_class = globalVariable.attendanceclass;
        selectedClass = globalVariable.whatsappclass;
        // Trimmed and upper-cased so comparisons with the subject columns, which are normalised
        // the same way, ignore case and spaces; whatsappsubject must be set before this page is
        // created, as a null value throws here.
        selectedSubject = globalVariable.whatsappsubject.ToString().Trim().ToUpper();
        totalMarks = globalVariable.totalMarks;
        passMarks = globalVariable.passMarks;
        // These lookups run one after another on the constructor's thread, each with its own
        // connection; an image error written to SchoolNameLabel is overwritten if LoadSchoolName
        // then succeeds, but a later server lookup error overwrites the school name.
        LoadTeacherImage();
        LoadSchoolName();
        check_for_local_server();

        // Bound before loading so rows appear as LoadData adds them.
        ExaminationsCollectionView.ItemsSource = Examinations;
        // LoadData is async void and is not awaited, so the page shows first and the rows arrive
        // afterwards.
        LoadData();
    }

    private void LoadTeacherImage()
    {
        try
        {
            using var connection = new SqlConnection(connectionString);
            connection.Open();

            using var command = new SqlCommand("SELECT TOP 1 * FROM pincode_teacher_accounts WHERE Pincode = @Pincode and number = @number", connection);
            command.Parameters.AddWithValue("@Pincode", pincode);
            command.Parameters.AddWithValue("@number", addressNumber);
            using var reader = command.ExecuteReader();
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
        catch (SqlException sqlEx)
        {
            SchoolNameLabel.Text = "SQL Error: " + sqlEx.Message;
        }
        catch (Exception ex)
        {
            SchoolNameLabel.Text = "Error: " + ex.Message;
        }
    }

    private void LoadSchoolName()
    {
        try
        {
            using var connection = new SqlConnection(connectionString);
            connection.Open();
            using var command = new SqlCommand("SELECT TOP 1 SCHOOL_NAME FROM pincode WHERE Pincode = @Pincode", connection);
            command.Parameters.AddWithValue("@Pincode", pincode);
            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                string schoolName = reader["SCHOOL_NAME"].ToString();
                SchoolNameLabel.Text = schoolName;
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
    /// Keeps the school's server_ip and password from the directory; if no row matches the pincode,
    /// both fields stay null.
    /// </summary>
    private void check_for_local_server()
    {
        try
        {
            using var connection = new SqlConnection(connectionString);
            connection.Open();
            using var command = new SqlCommand("SELECT TOP 1 server_ip,password FROM pincode WHERE Pincode = @Pincode", connection);
            command.Parameters.AddWithValue("@Pincode", pincode);
            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                local_server_ip = reader["server_ip"].ToString();
                local_password = reader["password"].ToString();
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
    /// Waiting briefly lets the focus event finish before the whole text is selected, so typing a
    /// new mark replaces the old one; empty or null text selects nothing.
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
    /// Each school has its own database named from the pincode, for example pincode 4321 gives
    /// database 4321_myschool.
    /// </summary>
    private async void LoadData()
    {
        string connectionString = $"Server=db.example,1433;User Id=app_user;Password=<db-password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";

        // Cleared first so a reload after saving does not add every pupil twice.
        Examinations.Clear();
        bool isObtainMarksGreaterThanZero = false;
        try
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();


                string query = "SELECT * FROM daily_based_tests WHERE curr_class = @Class";

                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@Class", selectedClass);

                    using (SqlDataReader reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var rollNumber = reader["roll_number"].ToString();
                            var studentName = reader["name"].ToString();
                            // Null means the subject was not found in any column pair, and that
                            // pupil is left out; an empty marks column reads as DBNull, whose text
                            // is empty, so that pupil is still listed with blank marks.
                            string obtainMarks = null;

                            // Check exam_sub1 to exam_sub25 for the selected subject
                            for (int i = 1; i <= 25; i++)
                            {
                                // The first matching pair wins: if exam_sub3 holds " maths " and
                                // the subject is MATHS, the mark comes from exam_obt3 and later
                                // columns are not checked.
                                string examSub = $"exam_sub{i}";
                                examSub = examSub.ToString().Trim().ToUpper();
                                string examObt = $"exam_obt{i}";

                                if (reader[examSub]?.ToString().Trim().ToUpper() == selectedSubject)
                                {
                                    obtainMarks = reader[examObt]?.ToString();
                                    break; // Exit the loop once the matching subject is found
                                }
                            }

                            // Add record only if a match is found
                            if (obtainMarks != null)
                            {
                                Examinations.Add(new ExaminationRecord
                                {
                                    RollNumber = rollNumber,
                                    StudentName = studentName,
                                    ObtainMarks = obtainMarks
                                });
                            }
                        }
                    }
                }
            }

            // The flag is never set to true above, so the button ends up enabled after every load
            // that succeeds.
            UpdateNowButton.IsEnabled = !isObtainMarksGreaterThanZero;
        }
        catch (Exception ex)
        {
            // Any failure while opening or reading shows an alert; rows already added before the
            // failure stay in the list.
            await DisplayAlert("Error", ex.Message, "OK");
        }
    }


    /// <summary>
    /// Updates share one connection, but every subject lookup opens its own; a subject stored in
    /// exam_sub4 costs four lookups and then one UPDATE of exam_obt4 for that pupil.
    /// </summary>
    private async Task UpdateExaminationsAsync()
    {
        string connectionString = $"Server=db.example,1433;User Id=app_user;Password=<db-password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";

        LoadingIndicator.IsVisible = true;
        LoadingIndicator.IsRunning = true;
        try
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();

                foreach (var record in Examinations)
                {
                    int subjectIndex = 0; // 0 until the subject is found in the student's row

                    // The subject is looked up again for each pupil because each pupil's row can
                    // hold it in a different column.
                    record.Subject = selectedSubject;

                    // Find the selected subject among this student's exam_sub1 to exam_sub25 and set subjectIndex accordingly
                    for (int i = 1; i <= 25; i++)
                    {
                        string examSubColumn = $"exam_sub{i}";
                        examSubColumn = examSubColumn.ToString().Trim().ToUpper();
                        var dbSubject = await CheckExamSubjectAsync(examSubColumn, record.RollNumber);
                        dbSubject = dbSubject.ToString().Trim().ToUpper();
                        if (record.Subject == dbSubject)
                        {
                            subjectIndex = i;
                            break;
                        }
                    }
                    // Throwing here stops the loop: pupils already saved stay saved, later ones
                    // are not written, and the catch shows the error.
                    if (subjectIndex == 0)
                    {
                        throw new InvalidOperationException($"Subject {record.Subject} was not found for Roll Number: {record.RollNumber}");
                    }

                    string obtainMarksColumn = $"exam_obt{subjectIndex}";
                    // A null mark is stored as "0".
                    var obtainMarks = record.ObtainMarks ?? "0";

                    // The column name can only be exam_obt1 to exam_obt25, because it comes from
                    // the index found above; the values themselves are passed as parameters.
                    string query = $@"
                        UPDATE daily_based_tests
                        SET {obtainMarksColumn} = @obtainMarks
                        WHERE roll_number = @rollNumber
                        AND curr_class = @class";

                    using (SqlCommand updateCommand = new SqlCommand(query, connection))
                    {
                        updateCommand.Parameters.AddWithValue("@obtainMarks", obtainMarks);
                        updateCommand.Parameters.AddWithValue("@rollNumber", record.RollNumber);
                        updateCommand.Parameters.AddWithValue("@class", selectedClass);

                        int rowsAffected = await updateCommand.ExecuteNonQueryAsync();

                        // A row that was not found only raises a warning, and saving continues
                        // with the next pupil.
                        if (rowsAffected == 0)
                        {
                            await DisplayAlert("Warning", $"No rows updated for Roll Number: {record.RollNumber}", "OK");
                        }
                    }
                }
                // The spinner is hidden before the success prompt so it does not keep running
                // while the teacher answers.
                LoadingIndicator.IsVisible = false;
                LoadingIndicator.IsRunning = false;

                var result = await DisplayAlert("Success", $"Examination records have been updated. Do you want to send this through WhatsApp?", "Yes", "No");
                if (result)
                {
                    // The WhatsApp page reads its class, subject and mark limits from GlobalData,
                    // so they are written back before navigating.
                    var globalData = GlobalData.Instance;
                    globalData.whatsappclass = selectedClass;
                    globalData.whatsappsubject = selectedSubject;
                    globalData.totalMarks = totalMarks;
                    globalData.passMarks = passMarks;
                    // Code to navigate to another page or perform an action when "Yes" is clicked.
                    await Navigation.PushAsync(new WhatsAppDailyBasedTestPage());
                }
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
    /// Returns the named subject column from the pupil's row in the selected class, or an empty
    /// string when there is no row or the column is DBNull. On an error it shows its own alert and
    /// rethrows, so the caller's catch adds a second alert.
    /// </summary>
    private async Task<string> CheckExamSubjectAsync(string examSubColumn, string rollNumber)
    {
        string connectionString = $"Server=db.example,1433;User Id=app_user;Password=<db-password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";

        string query = $"SELECT {examSubColumn} FROM daily_based_tests WHERE curr_class = @class AND roll_number = @rollNumber";

        try
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();

                using (SqlCommand command = new SqlCommand(query, connection))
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
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "Error checking subject: " + ex.Message, "OK");
            throw;
        }

        return string.Empty; // Return an empty string if no matching record is found
    }

    /// <summary>
    /// UpdateExaminationsAsync handles its own errors, so the reload still runs after a failed save
    /// and replaces edits that were not saved with the values in the database.
    /// </summary>
    private async void OnUpdateNowButtonClicked(object sender, EventArgs e)
    {
        try
        {
            await UpdateExaminationsAsync();
            if (selectedSubject != null)
            {
                // Not awaited; the handler returns while the list is refilled.
                LoadData();
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "An error occurred: " + ex.Message, "OK");
        }
    }
}
