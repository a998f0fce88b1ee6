/*
 * Shows a school's syllabus documents by reading the school's pincode and address number from
 * `GlobalData` and querying a SQL Server database with them. On construction it loads the teacher
 * picture, fills the class picker and sets the school name, opening a new connection for each
 * query. When a class is picked, it looks up that class's syllabus file, builds its online address
 * and opens it in the `WebView` through an external document viewer. Every database or loading
 * error is written as text into `SchoolNameLabel`, which also carries the normal school name.
 */
using Microsoft.Data.SqlClient;

namespace pkteachers;

public partial class checksyllabuspage : ContentPage
{
    /// <summary>
    /// Set once in the constructor from `GlobalData`; every query filters on it, and it also forms
    /// a folder segment of the syllabus file address.
    /// </summary>
    private string pincode;
    private string connectionString = "Server=db.example,1433;User Id=app_user;Password=<password>;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";
    /// <summary>
    /// Used only by the teacher-image query, together with the pincode, to pick one teacher account
    /// row.
    /// </summary>
    private string addressNumber;
    private string online_picture_path;
    public checksyllabuspage()
    {
        InitializeComponent();

        // The fields must be filled before the load calls below, because each query reads
        // `pincode` or `addressNumber`.
        var gd = GlobalData.Instance;
        var company = gd.Company;
        pincode = gd.Pincode;
        addressNumber = gd.AddressNumber;
        var withdrawal = gd.Withdrawal;
        // `LoadTeacherImage` runs first and itself calls `populate_classes`, so the picker is
        // filled before `LoadSchoolName` runs. Because the school name is written last, it
        // overwrites any error text the earlier two left in `SchoolNameLabel`.
        LoadTeacherImage();
        LoadSchoolName();
    }
    /// <summary>
    /// Reads the first `SCHOOL_NAME` matching the pincode into `SchoolNameLabel`; if no row
    /// matches, the label keeps whatever text it already had.
    /// </summary>
    private void LoadSchoolName()
    {
        try
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                string query = "SELECT TOP 1 SCHOOL_NAME FROM pincode WHERE Pincode = @Pincode";
                using (var command = new SqlCommand(query, connection))
                {
                    // The pincode is sent as a parameter rather than joined into the SQL text, so
                    // its value cannot change the query.
                    command.Parameters.AddWithValue("@Pincode", pincode);
                    using (var reader = command.ExecuteReader())
                    {
                        // Check if a matching record exists
                        if (reader.Read())
                        {
                            // Retrieve values from the reader
                            string schoolname = reader["SCHOOL_NAME"].ToString();
                            SchoolNameLabel.Text = schoolname;
                        }

                    }
                }
            }
        }
        catch (SqlException sqlEx)
        {
            // SQL failures are shown in the same label that normally holds the school name.
            SchoolNameLabel.Text = "SQL Error: " + sqlEx.Message; // Catch SQL-specific errors
        }
        catch (Exception ex)
        {
            SchoolNameLabel.Text = "Error: " + ex.Message; // Catch general errors
        }
    }
    /// <summary>
    /// Loads the first teacher account row for this pincode and address number and shows its
    /// `picture_path` in `DynamicImage`; it then fills the class picker whatever the outcome.
    /// </summary>
    private void LoadTeacherImage()
    {
        try
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                string query = "SELECT TOP 1 * FROM pincode_teacher_accounts WHERE Pincode = @Pincode and number = @number";
                using (var command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@Pincode", pincode);
                    command.Parameters.AddWithValue("@number", addressNumber);
                    using (var reader = command.ExecuteReader())
                    {
                        // Check if a matching record exists
                        if (reader.Read())
                        {
                            // Retrieve values from the reader
                            online_picture_path = reader["picture_path"].ToString();
                            if (online_picture_path.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                            {
                                online_picture_path = online_picture_path.Replace("http://", "https://", StringComparison.OrdinalIgnoreCase);
                            }

                            // A relative or malformed path makes `new Uri` throw
                            // `UriFormatException`, which the general catch reports in
                            // `SchoolNameLabel`.
                            DynamicImage.Source = ImageSource.FromUri(new Uri(online_picture_path));
                        }

                    }
                }
            }
        }
        catch (SqlException sqlEx)
        {
            SchoolNameLabel.Text = "SQL Error: " + sqlEx.Message; // Catch SQL-specific errors
        }
        catch (Exception ex)
        {
            SchoolNameLabel.Text = "Error: " + ex.Message; // Catch general errors
        }
        // Placed after the try/catch, so the picker is filled even when the image query fails.
        populate_classes();

    }

    /// <summary>
    /// Fills `ClassPicker` with the distinct `curr_class` values for this pincode, sorted by the
    /// database, and replaces any earlier list.
    /// </summary>
    private void populate_classes()
    {
        try
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                // Query to fetch distinct class values from the curriculum table
                string query = @"
                SELECT DISTINCT curr_class 
                FROM pincode_curriculum 
                WHERE Pincode = @Pincode ORDER BY curr_class 
            ";

                using (var command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@Pincode", pincode);

                    using (var reader = command.ExecuteReader())
                    {
                        var classes = new List<string>();
                        while (reader.Read())
                        {
                            string curriculum = reader["curr_class"].ToString();
                            // A NULL column reads as `DBNull`, whose `ToString` gives an empty
                            // string, so NULL and empty classes both stay out of the picker.
                            if (!string.IsNullOrEmpty(curriculum))
                            {
                                classes.Add(curriculum);
                            }
                        }
                        // Populate the Picker
                        ClassPicker.ItemsSource = classes;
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
    /// Handles a picker choice by finding that class's syllabus file and loading it into
    /// `DocumentWebView`, or clearing the view and explaining why in `SchoolNameLabel`.
    /// </summary>
    private void OnclassSelected(object sender, EventArgs e)
    {
        // Get the selected class value from the Picker
        string selectedClass = ClassPicker.SelectedItem?.ToString();

        // `SelectedItem` is null when nothing is chosen, and the `?.` then yields null, which this
        // check catches.
        if (string.IsNullOrEmpty(selectedClass))
        {
            SchoolNameLabel.Text = "Please select a class.";
            return;
        }

        try
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                // Query to fetch the file name based on Pincode and class
                string query = "SELECT filename FROM pincode_curriculum WHERE Pincode = @Pincode AND curr_class = @curr_class";


                // Several rows may match a class; only the first one returned is used.
                using (var command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@Pincode", pincode);
                    command.Parameters.AddWithValue("@curr_class", selectedClass);

                    using (var reader = command.ExecuteReader())
                    {

                        if (reader.Read())
                        {
                            string fileName = reader["filename"].ToString();
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                // The name is escaped twice: once as a path segment, then again
                                // with the whole address as the viewer's `url` query value. For
                                // example, `Class 5.pdf` becomes `Class%205.pdf`, and inside
                                // `viewerUrl` that becomes `Class%25205.pdf`.
                                string encodedFileName = Uri.EscapeDataString(fileName);
                                string onlineFilePath = $"https://files.example/pincode_images/{pincode}/syllabus/{encodedFileName}";
                                string viewerUrl = $"https://docs.google.com/gview?embedded=true&url={Uri.EscapeDataString(onlineFilePath)}";
                                // The indicator is shown before the format check, so the
                                // unsupported-format branch must hide it again.
                                LoadingIndicator.IsVisible = true;
                                LoadingIndicator.IsRunning = true;
                                // Subscribe to WebView events
                                DocumentWebView.Navigating += (s, args) =>
                                {
                                    // Show loading indicator when navigation starts
                                    LoadingIndicator.IsVisible = true;
                                    LoadingIndicator.IsRunning = true;
                                };

                                // Hides the indicator on every finished navigation, whether it
                                // succeeded or not, and reports any result other than `Success`.
                                DocumentWebView.Navigated += (s, args) =>
                                {
                                    // Hide loading indicator when navigation completes
                                    LoadingIndicator.IsRunning = false;
                                    LoadingIndicator.IsVisible = false;

                                    // Check the result for errors
                                    if (args.Result != WebNavigationResult.Success)
                                    {
                                        SchoolNameLabel.Text = "Failed to load document.";
                                    }
                                };
                                // The check is case-insensitive, so `.PDF` or `.Docx` also pass;
                                // any other extension is refused without loading anything.
                                if (fileName.EndsWith(".doc", StringComparison.OrdinalIgnoreCase) ||
                                fileName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) ||
                                fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                                {

                                    DocumentWebView.Source = new UrlWebViewSource { Url = viewerUrl };
                                }
                                else
                                {
                                    SchoolNameLabel.Text = "Unsupported file format.";
                                    // Clearing the source keeps an earlier class's document from
                                    // staying on screen beside the error message.
                                    DocumentWebView.Source = null;
                                    LoadingIndicator.IsRunning = false;
                                    LoadingIndicator.IsVisible = false;
                                }

                            }
                            else
                            {
                                // This branch covers a matching row whose filename is NULL or
                                // empty; the branch below covers no matching row at all.
                                SchoolNameLabel.Text = "No syllabus file available for this class.";
                                DocumentWebView.Source = null;
                            }
                        }
                        else
                        {
                            SchoolNameLabel.Text = "No file found for the selected class.";
                            DocumentWebView.Source = null;
                        }
                    }
                }
            }
        }
        catch (SqlException sqlEx)
        {
            // Errors from opening the connection or running the query end up here, and the
            // `WebView` keeps its previous document.
            SchoolNameLabel.Text = "SQL Error: " + sqlEx.Message;
        }
        catch (Exception ex)
        {
            SchoolNameLabel.Text = "Error: " + ex.Message;
        }
    }
}
