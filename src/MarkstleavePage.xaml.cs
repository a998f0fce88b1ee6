/*
 * Lets a teacher tick students of their class and record them as on leave ('L') in the
 * std_register table for today's first and second meetings. The constructor reads the school
 * pincode, the teacher number and the class from the GlobalData singleton. It then loads the
 * teacher photo, the school name and the student list. The student loader takes the register year
 * and month from the newest row for the class and stores them in fields. Both marking handlers use
 * those fields in their WHERE clauses, so marking depends on that load having finished. Each
 * handler opens one connection to the school's own database, named from the pincode, and updates
 * one register row per ticked student, stopping at the first holiday mark 'X'.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;

namespace pkteachers
{
    public partial class MarkstleavePage : ContentPage
    {
        /// <summary>
        /// Points at the shared directory database, which maps a pincode to a school name and local
        /// server details. Each school's register lives in a separate database named from its
        /// pincode plus _myschool, and that connection string is built inside each method that
        /// needs it.
        /// </summary>
        string connectionString = "Server=db.example,1433;User Id=<db-user>;Password=<db-password>;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";

        string pincode;
        string addressNumber;
        string local_server_ip;
        string local_password;
        string online_picture_path;
        string mynic;
        string connectionString1;
        string attendance_class;

        /// <summary>
        /// Set by LoadStudentsAsync from the newest register row. It stays 0 until then, so a
        /// handler that runs before the load finishes matches month_number 0.
        /// </summary>
        int currentMonth;
        /// <summary>
        /// Starts as the calendar year, but LoadStudentsAsync overwrites it with the register's
        /// latest year once students load.
        /// </summary>
        string currentYear;

        public MarkstleavePage()
        {
            // Set before anything else so the field holds a year even if the register query later
            // finds no row.
            currentYear = DateTime.Now.Year.ToString();
            InitializeComponent();
            var globalData = GlobalData.Instance;
            var companyNumber = globalData.Company;
            pincode = globalData.Pincode;
            addressNumber = globalData.AddressNumber;
            var withdrawal = globalData.Withdrawal;
            attendance_class = globalData.attendanceclass;
            // The loads run in this order. LoadSchoolName writes SchoolNameLabel after
            // LoadTeacherImage does, so an image error shown there is replaced when a school name
            // is found.
            LoadTeacherImage();
            LoadSchoolName();
            // Not awaited: the constructor returns while the student query runs. That method
            // reports its own errors through DisplayAlert rather than throwing them here.
            LoadStudentsAsync();
        }

        /// <summary>
        /// Finds the teacher row whose number equals addressNumber in the school database and shows
        /// its picture_path as a web image. The connection is opened synchronously on the calling
        /// thread, and any failure is written to SchoolNameLabel instead of being thrown.
        /// </summary>
        private void LoadTeacherImage()
        {
            try
            {
                // This local shadows the field of the same name, which is never assigned in this
                // class.
                var connectionString1 = $"Server=db.example,1433;User Id=<db-user>;Password=<db-password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";
                using (SqlConnection connection = new SqlConnection(connectionString1))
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
                                string webPath = reader["picture_path"].ToString();
                                if (webPath.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase))
                                {
                                    webPath = webPath.Replace(@"\\.\myschoolsplus_reports\", "https://images.example/pincode_images/" + pincode + "/");
                                }
                                // No physical file path, so just replace backslashes with forward slashes for the URL
                                webPath = webPath.Replace("\\", "/");
                                // new Uri throws for a value that is not an absolute address, such
                                // as a path without the share prefix. The general catch below then
                                // shows that message in the label.
                                DynamicImage.Source = ImageSource.FromUri(new Uri(webPath));
                            }
                            else
                            {
                                // The school-name label also serves as the status line for this
                                // page's load errors.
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
        /// Reads the school name for the pincode from the directory database. If no row matches,
        /// the label keeps whatever text it already had.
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
                                string fullSchoolName = reader["SCHOOL_NAME"].ToString();
                                SchoolNameLabel.Text = fullSchoolName;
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
        /// Copies the server_ip and password columns for the pincode into fields. With no matching
        /// row, both fields keep their earlier values, which are null after construction.
        /// </summary>
        void check_for_local_server()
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
                SchoolNameLabel.Text = "SQL Error: " + sqlEx.Message;
            }
            catch (Exception ex)
            {
                SchoolNameLabel.Text = "Error: " + ex.Message;
            }
        }
        /// <summary>
        /// Whatever its name says, this writes 'L' into both of today's meeting columns for every
        /// ticked student. For each student it reads the first-meeting cell, then the second, then
        /// updates both in one statement, all on one open connection.
        /// </summary>
        private async void OnMarkFirstMeetingPresent(object sender, EventArgs e)
        {
            int currentDay = DateTime.Now.Day;
            var attendanceClass = attendance_class;
            // Columns are named by day of month and meeting; on the 7th they are [7_1st] and
            // [7_2nd]. The day comes from the device clock, while the year and month come from the
            // loaded register fields.
            string columnName = $"[{currentDay}_1st]";
            string columnName2nd=$"[{currentDay}_2nd]";
            string firstMeetingRawValue = "";
            string secondMeetingRawValue = "";
            var connectionString1 = $"Server=db.example,1433;User Id=<db-user>;Password=<db-password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";
            try
            {
                using (var connection = new SqlConnection(connectionString1))
                {
                    await connection.OpenAsync();
                    // ItemsSource stays null until a non-empty student list is loaded. OfType then
                    // throws ArgumentNullException, which ends in the error alert below.
                    foreach (var student in StudentsCollectionView.ItemsSource.OfType<Student>().Where(s => s.IsPresent))
                    {
                        // Check for holiday ('X') first.

                        string checkQuery = $@"
                SELECT {columnName}
                FROM std_register
                WHERE add_num = @add_num
                AND curr_class = @attendanceClass
                AND year = @currentYear
                AND month_number = @currentMonth";

                        using (var checkCommand = new SqlCommand(checkQuery, connection))
                        {
                            checkCommand.Parameters.AddWithValue("@add_num", student.AddNum);
                            checkCommand.Parameters.AddWithValue("@attendanceClass", attendanceClass);
                            checkCommand.Parameters.AddWithValue("@currentYear", currentYear);
                            checkCommand.Parameters.AddWithValue("@currentMonth", currentMonth);

                            // ExecuteScalarAsync returns the first column of the first matching
                            // row, or null when no row matches.
                            var firstrawValue = await checkCommand.ExecuteScalarAsync();
                            // Store the raw value.
                            firstMeetingRawValue = firstrawValue?.ToString() ?? "Null";
                            // A holiday in the first meeting ends the whole run. Students earlier
                            // in the loop are already written and later ones are not, and no
                            // success alert is shown.
                            if (firstrawValue != null && firstrawValue.ToString() == "X")
                            {
                                await DisplayAlert("Holiday", "The day is marked as a holiday by the institute.", "OK");
                                return;
                            }
                        }
                        checkQuery = $@"
                SELECT {columnName2nd}
                FROM std_register
                WHERE add_num = @add_num
                AND curr_class = @attendanceClass
                AND year = @currentYear
                AND month_number = @currentMonth";

                        using (var checkCommand = new SqlCommand(checkQuery, connection))
                        {
                            checkCommand.Parameters.AddWithValue("@add_num", student.AddNum);
                            checkCommand.Parameters.AddWithValue("@attendanceClass", attendanceClass);
                            checkCommand.Parameters.AddWithValue("@currentYear", currentYear);
                            checkCommand.Parameters.AddWithValue("@currentMonth", currentMonth);

                            var secondrawValue = await checkCommand.ExecuteScalarAsync();
                            // Store the raw value.
                            secondMeetingRawValue = secondrawValue?.ToString() ?? "Null";
                        }
                            string updateQuery = $@"
                            UPDATE std_register
                            SET {columnName} = @firstmeeting,
                            {columnName2nd} = @secondmeeting
                            WHERE add_num = @add_num
                            AND curr_class = @attendanceClass
                            AND year = @currentYear
                            AND month_number = @currentMonth";


                        using (var checkCommand = new SqlCommand(updateQuery, connection))
                        {
                            // Preserve the value if it's "X"; otherwise, mark the student as on leave.
                            checkCommand.Parameters.AddWithValue("@firstmeeting", firstMeetingRawValue == "X" ? "X" : "L");
                            // An X in the first meeting returns earlier, so the first value here
                            // always becomes 'L'. Only the second cell can keep an existing X. A
                            // missing row reads as "Null" and a NULL cell as an empty string, and
                            // both are replaced with 'L'.
                            checkCommand.Parameters.AddWithValue("@secondmeeting", secondMeetingRawValue == "X" ? "X" : "L");

                            checkCommand.Parameters.AddWithValue("@add_num", student.AddNum);
                            checkCommand.Parameters.AddWithValue("@attendanceClass", attendanceClass);
                            checkCommand.Parameters.AddWithValue("@currentYear", currentYear);
                            checkCommand.Parameters.AddWithValue("@currentMonth", currentMonth);
                            // The update matches every row for that student, class, year and
                            // month. If none exists, it changes nothing and raises no error, so
                            // the success alert still appears.
                            await checkCommand.ExecuteNonQueryAsync();
                        }
                    }
                    await DisplayAlert("Success", "Selected students marked as Leave for this day.", "OK");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "An error occurred: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// Marks only today's second-meeting column as 'L' for each ticked student. It uses the
        /// same holiday check and early return as the first-meeting handler, and it never touches
        /// the first-meeting column.
        /// </summary>
        private async void OnMarkSecondMeetingPresent(object sender, EventArgs e)
        {
            int currentDay = DateTime.Now.Day;
            var attendanceClass = attendance_class;
            string columnName = $"[{currentDay}_2nd]";

            var connectionString1 = $"Server=db.example,1433;User Id=<db-user>;Password=<db-password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";
            try
            {
                using (var connection = new SqlConnection(connectionString1))
                {
                    await connection.OpenAsync();
                    foreach (var student in StudentsCollectionView.ItemsSource.OfType<Student>().Where(s => s.IsPresent))
                    {
                        // Check for holiday ('X') first.
                        string checkQuery = $@"
                SELECT {columnName}
                FROM std_register
                WHERE add_num = @add_num
                AND curr_class = @attendanceClass
                AND year = @currentYear
                AND month_number = @currentMonth";
                        using (var checkCommand = new SqlCommand(checkQuery, connection))
                        {
                            checkCommand.Parameters.AddWithValue("@add_num", student.AddNum);
                            checkCommand.Parameters.AddWithValue("@attendanceClass", attendanceClass);
                            checkCommand.Parameters.AddWithValue("@currentYear", currentYear);
                            checkCommand.Parameters.AddWithValue("@currentMonth", currentMonth);

                            var rawValue = await checkCommand.ExecuteScalarAsync();
                            if (rawValue != null && rawValue.ToString() == "X")
                            {
                                await DisplayAlert("Holiday", "The day is marked as a holiday by the institute.", "OK");
                                return;
                            }
                        }
                        // Here the value is a literal in the SQL text rather than a parameter. The
                        // -- comment runs only to the end of its own line, so the WHERE lines
                        // below still apply.
                        string updateQuery = $@"
                UPDATE std_register
                SET {columnName} = 'L'  -- Mark as absent
                WHERE add_num = @add_num
                AND curr_class = @attendanceClass
                AND year = @currentYear
                AND month_number = @currentMonth";

                        using (var checkCommand = new SqlCommand(updateQuery, connection))
                        {
                            checkCommand.Parameters.AddWithValue("@add_num", student.AddNum);
                            checkCommand.Parameters.AddWithValue("@attendanceClass", attendanceClass);
                            checkCommand.Parameters.AddWithValue("@currentYear", currentYear);
                            checkCommand.Parameters.AddWithValue("@currentMonth", currentMonth);
                            await checkCommand.ExecuteNonQueryAsync();
                        }
                    }
                    await DisplayAlert("Success", "Selected students marked as on Leave for the 2nd meeting.", "OK");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "An error occurred: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// One register row as shown in the list. IsPresent is the tick state that both marking
        /// handlers filter on, and it starts false for every loaded student.
        /// </summary>
        public class Student
        {
            public string AddNum { get; set; }
            public string Name { get; set; }
            public string Father { get; set; }
            public bool IsPresent { get; set; } // For CheckBox binding
            public string DisplayText { get; set; } // For displaying name/father
        }
        /// <summary>
        /// Finds the newest year and month recorded for the class and stores them in the page
        /// fields. It then lists that month's students ordered by add_num and binds them to the
        /// collection view.
        /// </summary>
        private async Task LoadStudentsAsync()
        {
            var connectionString1 = $"Server=db.example,1433;User Id=<db-user>;Password=<db-password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";
            var attendanceClass = attendance_class;
            // These locals shadow the fields of the same name, and the fields are assigned
            // explicitly below.
            var currentYear = string.Empty;
            var currentMonthNumber = 0;
            try
            {
                using (var connection = new SqlConnection(connectionString1))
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
                        command.Parameters.AddWithValue("@attendanceClass", attendanceClass);

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                currentYear = reader["year"].ToString();
                                this.currentYear = currentYear;

                                // If month_number does not parse as an int, the local month stays
                                // 0 and is used in the student query. The field currentMonth then
                                // keeps its previous value, which is 0 on first load.
                                if (int.TryParse(reader["month_number"].ToString(), out int monthNumber))
                                {
                                    currentMonthNumber = monthNumber;
                                    currentMonth = currentMonthNumber;
                                }
                            }
                            else
                            {
                                await DisplayAlert("Info", "No data found in std_register table.", "OK");
                                // Returning here leaves ItemsSource unset, so both marking
                                // handlers end in their error alert.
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
                        command.Parameters.AddWithValue("@attendanceClass", attendanceClass);
                        command.Parameters.AddWithValue("@currentYear", currentYear);
                        command.Parameters.AddWithValue("@currentMonth", currentMonthNumber);

                        using (var reader = await command.ExecuteReaderAsync())
                        {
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
                                // For example, add_num 12, name Ali and father Khan give "12: Ali
                                // / Khan".
                                student.DisplayText = $"{student.AddNum}: {student.Name} / {student.Father}";
                                studentsList.Add(student);
                            }

                            // An empty result leaves the previous ItemsSource in place, which is
                            // null on the first load.
                            if (studentsList.Count > 0)
                            {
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
                // Unlike the handlers' alerts, this one appends the stack trace to the message.
                await DisplayAlert("Error", "An error occurred: " + ex.Message + "\n" + ex.StackTrace, "OK");
            }
        }

    }
}
