/*
 * Lets a teacher mark selected students of one class absent for today's meetings in a per-school
 * attendance register. The constructor reads the pincode, address number and class from
 * GlobalData. It then loads the teacher's picture and the school name synchronously and starts the
 * student load. That load picks the newest year and month stored for the class, shows that month's
 * students and saves the year and month in fields. The two click handlers reuse those fields, take
 * the day from the clock, and write 'A' for each student whose IsPresent flag is set, stopping at
 * the first student whose column holds X.
 */
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
namespace pkteachers;

public partial class MarkstabsentPage : ContentPage
{
    /// <summary>
    /// Points at the directory database, not the per-school {pincode}_myschool database that the
    /// other methods build inline; LoadSchoolName reads the school name through it.
    /// </summary>
    private string connectionString = "Server=school-db.example,1433;User Id=<db-user>;Password=<db-password>;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";
    /// <summary>
    /// Both come from GlobalData in the constructor: pincode selects the school database and the
    /// image folder, and addressNumber selects the teacher row in teacher_accounts.
    /// </summary>
    string pincode;
    string addressNumber;
    private string local_server_ip, local_password;
    private string online_picture_path;
    private string mynic;
    private string connectionString1;
    /// <summary>
    /// Class whose register rows are loaded and updated; every register query matches it against
    /// curr_class.
    /// </summary>
    private string attendance_class;
    /// <summary>
    /// Set by LoadStudentsAsync from the newest register row for the class, not from the calendar,
    /// and stays 0 until that read parses a month.
    /// </summary>
    private int currentMonth; // Stores the current month
    /// <summary>
    /// Starts as the calendar year and is replaced by the year of the newest register row for the
    /// class once LoadStudentsAsync reads it.
    /// </summary>
    private string currentYear; // Stores the current year

    /// <summary>
    /// GlobalData must already hold the pincode and class, because every query issued from here
    /// depends on them.
    /// </summary>
    public MarkstabsentPage()
    {
        DateTime now = DateTime.Now;
        currentYear = now.Year.ToString();
        InitializeComponent();

        // Fetch global data (PIN code, address number, class)
        var globalData = GlobalData.Instance;
        var company = globalData.Company;
        pincode = globalData.Pincode;
        addressNumber = globalData.AddressNumber;
        var withdrawal = globalData.Withdrawal;
        attendance_class = globalData.attendanceclass;
        // The image load and then the school-name load run synchronously, and both write to
        // SchoolNameLabel. A school name found second overwrites an error or 'No data found.' left
        // by the image load.
        LoadTeacherImage();
        LoadSchoolName();
        // The returned task is not awaited, so the constructor finishes before the list and the
        // year and month fields are set; the method catches and shows its own exceptions.
        LoadStudentsAsync();
    }
    /// <summary>
    /// Finds the teacher row by addressNumber in the school database and shows its picture_path as
    /// a web image; any failure is written to SchoolNameLabel instead of being thrown.
    /// </summary>
    private void LoadTeacherImage()
    {
        try
        {
            string connectionString = $"Server=school-db.example,1433;User Id=<db-user>;Password=<db-password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                string query = "SELECT TOP 1 * FROM teacher_accounts WHERE number = @number";

                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@number", addressNumber);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            string path = reader["picture_path"].ToString();

                            // The literal "\\\\.\\" is the prefix \\.\ in the stored path. When
                            // that prefix is followed by the share folder named in the Replace,
                            // both are swapped for this pincode's web image folder. Example:
                            // \\.\<that share>\t\a.jpg becomes <image folder>/t\a.jpg, and the
                            // next step turns it into <image folder>/t/a.jpg. A path with the same
                            // prefix but another share is left unchanged.
                            if (path.StartsWith("\\\\.\\", StringComparison.OrdinalIgnoreCase))
                            {
                                path = path.Replace("\\\\.\\myschoolsplus_reports\\", $"https://school-db.example/pincode_images/{pincode}/");
                            }

                            // Backslashes become forward slashes so the path can form a URL; new
                            // Uri throws UriFormatException for a relative path, and the general
                            // catch shows that in the label.
                            path = path.Replace("\\", "/");
                            DynamicImage.Source = ImageSource.FromUri(new Uri(path));
                        }
                        else
                        {
                            // The school-name label carries this message, and LoadSchoolName may
                            // overwrite it right after.
                            SchoolNameLabel.Text = "No data found.";
                        }
                    }
                }
            }
        }
        catch (SqlException ex)
        {
            SchoolNameLabel.Text = $"SQL Error: {ex.Message}";
        }
        catch (Exception ex)
        {
            SchoolNameLabel.Text = $"Error: {ex.Message}";
        }
    }
    /// <summary>
    /// Reads SCHOOL_NAME for the pincode; if no row matches, the label keeps whatever the image
    /// load left there.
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
            SchoolNameLabel.Text = $"SQL Error: {ex.Message}";
        }
        catch (Exception ex)
        {
            SchoolNameLabel.Text = $"Error: {ex.Message}";
        }
    }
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
        catch (SqlException ex)
        {
            SchoolNameLabel.Text = $"SQL Error: {ex.Message}";
        }
        catch (Exception ex)
        {
            SchoolNameLabel.Text = $"Error: {ex.Message}";
        }
    }

    /// <summary>
    /// Marks both meetings of today as absent for every student with IsPresent set, in the row for
    /// the class and the loaded year and month. Day 7 gives the columns [7_1st] and [7_2nd]; the
    /// brackets are needed because the names start with a digit. The day comes from the clock while
    /// the month comes from the field, so with month 4 loaded and today the 15th, [15_1st] of the
    /// month-4 rows is written.
    /// </summary>
    private async void OnMarkFirstMeetingPresent(object sender, EventArgs e)
    {
        int currentDay = DateTime.Now.Day; // Get the current day of the month
        string attendanceClass = attendance_class;
        // Construct the column names for the 1st and 2nd meeting of the current day
        string columnName = $"[{currentDay}_1st]";
        string columnName2nd = $"[{currentDay}_2nd]";
        string firstMeetingRawValue = "";
        string secondMeetingRawValue = "";
        // Same per-school database as LoadStudentsAsync; one connection is opened and reused for
        // every student.
        string connectionString = $"Server=school-db.example,1433;User Id=<db-user>;Password=<db-password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";

        try
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                // If the student list was never assigned, ItemsSource is null, and the OfType call
                // in the loop throws ArgumentNullException, which ends in the error alert.
                await connection.OpenAsync();

                // Loop through all students in the collection
                foreach (var student in StudentsCollectionView.ItemsSource.OfType<Student>().Where(s => s.IsPresent))
                {
                    // Each selected student takes three round trips: read the 1st-meeting cell,
                    // read the 2nd-meeting cell, then update both. No transaction wraps them, so
                    // an exception partway leaves earlier students already updated.
                    string checkQuery = $@"
                SELECT {columnName}
                FROM std_register
                WHERE add_num = @add_num
                AND curr_class = @attendanceClass
                AND year = @currentYear
                AND month_number = @currentMonth";

                    using (SqlCommand checkCommand = new SqlCommand(checkQuery, connection))
                    {
                        checkCommand.Parameters.AddWithValue("@add_num", student.AddNum);
                        checkCommand.Parameters.AddWithValue("@attendanceClass", attendanceClass);
                        checkCommand.Parameters.AddWithValue("@currentYear", currentYear);
                        checkCommand.Parameters.AddWithValue("@currentMonth", currentMonth);

                        object checkResult = await checkCommand.ExecuteScalarAsync();
                        // No matching row gives null and so "Null"; a database NULL arrives as
                        // DBNull, whose ToString is empty. Neither equals X, so the update writes
                        // A.
                        firstMeetingRawValue = checkResult?.ToString() ?? "Null"; // Handle NULL values

                        // An "X" in the 1st-meeting column marks the day as a holiday. The handler
                        // then says so and returns. Students earlier in the loop keep the
                        // updates already written to them, and later students are left untouched.
                        if (checkResult != null && checkResult.ToString() == "X")
                        {
                            await DisplayAlert("Holiday", "The day is marked as a holiday by the institute.", "OK");
                            return; // Stop marking other students
                        }
                    }

                    // The 2nd-meeting value is read only so that an X already there survives the
                    // update below.
                    string check2ndQuery = $@"
                SELECT {columnName2nd}
                FROM std_register
                WHERE add_num = @add_num
                AND curr_class = @attendanceClass
                AND year = @currentYear
                AND month_number = @currentMonth";

                    using (SqlCommand checkCommand = new SqlCommand(check2ndQuery, connection))
                    {
                        checkCommand.Parameters.AddWithValue("@add_num", student.AddNum);
                        checkCommand.Parameters.AddWithValue("@attendanceClass", attendanceClass);
                        checkCommand.Parameters.AddWithValue("@currentYear", currentYear);
                        checkCommand.Parameters.AddWithValue("@currentMonth", currentMonth);

                        object check2ndResult = await checkCommand.ExecuteScalarAsync();
                        secondMeetingRawValue = check2ndResult?.ToString() ?? "Null"; // Handle NULL values
                    }

                    // Column names cannot be SQL parameters, so they are spliced into the text;
                    // they are built from the day number alone.
                    string updateQuery = $@"
                            UPDATE std_register
                            SET {columnName} = @firstmeeting,
                            {columnName2nd} = @secondmeeting
                            WHERE add_num = @add_num
                            AND curr_class = @attendanceClass
                            AND year = @currentYear
                            AND month_number = @currentMonth";

                    using (SqlCommand checkCommand = new SqlCommand(updateQuery, connection))
                    {
                        // An X in the 1st column returned earlier, so this writes A there in every
                        // case. The 2nd column keeps an X and otherwise becomes A, overwriting any
                        // earlier mark.
                        checkCommand.Parameters.AddWithValue("@firstmeeting", firstMeetingRawValue == "X" ? "X" : "A");
                        checkCommand.Parameters.AddWithValue("@secondmeeting", secondMeetingRawValue == "X" ? "X" : "A");

                        checkCommand.Parameters.AddWithValue("@add_num", student.AddNum);
                        checkCommand.Parameters.AddWithValue("@attendanceClass", attendanceClass);
                        checkCommand.Parameters.AddWithValue("@currentYear", currentYear);
                        checkCommand.Parameters.AddWithValue("@currentMonth", currentMonth);

                        await checkCommand.ExecuteNonQueryAsync();
                    }
                }

                // Also shown when no student was selected, since the loop then does nothing.
                await DisplayAlert("Success", "Selected students marked as Absent for this day.", "OK");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"An error occurred: {ex.Message}", "OK");
        }
    }

    /// <summary>
    /// Works like the first handler but touches only today's 2nd-meeting column, for example
    /// [15_2nd] on the 15th, leaving the 1st-meeting mark as it is.
    /// </summary>
    private async void OnMarkSecondMeetingPresent(object sender, EventArgs e)
    {
        int currentDay = DateTime.Now.Day; // Get the current day of the month
        string attendanceClass = attendance_class;
        // Construct the column name for the 2nd meeting of the current day
        string columnName = $"[{currentDay}_2nd]";
        string connectionString = $"Server=school-db.example,1433;User Id=<db-user>;Password=<db-password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";

        try
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();

                // Loop through all students in the collection
                foreach (var student in StudentsCollectionView.ItemsSource.OfType<Student>().Where(s => s.IsPresent))
                {
                    string checkQuery = $@"
                SELECT {columnName}
                FROM std_register
                WHERE add_num = @add_num
                AND curr_class = @attendanceClass
                AND year = @currentYear
                AND month_number = @currentMonth";

                    using (SqlCommand checkCommand = new SqlCommand(checkQuery, connection))
                    {
                        checkCommand.Parameters.AddWithValue("@add_num", student.AddNum);
                        checkCommand.Parameters.AddWithValue("@attendanceClass", attendanceClass);
                        checkCommand.Parameters.AddWithValue("@currentYear", currentYear);
                        checkCommand.Parameters.AddWithValue("@currentMonth", currentMonth);

                        object checkResult = await checkCommand.ExecuteScalarAsync();
                        // Here the holiday test reads the 2nd-meeting column. An X there stops the
                        // loop, and students handled before it keep their new marks.
                        if (checkResult != null && checkResult.ToString() == "X")
                        {
                            await DisplayAlert("Holiday", "The day is marked as a holiday by the institute.", "OK");
                            return; // Stop marking other students
                        }
                    }


                    // Mark the student as absent
                    string updateQuery = $@"
                UPDATE std_register
                SET {columnName} = 'A'  -- Mark as absent
                WHERE add_num = @add_num
                AND curr_class = @attendanceClass
                AND year = @currentYear
                AND month_number = @currentMonth";

                    // The literal 'A' overwrites whatever mark the cell held for this student's
                    // row in the loaded month.
                    using (SqlCommand checkCommand = new SqlCommand(updateQuery, connection))
                    {
                        checkCommand.Parameters.AddWithValue("@add_num", student.AddNum);
                        checkCommand.Parameters.AddWithValue("@attendanceClass", attendanceClass);
                        checkCommand.Parameters.AddWithValue("@currentYear", currentYear);
                        checkCommand.Parameters.AddWithValue("@currentMonth", currentMonth);

                        await checkCommand.ExecuteNonQueryAsync();
                    }
                }

                await DisplayAlert("Success", "Selected students marked as Absent for the 2nd meeting.", "OK");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"An error occurred: {ex.Message}", "OK");

        }
    }

    // Method to load student data from the database
    private async Task LoadStudentsAsync()
    {
        // Runs two queries on one connection: first the newest year and month present for the
        // class, then that month's rows for the class ordered by add_num.
        string connectionString = $"Server=school-db.example,1433;User Id=<db-user>;Password=<db-password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";
        string attendanceClass = attendance_class;
        // This local shadows the currentYear field; the field is updated explicitly once the year
        // is read.
        string currentYear = string.Empty;
        int currentMonthNumber = 0; // Initialize to 0 or a valid default month


        try
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();

                // Determine the current year and month
                string yearMonthQuery = @"
                SELECT TOP 1 year, month_number 
                FROM std_register 
                WHERE curr_class = @attendanceClass 
                ORDER BY year DESC, month_number DESC";

                // TOP 1 with ORDER BY year DESC, month_number DESC picks the latest month: rows
                // for months 3 and 4 of the same year yield month 4.
                using (SqlCommand command = new SqlCommand(yearMonthQuery, connection))
                {
                    command.Parameters.AddWithValue("@attendanceClass", attendanceClass);
                    using (SqlDataReader reader = await command.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {

                            currentYear = reader["year"].ToString();
                            this.currentYear = currentYear; // Set global value
                            // If month_number does not parse, the local stays 0 and the field
                            // keeps its earlier value. The student query then matches month 0 and
                            // shows the 'No students found' alert unless such rows exist.
                            if (int.TryParse(reader["month_number"].ToString(), out int month))
                            {
                                currentMonthNumber = month;
                                currentMonth = currentMonthNumber; // Set global value
                            }
                        }
                        else
                        {
                            await DisplayAlert("Info", "No data found in std_register table.", "OK");
                            // With no rows for the class, the fields keep their earlier values and
                            // no list is assigned.
                            return;
                        }
                    }
                }

                // Query to fetch students based on class, year and month
                string query = @"
                SELECT add_num, name, father 
                FROM std_register 
                WHERE curr_class = @attendanceClass 
                AND year = @currentYear 
                AND month_number = @currentMonth 
                ORDER BY add_num";

                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    // Add parameters
                    command.Parameters.AddWithValue("@attendanceClass", attendanceClass);
                    command.Parameters.AddWithValue("@currentYear", currentYear);
                    command.Parameters.AddWithValue("@currentMonth", currentMonthNumber);

                    using (SqlDataReader reader = await command.ExecuteReaderAsync())
                    {
                        var studentsList = new List<Student>();

                        // Read data from the database and map it to the student model
                        while (await reader.ReadAsync())
                        {
                            // Every student starts with IsPresent false, so the handlers skip a
                            // student until its flag is set.
                            var student = new Student
                            {
                                AddNum = reader["add_num"].ToString(),
                                Name = reader["name"].ToString(),
                                Father = reader["father"].ToString(),

                                IsPresent = false
                            };
                            // Example: add_num A, name N and father F give "A: N / F".
                            student.DisplayText = $"{student.AddNum}: {student.Name} / {student.Father}";
                            studentsList.Add(student);
                        }
                        // Assign the list to the CollectionView
                        if (studentsList.Count > 0)
                        {
                            // On an empty result, ItemsSource is left as it was, so if it was
                            // never set, a later mark click meets a null source and shows the
                            // error alert.
                            StudentsCollectionView.ItemsSource = studentsList;
                        }
                        else
                        {
                            await DisplayAlert("Info", "No students found for the specified criteria.", "OK");
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"An error occurred: {ex.Message}\n{ex.StackTrace}", "OK");
        }
    }

    // Define a simple Student class

    public class Student
    {
        /// <summary>
        /// AddNum, together with the class, year and month, picks the student's register row in
        /// every update. IsPresent is the flag both handlers filter on. DisplayText is built once
        /// at load, and the class raises no change notifications.
        /// </summary>
        public string AddNum { get; set; } // Student ID
        public string Name { get; set; }    // Student Name
        public string Father { get; set; }
        public bool IsPresent { get; set; } // Present / Absent marking
        public string DisplayText { get; set; }

    }

}
