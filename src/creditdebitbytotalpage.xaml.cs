/*
 * Shows per-head credit and debit totals over a chosen date range, taken from the ledger of the
 * school identified by the pincode in GlobalData. On construction it copies the pincode and
 * address number, then queries a shared directory database for the teacher's picture and the
 * school name. When the show-data handler runs, LoadCreditData and then LoadDebitData each query a
 * per-school database named from the pincode, list every head with a positive summed amount, bind
 * that list and write a grand total. The pincode field set in the constructor feeds every query,
 * so it must be set before any load runs.
 */
using Microsoft.Data.SqlClient;

namespace pkteachers;

public partial class creditdebitbytotalpage : ContentPage
{
    /// <summary>
    /// Copied from GlobalData in the constructor; it filters rows in the directory database and
    /// also names the per-school database that the ledger loaders open.
    /// </summary>
    private string pincode;
    /// <summary>
    /// Paired with pincode to pick the teacher account row whose picture is shown.
    /// </summary>
    private string addressNumber;
    /// <summary>
    /// Holds the picture URL last read, after any http-to-https rewrite.
    /// </summary>
    private string online_picture_path;
    private readonly string connectionString = "Server=db.example,1433;User Id=app_user;Password=YOUR_DB_PASSWORD;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";

    /// <summary>
    /// Row model for both the credit and debit lists; Amount is already formatted text such as
    /// "350.50 PKR", which the total calculation later parses back.
    /// </summary>
    public class CreditItem
    {
        public string HeadName { get; set; }
        public string Amount { get; set; }
    }

    public creditdebitbytotalpage()
    {
        InitializeComponent(); // Page file name "creditdebitbytotalpage.xaml.cs"

        var globalData = GlobalData.Instance;
        string CompanyValue = globalData.Company;
        pincode = globalData.Pincode;
        addressNumber = globalData.AddressNumber;
        string WithdrawalValue = globalData.Withdrawal;

        // ✅ Load image & school name from SQL
        LoadTeacherImage();
        // Runs after the image load; since both methods report errors in SchoolNameLabel, a
        // successful lookup here overwrites an image error message.
        LoadSchoolName();
    }

    private void LoadSchoolName()
    {
        try
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                // TOP 1 takes a single row when several share the pincode; if none match, the
                // label keeps its initial text.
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
        catch (SqlException sqlEx)
        {
            SchoolNameLabel.Text = $"SQL Error: {sqlEx.Message}";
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
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // Both pincode and number must match; with no matching row the image source is
                // left unchanged.
                string query = "SELECT TOP 1 * FROM pincode_teacher_accounts WHERE Pincode = @Pincode and number = @number";

                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@Pincode", pincode);
                    command.Parameters.AddWithValue("@number", addressNumber);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // A null or relative path makes new Uri throw, which lands in the
                            // general catch and shows in SchoolNameLabel.
                            online_picture_path = reader["picture_path"].ToString();

                            // Replace http with https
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
            // Image errors are reported in the school name label, because the page gives them no
            // other place.
            SchoolNameLabel.Text = $"SQL Error: {sqlEx.Message}";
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

            // The short delay gives the overlay a chance to draw before the loads occupy the main
            // thread.
            await Task.Delay(100); // Let the spinner render

            // Both loaders read the date pickers and set UI controls, so each is marshalled to the
            // main thread; the credit load finishes before the debit load starts. Each loader
            // catches its own exceptions, so the catch below sees only failures outside them.
            await Task.Run(async () =>
            {
                // Background logic
                await MainThread.InvokeOnMainThreadAsync(() => LoadCreditData());
                await MainThread.InvokeOnMainThreadAsync(() => LoadDebitData());
            });
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message, "OK");
        }
        finally
        {
            // Runs on success and failure alike, so the overlay never stays up.
            LoadingOverlay.IsVisible = false;
        }
    }

    private void LoadCreditData()
    {
        try
        {
            // The ledger lives in a per-school database named from the pincode followed by
            // _myschool; for example, pincode 12345 gives 12345_myschool.
            var connectionString = $"Server=db.example,1433;User Id=app_user;Password=YOUR_DB_PASSWORD;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";

            // Date.Value throws if a picker holds no date; that is caught below and shown as an
            // alert.
            DateTime fromDate = FromDatePicker.Date.Value;
            DateTime toDate = ToDatePicker.Date.Value;

            List<CreditItem> creditList = new List<CreditItem>();

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                // This first pass collects each head that has at least one positive numeric credit
                // in the inclusive range. ISNUMERIC and TRY_CAST skip text that is not a number,
                // and the greater-than-zero test drops zero and negative entries.
                string query = @"SELECT DISTINCT head_name 
                             FROM ledger 
                             WHERE [date_created] >= @FromDate 
                               AND [date_created] <= @ToDate 
                               AND ISNUMERIC(credit) = 1 
                               AND TRY_CAST(credit AS float) > 0
                             ORDER BY head_name";

                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@FromDate", fromDate);
                    command.Parameters.AddWithValue("@ToDate", toDate);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string headName = reader["head_name"].ToString();

                            // A second connection is opened for each head because the first one
                            // still has its reader open while rows are being read.
                            using (SqlConnection connection2 = new SqlConnection(connectionString))
                            {
                                connection2.Open();

                                // Uses the same filter as the outer query, narrowed to one head;
                                // SUM yields NULL when no rows match, which the next step turns
                                // into 0.
                                string query2 = @"SELECT SUM(TRY_CAST(credit AS float)) 
                                                FROM ledger 
                                                WHERE [date_created] >= @FromDate 
                                                  AND [date_created] <= @ToDate 
                                                  AND ISNUMERIC(credit) = 1 
                                                  AND TRY_CAST(credit AS float) > 0 
                                                  AND head_name = @HeadName";

                                using (SqlCommand command2 = new SqlCommand(query2, connection2))
                                {
                                    command2.Parameters.AddWithValue("@FromDate", fromDate);
                                    command2.Parameters.AddWithValue("@ToDate", toDate);
                                    command2.Parameters.AddWithValue("@HeadName", headName);

                                    object result = command2.ExecuteScalar();
                                    double totalCredit = result != DBNull.Value ? Convert.ToDouble(result) : 0;

                                    // Example: credits of 100 and 250.5 under one head give 350.5,
                                    // formatted as "350.50 PKR"; N2 adds group separators for the
                                    // current culture, such as "1,200.00 PKR".
                                    creditList.Add(new CreditItem
                                    {
                                        HeadName = headName,
                                        Amount = totalCredit.ToString("N2") + " PKR"
                                    });
                                }
                            }
                        }
                    }
                }
            }

            // Bind to CollectionView
            CreditCollection.ItemsSource = creditList;

            // Calculate Total
            double totalSum = creditList.Sum(item =>
            {
                // The grand total strips the " PKR" suffix and parses the N2 text back under the
                // current culture; any entry that fails to parse counts as 0. For example, "350.50
                // PKR" and "1,200.00 PKR" sum to 1,550.50.
                string amountText = item.Amount.Replace(" PKR", "").Trim();
                return double.TryParse(amountText, out double val) ? val : 0;
            });

            TotalCreditLabel.Text = totalSum.ToString("N2") + " PKR";
        }
        catch (Exception ex)
        {
            // The list and total are assigned only after every query succeeds, so a failure leaves
            // the previously shown credit data in place.
            DisplayAlert("Error", $"Failed to load credit data.\n{ex.Message}", "OK");
        }
    }

    /// <summary>
    /// Mirrors LoadCreditData but filters and sums the debit column and fills the debit list and
    /// total; its rows reuse the CreditItem type.
    /// </summary>
    private void LoadDebitData()
    {
        try
        {
            var connectionString = $"Server=db.example,1433;User Id=app_user;Password=YOUR_DB_PASSWORD;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";

            DateTime fromDate = FromDatePicker.Date.Value;
            DateTime toDate = ToDatePicker.Date.Value;

            List<CreditItem> creditList = new List<CreditItem>();

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                // Selects heads with at least one positive numeric debit in the inclusive date
                // range, skipping non-numeric, zero and negative values.
                string query = @"SELECT DISTINCT head_name 
                             FROM ledger 
                             WHERE [date_created] >= @FromDate 
                               AND [date_created] <= @ToDate 
                               AND ISNUMERIC(debit) = 1 
                               AND TRY_CAST(debit AS float) > 0
                             ORDER BY head_name";

                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@FromDate", fromDate);
                    command.Parameters.AddWithValue("@ToDate", toDate);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string headName = reader["head_name"].ToString();

                            // A separate connection is needed per head while the outer reader is
                            // still open on the first.
                            using (SqlConnection connection2 = new SqlConnection(connectionString))
                            {
                                connection2.Open();

                                string query2 = @"SELECT SUM(TRY_CAST(debit AS float)) 
                                                FROM ledger 
                                                WHERE [date_created] >= @FromDate 
                                                  AND [date_created] <= @ToDate 
                                                  AND ISNUMERIC(debit) = 1
                                                  AND TRY_CAST(debit AS float) > 0 
                                                  AND head_name = @HeadName";

                                using (SqlCommand command2 = new SqlCommand(query2, connection2))
                                {
                                    command2.Parameters.AddWithValue("@FromDate", fromDate);
                                    command2.Parameters.AddWithValue("@ToDate", toDate);
                                    command2.Parameters.AddWithValue("@HeadName", headName);

                                    object result = command2.ExecuteScalar();
                                    // Despite its name, this variable holds the debit sum for the
                                    // head, with 0 when SUM returns NULL.
                                    double totalCredit = result != DBNull.Value ? Convert.ToDouble(result) : 0;

                                    creditList.Add(new CreditItem
                                    {
                                        HeadName = headName,
                                        Amount = totalCredit.ToString("N2") + " PKR"
                                    });
                                }
                            }
                        }
                    }
                }
            }

            // Bind to CollectionView
            DebitCollection.ItemsSource = creditList;

            // Calculate Total
            double totalSum = creditList.Sum(item =>
            {
                // Parses each formatted amount back into a number, as on the credit side, with
                // unparseable text counting as 0.
                string amountText = item.Amount.Replace(" PKR", "").Trim();
                return double.TryParse(amountText, out double val) ? val : 0;
            });

            TotalDebitLabel.Text = totalSum.ToString("N2") + " PKR";
        }
        catch (Exception ex)
        {
            // Because DebitCollection and TotalDebitLabel are set only after all queries succeed,
            // a failure keeps the earlier debit figures on screen.
            DisplayAlert("Error", $"Failed to load debit data.\n{ex.Message}", "OK");
        }
    }
}
