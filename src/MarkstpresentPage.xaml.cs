/*
 * Lets a teacher tick students of the class held in GlobalData and write an attendance code into
 * today's cells of the school's register. The constructor reads the pincode, address number and
 * class from GlobalData, fills the header with the teacher's picture and the school name, and
 * starts LoadStudentsAsync. LoadStudentsAsync finds the class's latest year and month in
 * std_register and lists that month's rows as students. The two button handlers walk the ticked
 * students. For each one they use ReadRegisterCellAsync and AddRowParameters to read and update
 * that student's row for the stored year and month, in the column named from today's day number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Maui.Controls;
using Student = pkteachers.MarkstabsentPage.Student;

namespace pkteachers
{
    /// <summary>
    /// Marks the ticked students of the chosen class with this page's attendance code, for the
    /// whole of today or for today's 2nd meeting. It opens from "Mark Present" and writes 'P'.
    /// MarkstsickPage derives from it and writes 'S'; the two differ only in the code and the
    /// word that goes into the title, the buttons and the messages.
    /// </summary>
    public partial class MarkstpresentPage : ContentPage
    {
        /// <summary>
        /// Connection to the directory database, which maps a pincode to a school name; only
        /// LoadSchoolName uses it.
        /// </summary>
        string connectionString = "Server=db.example,1433;User Id=<db-user>;Password=<db-password>;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";

        /// <summary>
        /// The attendance code written into register cells, given by the derived page or the public
        /// constructor.
        /// </summary>
        readonly string code;
        /// <summary>
        /// The word put into the title, button texts and success messages, e.g. "Present" gives
        /// "Mark Full Day Present".
        /// </summary>
        readonly string word;

        /// <summary>
        /// Copied from GlobalData once in the constructor, so later changes to GlobalData do not
        /// reach an open page.
        /// </summary>
        string pincode;
        string addressNumber;
        string attendance_class;

        // Set by LoadStudentsAsync to the latest year and month of the class in std_register;
        // both handlers match the register row on them.
        int currentMonth;
        /// <summary>
        /// Starts as the calendar year so it has a value before loading; LoadStudentsAsync replaces
        /// it. If no register row is found, it keeps that value and currentMonth stays 0.
        /// </summary>
        string currentYear;

        public MarkstpresentPage() : this("P", "Present")
        {
        }

        /// <summary>
        /// Derived pages pass their own code and word here, e.g. MarkstsickPage passes "S" and
        /// "Sick". The fields are set before InitializeComponent and before any text is built from
        /// them.
        /// </summary>
        protected MarkstpresentPage(string code, string word)
        {
            this.code = code;
            this.word = word;
            currentYear = DateTime.Now.Year.ToString();
            InitializeComponent();
            Title = $"Mark {word}";
            FullDayButton.Text = $"Mark Full Day {word}";
            HalfDayButton.Text = $"Mark Half day {word}";

            var globalData = GlobalData.Instance;
            pincode = globalData.Pincode;
            addressNumber = globalData.AddressNumber;
            attendance_class = globalData.attendanceclass;
            // LoadTeacherImage reports its errors in SchoolNameLabel, and LoadSchoolName runs
            // after it, so a school name that is found overwrites such a message.
            LoadTeacherImage();
            LoadSchoolName();
            // The task is started and not awaited, so the constructor returns before the students
            // are listed. Until the load finishes, currentMonth is 0 and the list has no items.
            LoadStudentsAsync();
        }

        /// <summary>
        /// Builds the per-school database name from the pincode, so each school has its own
        /// register and teacher tables.
        /// </summary>
        string SchoolConnectionString =>
            $"Server=db.example,1433;User Id=<db-user>;Password=<db-password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";

        private void LoadTeacherImage()
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(SchoolConnectionString))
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
                                // picture_path holds a file path, which is turned into a web
                                // address for the image control.
                                string webPath = reader["picture_path"].ToString();
                                // Only a path that starts with the local share form gets its known
                                // reports-share prefix swapped for the image host's folder of this
                                // pincode. A picture under that share, "<prefix>t1.jpg", becomes
                                // the host folder plus the pincode plus "/t1.jpg".
                                if (webPath.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase))
                                {
                                    webPath = webPath.Replace(@"\\.\myschoolsplus_reports\", "https://images.example/pincode_images/" + pincode + "/");
                                }
                                // Any backslashes left over become forward slashes. If the result
                                // is still not an absolute address, the Uri constructor throws,
                                // and the general catch shows the error in SchoolNameLabel.
                                webPath = webPath.Replace("\\", "/");
                                DynamicImage.Source = ImageSource.FromUri(new Uri(webPath));
                            }
                            else
                            {
                                // The teacher picture and school name share this label for status
                                // text, since there is no separate error display.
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

        private void LoadSchoolName()
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    // TOP 1 takes one row if the pincode appears more than once. If no row is
                    // found, the label is left unchanged.
                    string query = "SELECT TOP 1 SCHOOL_NAME FROM pincode WHERE Pincode = @Pincode";

                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@Pincode", pincode);

                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                SchoolNameLabel.Text = reader["SCHOOL_NAME"].ToString();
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
        /// Writes the code into today's 1st and 2nd meeting of each ticked student. An 'X' (holiday)
        /// in the 1st meeting stops the marking there with the holiday message, as on the sibling pages;
        /// an 'X' in the 2nd meeting is kept.
        /// </summary>
        private async void OnMarkFullDay(object sender, EventArgs e)
        {
            // Only the day comes from the clock; the year and month come from the loaded register.
            // So on the 7th the columns are [7_1st] and [7_2nd] of the latest loaded month's row,
            // even if that row is for another month.
            int currentDay = DateTime.Now.Day;
            string columnName = $"[{currentDay}_1st]";
            string columnName2nd = $"[{currentDay}_2nd]";
            try
            {
                using (var connection = new SqlConnection(SchoolConnectionString))
                {
                    await connection.OpenAsync();
                    // Only rows whose check box set IsPresent are marked. If no students were
                    // listed, ItemsSource is null, OfType throws, and the catch shows it as an
                    // error.
                    foreach (var student in StudentsCollectionView.ItemsSource.OfType<Student>().Where(s => s.IsPresent))
                    {
                        // Check for holiday ('X') first.
                        var firstRawValue = await ReadRegisterCellAsync(connection, columnName, student);
                        // ExecuteScalarAsync gives null when the student has no row and DBNull for
                        // an empty cell. DBNull turns into an empty string, so only a cell holding
                        // exactly "X" counts as a holiday.
                        if (firstRawValue != null && firstRawValue.ToString() == "X")
                        {
                            await DisplayAlert("Holiday", "The day is marked as a holiday by the institute.", "OK");
                            // Students earlier in the list have already been written. Later ones
                            // are not touched, and no success message is shown.
                            return;
                        }
                        var secondRawValue = await ReadRegisterCellAsync(connection, columnName2nd, student);

                        // The column names come only from the day number and a fixed suffix, so
                        // nothing user-typed goes into the SQL text.
                        string updateQuery = $@"
                UPDATE std_register
                SET {columnName} = @firstmeeting,
                {columnName2nd} = @secondmeeting
                WHERE add_num = @add_num
                AND curr_class = @attendanceClass
                AND year = @currentYear
                AND month_number = @currentMonth";

                        using (var command = new SqlCommand(updateQuery, connection))
                        {
                            command.Parameters.AddWithValue("@firstmeeting", code);
                            // A 2nd meeting already marked "X" keeps its "X" while the 1st meeting
                            // gets the code. For example, code "P" with a 2nd cell of "X" writes P
                            // into 1st and X into 2nd.
                            command.Parameters.AddWithValue("@secondmeeting", secondRawValue?.ToString() == "X" ? "X" : code);
                            AddRowParameters(command, student);
                            // An update that matches no row changes nothing and raises no error. A
                            // student without a row for the loaded month is skipped silently.
                            await command.ExecuteNonQueryAsync();
                        }
                    }
                    // This is shown even when no student was ticked, since the loop then simply
                    // runs zero times.
                    await DisplayAlert("Success", $"Selected students marked as {word} for this day.", "OK");
                }
            }
            catch (Exception ex)
            {
                // An exception part-way through leaves earlier students written and later ones
                // not.
                await DisplayAlert("Error", "An error occurred: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// Writes the code into today's 2nd meeting of each ticked student. An 'X' (holiday) there
        /// stops the marking with the "Holiday" message.
        /// </summary>
        private async void OnMarkHalfDay(object sender, EventArgs e)
        {
            int currentDay = DateTime.Now.Day;
            // Only the 2nd meeting is written; the 1st meeting cell of the same day is left as it
            // was.
            string columnName = $"[{currentDay}_2nd]";
            try
            {
                using (var connection = new SqlConnection(SchoolConnectionString))
                {
                    await connection.OpenAsync();
                    foreach (var student in StudentsCollectionView.ItemsSource.OfType<Student>().Where(s => s.IsPresent))
                    {
                        // Check for holiday ('X') first.
                        var rawValue = await ReadRegisterCellAsync(connection, columnName, student);
                        // A holiday in the 2nd meeting stops the loop, even though a full-day
                        // marking on another student would have kept that "X".
                        if (rawValue != null && rawValue.ToString() == "X")
                        {
                            await DisplayAlert("Holiday", "The day is marked as a holiday by the institute.", "OK");
                            return;
                        }

                        string updateQuery = $@"
                UPDATE std_register
                SET {columnName} = @code
                WHERE add_num = @add_num
                AND curr_class = @attendanceClass
                AND year = @currentYear
                AND month_number = @currentMonth";

                        using (var command = new SqlCommand(updateQuery, connection))
                        {
                            command.Parameters.AddWithValue("@code", code);
                            AddRowParameters(command, student);
                            await command.ExecuteNonQueryAsync();
                        }
                    }
                    // As with the full day, students already written before a failure or a holiday
                    // stay written.
                    await DisplayAlert("Success", $"Selected students marked as {word} for the 2nd meeting.", "OK");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "An error occurred: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// Reads one day column of the student's register row for the loaded year and month; null
        /// when there is no such row.
        /// </summary>
        private async Task<object> ReadRegisterCellAsync(SqlConnection connection, string columnName, Student student)
        {
            // The column name goes into the SQL text because a column cannot be a parameter. The
            // row filter uses the same four parameters as the updates, so the read and the write
            // hit the same row.
            string checkQuery = $@"
                SELECT {columnName}
                FROM std_register
                WHERE add_num = @add_num
                AND curr_class = @attendanceClass
                AND year = @currentYear
                AND month_number = @currentMonth";

            using (var command = new SqlCommand(checkQuery, connection))
            {
                AddRowParameters(command, student);
                // Returns the first column of the first matching row, so if several rows match the
                // filter only one value is checked.
                return await command.ExecuteScalarAsync();
            }
        }

        /// <summary>
        /// The parameter names must match the placeholders in all three register queries.
        /// AddWithValue infers the types: the year is sent as a string and the month as an int.
        /// </summary>
        private void AddRowParameters(SqlCommand command, Student student)
        {
            command.Parameters.AddWithValue("@add_num", student.AddNum);
            command.Parameters.AddWithValue("@attendanceClass", attendance_class);
            command.Parameters.AddWithValue("@currentYear", currentYear);
            command.Parameters.AddWithValue("@currentMonth", currentMonth);
        }

        private async Task LoadStudentsAsync()
        {
            try
            {
                using (var connection = new SqlConnection(SchoolConnectionString))
                {
                    await connection.OpenAsync();

                    // Fetch latest year and month from std_register
                    string query = @"
                SELECT TOP 1 year, month_number 
                FROM std_register 
                WHERE curr_class = @attendanceClass 
                ORDER BY year DESC, month_number DESC";

                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@attendanceClass", attendance_class);

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                currentYear = reader["year"].ToString();
                                // If the month is not a whole number, currentMonth keeps its
                                // earlier value, 0 after construction, and the student query below
                                // then matches month 0.
                                if (int.TryParse(reader["month_number"].ToString(), out int monthNumber))
                                {
                                    currentMonth = monthNumber;
                                }
                            }
                            else
                            {
                                await DisplayAlert("Info", "No data found in std_register table.", "OK");
                                // Leaves ItemsSource unset, so the mark handlers later find no
                                // list.
                                return;
                            }
                        }
                    }

                    // Query to fetch students
                    query = @"
                SELECT add_num, name, father 
                FROM std_register 
                WHERE curr_class = @attendanceClass 
                AND year = @currentYear 
                AND month_number = @currentMonth 
                ORDER BY add_num";

                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@attendanceClass", attendance_class);
                        command.Parameters.AddWithValue("@currentYear", currentYear);
                        command.Parameters.AddWithValue("@currentMonth", currentMonth);

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            // Rows are ordered by add_num in the query, so the list shows
                            // admission numbers in that order.
                            var studentsList = new List<Student>();

                            while (await reader.ReadAsync())
                            {
                                var student = new Student
                                {
                                    AddNum = reader["add_num"].ToString(),
                                    Name = reader["name"].ToString(),
                                    Father = reader["father"].ToString(),
                                    IsPresent = false // Default to no marking
                                };
                                // For add_num 12, name A and father B, the row text is "12: A /
                                // B".
                                student.DisplayText = $"{student.AddNum}: {student.Name} / {student.Father}";
                                studentsList.Add(student);
                            }

                            if (studentsList.Count > 0)
                            {
                                // Assigned only when there are rows, so an empty result leaves any
                                // earlier list and the null check paths unchanged.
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
                // The stack trace is added to the alert text, so the user sees where the failure
                // happened.
                await DisplayAlert("Error", "An error occurred: " + ex.Message + "\n" + ex.StackTrace, "OK");
            }
        }
    }
}
