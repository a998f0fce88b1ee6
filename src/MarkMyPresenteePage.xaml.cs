/*
 * Shows one teacher's profile and today's attendance entries, and lets the teacher record arrival
 * and departure times. The pincode and address number come from GlobalData, and the page looks up
 * the school and the teacher in a shared directory database and a per-school database. The
 * constructor calls LoadSchoolName, then get_teacher_data. get_teacher_data first calls
 * check_for_local_server and LoadTeacherImage, which fill local_server_ip, local_password and
 * online_picture_path. Only then does it read the teacher row and set mynic, which
 * populate_register_data and both button handlers use to find the teacher's staff_register row.
 */
using Microsoft.Data.SqlClient;
using System.Net.Http;

namespace pkteachers;

public partial class MarkMyPresenteePage : ContentPage
{
    private string pincode;
    private string addressNumber;
    /// <summary>
    /// Filled by check_for_local_server from the pincode table. It stays null if no row matches or
    /// the lookup fails, and the register connection strings then get an empty server name.
    /// </summary>
    private string local_server_ip;
    private string local_password;
    private string online_picture_path;
    /// <summary>
    /// Taken from the teacher_accounts row in get_teacher_data. It is the key that
    /// populate_register_data and both click handlers use to pick the teacher's register row, so
    /// none of them can match a row before that read succeeds.
    /// </summary>
    private string mynic;
    /// <summary>
    /// Built inside get_teacher_data from the pincode, so each school's data is read from a
    /// database named "&lt;pincode&gt;_myschool".
    /// </summary>
    private string connectionString1 ;
    /// <summary>
    /// Points to the shared directory database, which holds the pincode and
    /// pincode_teacher_accounts tables. LoadSchoolName, LoadTeacherImage and check_for_local_server
    /// all use it.
    /// </summary>
    private string connectionString = "Server=schoolportal.example,1433;User Id=app_user;Password=<DB_PASSWORD>;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";
    /// <summary>
    /// Runs every lookup synchronously while the page is being built, so slow database calls hold
    /// up the page's construction.
    /// </summary>
    public MarkMyPresenteePage()
    {
        InitializeComponent();
        var globalData = GlobalData.Instance;

        string company = globalData.Company;
        pincode = globalData.Pincode;
        addressNumber = globalData.AddressNumber;
        string withdrawalType = globalData.Withdrawal;

        // 🌐 Set dynamic GIF source
        string url = $"https://schoolportal.example/pincode_images/{pincode}/{pincode}.gif?timestamp={DateTime.Now.Ticks}";
        // The Ticks value in the query string makes each page load request a different URL, so a
        // cached copy of the pincode image is not reused.
        DynamicImage.Source = ImageSource.FromUri(new Uri(url));

        // The school name is loaded before get_teacher_data runs, so any error that
        // get_teacher_data reports replaces the name in SchoolNameLabel.
        LoadSchoolName();
        get_teacher_data();
    }
    /// <summary>
    /// Reads the first SCHOOL_NAME row matching the pincode. If no row matches, the label keeps its
    /// XAML default.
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
            // Every method on this page reports failures in SchoolNameLabel, so the last failing
            // step decides what the label shows.
            SchoolNameLabel.Text = "SQL Error: " + ex.Message;
        }
        catch (Exception ex)
        {
            SchoolNameLabel.Text = "Error: " + ex.Message;
        }
    }
    /// <summary>
    /// Order matters here: check_for_local_server must set local_server_ip and local_password, and
    /// LoadTeacherImage must set online_picture_path, before the teacher row is read and
    /// populate_register_data runs.
    /// </summary>
    private void get_teacher_data()
    {
        check_for_local_server();

        LoadTeacherImage();
        
            try
            {
                string password = local_password;
                string ip_address = local_server_ip;

                // Adjust connection string as per actual DB
                connectionString1= $"Server=schoolportal.example,1433;User Id=app_user;Password=<DB_PASSWORD>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";
            // The teacher row comes from the per-school database in connectionString1, not from
            // the shared directory database.
            using (SqlConnection connection = new SqlConnection(connectionString1))
            {
                connection.Open();

                string query = @"
                SELECT TOP 1
                    number,
                    name,
                    father,
                    address,
                    designation,
                    picture_path,nic
                FROM teacher_accounts
                WHERE number = @Number";

                using (SqlCommand cmd = new SqlCommand(query, connection))
                {
                    // addressNumber is matched against the teacher_accounts number column, the
                    // same value LoadTeacherImage uses for pincode_teacher_accounts.
                    cmd.Parameters.AddWithValue("@Number", addressNumber);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Read values
                            NameLabel.Text = reader["name"].ToString();
                            FatherLabel.Text = reader["father"].ToString();
                            AddressLabel.Text = reader["address"].ToString();
                            DesignationLabel.Text = reader["designation"].ToString();
                            // The picture comes from online_picture_path, not from the
                            // picture_path column selected here. When the directory lookup found
                            // nothing, TryCreate fails on null and the image is left unchanged.
                            if (Uri.TryCreate(online_picture_path, UriKind.Absolute, out Uri pictureUri))
                            {
                                CircularImage.Source = ImageSource.FromUri(pictureUri);
                            }
                            // Copied into GlobalData so that other pages can use the NIC.
                            mynic = reader["nic"].ToString();
                            GlobalData globalData = GlobalData.Instance;

                            // Store nic   globally
                            globalData.nic = mynic;
                            // Called only when a teacher row was found, because the register query
                            // needs mynic. Without a match, the attendance labels keep their XAML
                            // defaults.
                            populate_register_data();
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
    /// Reads the teacher's picture_path from the directory by pincode and number. It runs before
    /// the teacher query because that query reads online_picture_path.
    /// </summary>
    private void LoadTeacherImage()
    {
        try
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                string query = "SELECT TOP 1 picture_path FROM pincode_teacher_accounts WHERE Pincode = @Pincode and number=@number";
                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@Pincode", pincode);
                    command.Parameters.AddWithValue("@number", addressNumber);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                           online_picture_path = reader["picture_path"].ToString();
                            if (online_picture_path.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                            {
                                online_picture_path = online_picture_path.Replace("http://", "https://", StringComparison.OrdinalIgnoreCase);
                            }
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
    /// Looks up which server holds the school's register database and the password for it. Both
    /// handlers and populate_register_data build their connection strings from the two fields this
    /// fills.
    /// </summary>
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
                            // ToString on a NULL column yields an empty string, so a directory row
                            // with NULLs sets both fields to "", not null.
                            local_server_ip= reader["server_ip"].ToString();
                            local_password= reader["password"].ToString();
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
    /// Connects to the school's own server, not to the directory, and shows today's four register
    /// cells from the teacher's row with the highest serial.
    /// </summary>
    private void populate_register_data()
    {
        try
        {
            string ip_address = local_server_ip;
           
            string db_name = "myschool";
            string userId = "sa";
            string password = local_password;

            // This local connection string shadows the connectionString field, which is left
            // pointing at the directory database.
            string connectionString = $"Server={ip_address};Database={db_name};User Id={userId};Password={password};Encrypt=True;TrustServerCertificate=True;";

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                // Query to get the row with highest serial for the given nic
                string query = @"
              SELECT TOP 1 *
              FROM staff_register
              WHERE nic = @Nic
              ORDER BY serial DESC";

                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@Nic", mynic);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // If the NIC has no register row, the attendance labels keep their XAML
                        // defaults.
                        if (reader.Read())
                        {
                            // Build column names for today’s day
                            int today = DateTime.Now.Day;
                            // Column names are built from the day of the month. On day 7, for
                            // example, they are 7_1st, 7_2nd, 7_arrival and 7_departure. Indexing
                            // the reader by name needs no square brackets.
                            string firstCol = $"{today}_1st";
                            string secondCol = $"{today}_2nd";
                            string arrivalCol = $"{today}_arrival";
                            string departureCol = $"{today}_departure";

                            // Fetch values and assign to labels
                            FirstMtgLabel.Text = reader[firstCol] is DBNull ? "N" : reader[firstCol].ToString();
                            // Each NULL cell is shown as "N". A missing column, such as 31_1st in
                            // a table without it, throws IndexOutOfRangeException, and the general
                            // catch reports it.
                            SecondMtgLabel.Text = reader[secondCol] is DBNull ? "N" : reader[secondCol].ToString();
                            ArrivalTimeLabel.Text = reader[arrivalCol] is DBNull ? "N" : reader[arrivalCol].ToString();
                            DepartureTimeLabel.Text = reader[departureCol] is DBNull ? "N" : reader[departureCol].ToString();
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
    /// Checks, in order, that today's 1st cell is not 'X' and that today's arrival cell is empty,
    /// then writes 'P' and the current time into the latest-serial row for mynic.
    /// </summary>
    private async void OnMarkMyArrivalClicked(object sender, EventArgs e)
    {
        try
        {
            // Use values from globalData
            string ip_address = local_server_ip;
            string db_name = "myschool";
            string userId = "sa";
            string password = local_password;
            // Built the same way as in populate_register_data, so this handler relies on
            // check_for_local_server having filled local_server_ip and local_password.
            string connectionString = $"Server={ip_address};Database={db_name};User Id={userId};Password={password};Encrypt=True;TrustServerCertificate=True;";

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                // Prepare dynamic column names
                int today = DateTime.Now.Day;
                // Square brackets are needed because these names begin with a digit and are placed
                // straight into the SQL text. Only the day number, from 1 to 31, varies.
                string firstCol = $"[{today}_1st]";
                string arrivalCol = $"[{today}_arrival]";

                // Step 1: Check if today is a holiday (1st column = 'X')
                string checkHolidayQuery = $@"
            SELECT {firstCol}
            FROM staff_register
            WHERE nic = @Nic AND serial = (
                SELECT TOP 1 serial
                FROM staff_register
                WHERE nic = @Nic
                ORDER BY serial DESC
            )";

                using (SqlCommand checkHolidayCommand = new SqlCommand(checkHolidayQuery, connection))
                {
                    checkHolidayCommand.Parameters.AddWithValue("@Nic", mynic);
                    // ExecuteScalar returns null when no row matches, so a missing register row
                    // passes this check and is reported by Step 2 instead.
                    object holidayResult = checkHolidayCommand.ExecuteScalar();

                    if (holidayResult != null && holidayResult.ToString() == "X")
                    {
                        await DisplayAlert("Holiday Alert", "Today is a holiday, arrival marking is not allowed.", "OK");
                        return;
                    }
                }

                // Step 2: Check if arrival already marked
                string checkArrivalQuery = $@"
            SELECT {arrivalCol}
            FROM staff_register
            WHERE nic = @Nic AND serial = (
                SELECT TOP 1 serial
                FROM staff_register
                WHERE nic = @Nic
                ORDER BY serial DESC
            )";

                using (SqlCommand checkArrivalCommand = new SqlCommand(checkArrivalQuery, connection))
                {
                    checkArrivalCommand.Parameters.AddWithValue("@Nic", mynic);
                    object currentArrivalTime = checkArrivalCommand.ExecuteScalar();

                    // null means the subquery found no row for this NIC. DBNull means the row
                    // exists but arrival is unset.
                    if (currentArrivalTime == null)
                    {
                        await DisplayAlert("Error", "No record found for the provided NIC.", "OK");
                        return;
                    }
                    // An empty string counts as unmarked, the same as NULL. Any other stored value
                    // blocks a second mark.
                    if (currentArrivalTime != DBNull.Value && !string.IsNullOrEmpty(currentArrivalTime.ToString()))
                    {
                        await DisplayAlert("Alert", "Arrival already marked. Update not allowed.", "OK");
                        return;
                    }

                    // Step 3: Update both 1st meeting and arrival
                    DateTime currentTime = DateTime.Now;

                    // The subquery narrows the update to the row with the highest serial for this
                    // NIC. All rows sharing that serial are updated, and rowsAffected counts them.
                    string updateQuery = $@"
                    UPDATE staff_register
                    SET {firstCol} = 'P', {arrivalCol} = @CurrentTime
                    WHERE nic = @Nic AND serial = (
                        SELECT TOP 1 serial
                        FROM staff_register
                        WHERE nic = @Nic
                        ORDER BY serial DESC
                    )";

                    using (SqlCommand updateCommand = new SqlCommand(updateQuery, connection))
                    {
                        updateCommand.Parameters.AddWithValue("@Nic", mynic);
                        updateCommand.Parameters.AddWithValue("@CurrentTime", currentTime);

                        // Zero rows can occur if the row disappears between the checks and the
                        // update. The labels change only when at least one row was written.
                        int rowsAffected = updateCommand.ExecuteNonQuery();
                        if (rowsAffected > 0)
                        {
                            FirstMtgLabel.Text = "P";
                            // Uses a 12-hour clock with AM/PM, so 14:05:09 shows as 02:05:09 PM
                            // after the day-month-year part.
                            ArrivalTimeLabel.Text = currentTime.ToString("dd-MM-yyyy hh:mm:ss tt");
                        }
                        else
                        {
                            await DisplayAlert("Error", "Failed to mark arrival.", "OK");
                        }
                    }
                }
            }
        }
        catch (SqlException ex)
        {
            await DisplayAlert("SQL Error", "SQL Error: " + ex.Message, "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "Error: " + ex.Message, "OK");
        }
    }
    /// <summary>
    /// Mirrors the arrival handler for the 2nd-meeting and departure cells. It reads both cells
    /// through a data reader instead of ExecuteScalar.
    /// </summary>
    private async void OnMarkMyDepartureClicked(object sender, EventArgs e)
    {
        try
        {
            string ip_address = local_server_ip;
            string db_name = "myschool";
            string userId = "sa";
            string password = local_password;
            string connectionString = $"Server={ip_address};Database={db_name};User Id={userId};Password={password};Encrypt=True;TrustServerCertificate=True;";

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                int today = DateTime.Now.Day;
                // Here the holiday marker is looked for in today's 2nd cell, not the 1st cell the
                // arrival handler checks.
                string secondMeetingCol = $"[{today}_2nd]";
                string departureCol = $"[{today}_departure]";

                // Step 1: Check if today is holiday (2nd column = 'X')
                string checkHolidayQuery = $@"
            SELECT {secondMeetingCol}
            FROM staff_register
            WHERE nic = @Nic AND serial = (
                SELECT TOP 1 serial
                FROM staff_register
                WHERE nic = @Nic
                ORDER BY serial DESC
            )";

                using (SqlCommand checkHolidayCommand = new SqlCommand(checkHolidayQuery, connection))
                {
                    checkHolidayCommand.Parameters.AddWithValue("@Nic", mynic);
                    object holidayResult = checkHolidayCommand.ExecuteScalar();

                    // When no row matches, holidayResult is null and the flow goes on to Step 2,
                    // which shows the no-record alert.
                    if (holidayResult != null && holidayResult.ToString() == "X")
                    {
                        await DisplayAlert("Holiday Alert", "Today is a holiday, departure marking is not allowed.", "OK");
                        return;
                    }
                }

                // Step 2: Check if departure already marked
                string query = $@"
            SELECT {secondMeetingCol} AS SecondMeeting, {departureCol} AS DepartureTime
            FROM staff_register
            WHERE nic = @Nic AND serial = (
                SELECT TOP 1 serial
                FROM staff_register
                WHERE nic = @Nic
                ORDER BY serial DESC
            )";

                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@Nic", mynic);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            var secondMeeting = reader["SecondMeeting"];
                            var currentDepartureTime = reader["DepartureTime"];

                            // The reader must be closed before the UPDATE runs on this connection.
                            // A connection with an open reader cannot execute another command
                            // unless multiple active result sets are enabled.
                            reader.Close();

                            // As with arrival, NULL and empty string both mean unmarked. Anything
                            // else stops the update.
                            if (currentDepartureTime != DBNull.Value && !string.IsNullOrEmpty(currentDepartureTime.ToString()))
                            {
                                await DisplayAlert("Alert", "Departure already marked. Update not allowed.", "OK");
                                return;
                            }

                            // Step 3: Update both 2nd meeting and departure
                            DateTime departureTime = DateTime.Now;

                            // This update targets the same latest-serial row as the check above,
                            // and sets the 2nd-meeting cell to 'P' along with the departure time.
                            string updateQuery = $@"
                        UPDATE staff_register
                        SET {secondMeetingCol} = 'P', {departureCol} = @CurrentTime
                        WHERE nic = @Nic AND serial = (
                            SELECT TOP 1 serial
                            FROM staff_register
                            WHERE nic = @Nic
                            ORDER BY serial DESC
                        )";

                            using (SqlCommand updateCommand = new SqlCommand(updateQuery, connection))
                            {
                                updateCommand.Parameters.AddWithValue("@Nic", mynic);
                                updateCommand.Parameters.AddWithValue("@CurrentTime", departureTime);

                                int rowsAffected = updateCommand.ExecuteNonQuery();
                                if (rowsAffected > 0)
                                {
                                    SecondMtgLabel.Text = "P";
                                    // Shown in the same dd-MM-yyyy hh:mm:ss tt format as the
                                    // arrival time.
                                    DepartureTimeLabel.Text = departureTime.ToString("dd-MM-yyyy hh:mm:ss tt");
                                }
                                else
                                {
                                    await DisplayAlert("Error", "Failed to mark departure.", "OK");
                                }
                            }
                        }
                        else
                        {
                            // Reached when the NIC has no register row. It also covers an empty
                            // mynic, since the teacher lookup never set it.
                            await DisplayAlert("Error", "No record found for the provided NIC.", "OK");
                        }
                    }
                }
            }
        }
        catch (SqlException ex)
        {
            await DisplayAlert("SQL Error", "SQL Error: " + ex.Message, "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "Error: " + ex.Message, "OK");
        }
    }


}
