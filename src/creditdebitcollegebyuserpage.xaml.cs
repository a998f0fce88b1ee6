/*
 * Shows a page that totals a school's college ledger credits and debits per head for one user's
 * folios over a chosen date range. The constructor copies the pincode and address number from
 * GlobalData, then synchronously loads the teacher picture and school name from a shared database
 * and fills the user picker from the per-school database. That per-school database is named from
 * the pincode. When the button handler runs, it shows an overlay and fills the credit and debit
 * lists in turn on the main thread. Both lists read the same date pickers and user selection.
 */
using Microsoft.Data.SqlClient;
using pkteachers;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Threading.Tasks;
using ZXing;
using ZXing.QrCode;

namespace pkteachers;

public partial class creditdebitcollegebyuserpage : ContentPage
{
    /// <summary>
    /// Set once in the constructor and read by every query. The pincode also forms the per-school
    /// database name "{pincode}_myschool" used by the ledger and user queries.
    /// </summary>
    private string pincode, addressNumber;
    /// <summary>
    /// Points at the shared database that holds the pincode and pincode_teacher_accounts tables.
    /// Ledger and user data use the per-school strings built inside each method.
    /// </summary>
    private string connectionString = "Server=sql.school.example,1433;User Id=<db-user>;Password=<db-password>;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";
    /// <summary>
    /// Holds the last picture path read, after any http-to-https rewrite, so it stays set for the
    /// page's lifetime.
    /// </summary>
    string online_picture_path;
    public creditdebitcollegebyuserpage()
    { 
        InitializeComponent();
        // The fields must be set from GlobalData before the loads below, because each query binds
        // pincode or addressNumber.
        var data = GlobalData.Instance;
        string school = data.Company;
        pincode = data.Pincode;
        addressNumber = data.AddressNumber;
        string withdrawal = data.Withdrawal;
        // All three loads run synchronously in the constructor, so the page is not built until
        // these queries finish or fail. Errors from the image load go to SchoolNameLabel, which
        // the school-name load then replaces if it finds a row.
        LoadTeacherImage();
        LoadSchoolName();
        Load_Users();
       
    }
    private void LoadSchoolName()
    {
        try
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                // TOP 1 with no ORDER BY takes an arbitrary match when several rows share a
                // pincode. With no match, the label keeps its XAML text.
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
            // Failures show in the label itself instead of an alert, so the constructor never
            // throws from here.
            SchoolNameLabel.Text = $"SQL Error: {ex.Message}";
        }
        catch (Exception ex)
        {
            SchoolNameLabel.Text = $"Error: {ex.Message}";
        }
    }
    private void LoadTeacherImage()
    {
        try
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                // Query to get image
                using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 * FROM pincode_teacher_accounts WHERE Pincode = @Pincode and number = @number", conn))
                {
                    
                    cmd.Parameters.AddWithValue("@Pincode", pincode);
                    cmd.Parameters.AddWithValue("@number", addressNumber);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            online_picture_path = reader["picture_path"].ToString();


                            if (online_picture_path.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                            {
                                online_picture_path = online_picture_path.Replace("http://", "https://", StringComparison.OrdinalIgnoreCase);
                            }

                            // An empty or relative path makes the Uri constructor throw, and the
                            // general catch below reports it.
                            DynamicImage.Source = ImageSource.FromUri(new Uri(online_picture_path));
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
    private async void OnShowDataClicked(object sender, EventArgs e)
    {
        try
        {
            LoadingOverlay.IsVisible = true;
            // The short delay yields so the overlay can render before the main thread is occupied
            // by the synchronous database work.
            await Task.Delay(100);

            // Both loads run on the main thread because they read the pickers and set
            // ItemsSource. Task.Run returns once they have run, so the finally block hides the
            // overlay after the lists are filled.
            await Task.Run(async () =>
            {
                await MainThread.InvokeOnMainThreadAsync(() => 
                LoadCreditData());
                await MainThread.InvokeOnMainThreadAsync(() => 
                LoadDebitData());
            });
        }
        catch (Exception ex)
        {
            // Only errors that escape the loaders arrive here. Each loader catches its own
            // exceptions and shows its own alert.
            await DisplayAlert("Error", ex.Message, "OK");
        }
        finally
        {
            LoadingOverlay.IsVisible = false;
        }
    }
    /// <summary>
    /// Builds one row per ledger head with its summed positive credit for folios starting with the
    /// selected user's first two letters. It then totals the rows into TotalCreditLabel.
    /// </summary>
    private void LoadCreditData()
    {
        try
        {
            // Per-school database, so a pincode of "1234" targets "1234_myschool".
            string connectionString2 = $"Server=sql.school.example,1433;User Id=<db-user>;Password=<db-password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";

            DateTime fromDate = FromDatePicker.Date.Value;
            DateTime toDate = ToDatePicker.Date.Value;
            // No selection gives "", so the prefix is "" and both LIKE patterns become '%'. That
            // matches every non-null folio, which means the credit is summed across all users.
            string selectedUser = UserPicker.SelectedItem?.ToString()?.Trim() ?? "";

            // For user "Ahmed" the prefix is "Ah", bound as "AH" and "ah". Folios like "AH-12" or
            // "ah-12" then match.
            string prefix = selectedUser.Length >= 2
                ? selectedUser.Substring(0, 2)
                : selectedUser;

            string UpperPrefix = prefix.ToUpper();
            string LowerPrefix = prefix.ToLower();

            var headNames = new List<CreditItem>();

            using (SqlConnection conn = new SqlConnection(connectionString2))
            {
                conn.Open();

                // Both date bounds are inclusive. ISNUMERIC plus TRY_CAST keep only text credits
                // that convert to a positive float, so blank, zero and non-numeric credits drop
                // out.
                string headQuery = @"
SELECT DISTINCT head_name 
FROM ledger_college 
WHERE [date_created] >= @FromDate 
  AND [date_created] <= @ToDate 
  AND ISNUMERIC(credit) = 1 
  AND TRY_CAST(credit AS float) > 0
  AND (
      folio LIKE @UpperPrefix + '%' 
      OR folio LIKE @LowerPrefix + '%'
  )
ORDER BY head_name;";

                using (SqlCommand headCmd = new SqlCommand(headQuery, conn))
                {
                    headCmd.Parameters.AddWithValue("@FromDate", fromDate);
                    headCmd.Parameters.AddWithValue("@ToDate", toDate);
                    headCmd.Parameters.AddWithValue("@UpperPrefix", UpperPrefix);
                    headCmd.Parameters.AddWithValue("@LowerPrefix", LowerPrefix);

                    using (SqlDataReader reader = headCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string headName = reader["head_name"].ToString();

                            // Query credit sum for this head
                            using (SqlConnection conn2 = new SqlConnection(connectionString2))
                            {
                                conn2.Open();

                                // Uses the same filters as the head query plus the head name, so
                                // each listed head has at least one qualifying row unless data
                                // changes between the queries.
                                string sumQuery = @"SELECT SUM(TRY_CAST(credit AS float)) 
                    FROM ledger_college 
                    WHERE [date_created] >= @FromDate 
                      AND [date_created] <= @ToDate 
                      AND ISNUMERIC(credit) = 1 
                      AND TRY_CAST(credit AS float) > 0 
                      AND head_name = @HeadName
                      AND (
                          folio LIKE @UpperPrefix + '%' 
                          OR folio LIKE @LowerPrefix + '%'
                      )";

                                using (SqlCommand sumCmd = new SqlCommand(sumQuery, conn2))
                                {
                                    sumCmd.Parameters.AddWithValue("@FromDate", fromDate);
                                    sumCmd.Parameters.AddWithValue("@ToDate", toDate);
                                    sumCmd.Parameters.AddWithValue("@HeadName", headName);
                                    sumCmd.Parameters.AddWithValue("@UpperPrefix", UpperPrefix);
                                    sumCmd.Parameters.AddWithValue("@LowerPrefix", LowerPrefix);

                                    object result = sumCmd.ExecuteScalar();
                                    // SUM over no rows returns NULL, which arrives as DBNull and
                                    // is shown as 0.00.
                                    double amount = result != DBNull.Value ? Convert.ToDouble(result) : 0.0;

                                    headNames.Add(new CreditItem
                                    {
                                        HeadName = headName,
                                        Amount = amount.ToString("N2") + " PKR"
                                    });
                                }
                            }
                        }
                    }
                }
            }

            CreditCollection.ItemsSource = headNames;

            // The total is rebuilt by parsing the formatted text in the current culture. "1,234.50
            // PKR" becomes "1,234.50" and then 1234.5. A string that fails to parse counts as 0,
            // so a mismatched culture would undercount silently.
            double total = headNames.Sum(item =>
            {
                double.TryParse(item.Amount.Replace(" PKR", "").Trim(), out double val);
                return val;
            });

            TotalCreditLabel.Text = total.ToString("N2") + " PKR";
        }
        catch (Exception ex)
        {
           // The alert is not awaited, so the method returns at once and the previous list and
           // total remain on screen.
           DisplayAlert("Error", "Failed to load credit data.\n" + ex.Message, "OK");
        }
    }
    /// <summary>
    /// Mirrors LoadCreditData on the debit column. It fills DebitCollection and TotalDebitLabel
    /// using the same date, prefix and per-head summing rules.
    /// </summary>
    private void LoadDebitData()
    {
        try
        {
            string connectionString2 = $"Server=sql.school.example,1433;User Id=<db-user>;Password=<db-password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";

            DateTime fromDate = FromDatePicker.Date.Value;
            DateTime toDate = ToDatePicker.Date.Value;
            // As with credits, an empty selection widens the LIKE patterns to '%', so every
            // folio's debits are counted.
            string selectedUser = UserPicker.SelectedItem?.ToString()?.Trim() ?? "";

            string prefix = selectedUser.Length >= 2
                ? selectedUser.Substring(0, 2)
                : selectedUser;

            string UpperPrefix = prefix.ToUpper();
            string LowerPrefix = prefix.ToLower();

            var headNames = new List<CreditItem>();

            using (SqlConnection conn = new SqlConnection(connectionString2))
            {
                conn.Open();

                string headQuery = @"SELECT DISTINCT head_name 
                             FROM ledger_college 
                             WHERE [date_created] >= @FromDate 
                               AND [date_created] <= @ToDate 
                               AND ISNUMERIC(debit) = 1 
                               AND TRY_CAST(debit AS float) > 0
AND (
      folio LIKE @UpperPrefix + '%' 
      OR folio LIKE @LowerPrefix + '%'
  )
                             ORDER BY head_name";

                using (SqlCommand headCmd = new SqlCommand(headQuery, conn))
                {
                    headCmd.Parameters.AddWithValue("@FromDate", fromDate);
                    headCmd.Parameters.AddWithValue("@ToDate", toDate);
                    headCmd.Parameters.AddWithValue("@UpperPrefix", UpperPrefix);
                    headCmd.Parameters.AddWithValue("@LowerPrefix", LowerPrefix);

                    using (SqlDataReader reader = headCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string headName = reader["head_name"].ToString();

                            // A separate connection per head is needed while the outer reader
                            // holds conn open.
                            using (SqlConnection conn2 = new SqlConnection(connectionString2))
                            {
                                conn2.Open();

                                string sumQuery = @"SELECT SUM(TRY_CAST(debit AS float)) 
                                                FROM ledger_college 
                                                WHERE [date_created] >= @FromDate 
                                                  AND [date_created] <= @ToDate 
                                                  AND ISNUMERIC(debit) = 1
                                                  AND TRY_CAST(debit AS float) > 0 
                                                  AND head_name = @HeadName AND(
                          folio LIKE @UpperPrefix + '%'
                          OR folio LIKE @LowerPrefix + '%'
                      )";

                                using (SqlCommand sumCmd = new SqlCommand(sumQuery, conn2))
                                {
                                    sumCmd.Parameters.AddWithValue("@FromDate", fromDate);
                                    sumCmd.Parameters.AddWithValue("@ToDate", toDate);
                                    sumCmd.Parameters.AddWithValue("@HeadName", headName);
                                    sumCmd.Parameters.AddWithValue("@UpperPrefix", UpperPrefix);
                                    sumCmd.Parameters.AddWithValue("@LowerPrefix", LowerPrefix);

                                    object result = sumCmd.ExecuteScalar();
                                    // A NULL sum becomes 0.0 and still adds a row for that head.
                                    double amount = result != DBNull.Value ? Convert.ToDouble(result) : 0.0;

                                    headNames.Add(new CreditItem
                                    {
                                        HeadName = headName,
                                        Amount = amount.ToString("N2") + " PKR"
                                    });
                                }
                            }
                        }
                    }
                }
            }

            // Debit rows reuse CreditItem, since both lists only show a head name and a formatted
            // amount.
            DebitCollection.ItemsSource = headNames;

            // Same text round-trip as the credit total: strip " PKR", parse the N2 text, and count
            // unparsable values as 0.
            double total = headNames.Sum(item =>
            {
                double.TryParse(item.Amount.Replace(" PKR", "").Trim(), out double val);
                return val;
            });

            TotalDebitLabel.Text = total.ToString("N2") + " PKR";
        }
        catch (Exception ex)
        {
            DisplayAlert("Error", "Failed to load debit data.\n" + ex.Message, "OK");
        }
    }
    /// <summary>
    /// Binding row for both collections. Amount is stored already formatted, so any numeric use
    /// must parse it back.
    /// </summary>
    public class CreditItem
    {
        public string HeadName { get; set; }
        public string Amount { get; set; }
    }


    /// <summary>
    /// Fills UserPicker from systemized_security in the per-school database. The first two
    /// characters of each entry later become the folio prefix for the ledger queries.
    /// </summary>
    private void Load_Users()
    {
        try
        {
            string connectionString2 = $"Server=sql.school.example,1433;User Id=<db-user>;Password=<db-password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";
            using var conn = new SqlConnection(connectionString2);
            conn.Open();

            string query = $"SELECT [user] FROM systemized_security ORDER BY [user]";

            using var cmd = new SqlCommand(query, conn);

            using var reader = cmd.ExecuteReader();

            // Clearing before adding keeps a repeated call from duplicating entries.
            UserPicker.Items.Clear();


            while (reader.Read())
            {
                string user = reader["user"].ToString();
                // Null, empty or whitespace users are skipped, so a blank selection can only come
                // from selecting nothing.
                if (!string.IsNullOrWhiteSpace(user))
                {
                    UserPicker.Items.Add(user);
                }
            }
        }
        catch (Exception ex)
        {
            // Called from the constructor, so the alert is posted to the main thread rather than
            // awaited.
            MainThread.BeginInvokeOnMainThread(async () =>
                await DisplayAlert("Error", ex.Message, "OK"));
        }
    }

}
