/*
 * Builds a page that shows per-head credit and debit totals from a school's ledger for one user
 * and date range, plus the logged-in teacher's picture and the school name. On construction it
 * reads the pincode and address number from GlobalData, then fills the picture, school name and
 * user list from the database. The show-data handler runs the credit load and then the debit load
 * on the main thread. Each load groups matching ledger rows by head_name, sums them, binds the
 * rows to a list and writes a grand total. Everything keys off the shared pincode, which also
 * picks the per-school database.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace pkteachers;

public partial class creditdebitbyuserpage : ContentPage
{
    /// <summary>
    /// Points at the shared directory database, used for the school-name and teacher-picture
    /// lookups; the ledger and user queries build their own per-school connection strings instead.
    /// </summary>
    private string connectionString = "Server=drareno.com,1433;User Id=Galvazo;Password=<password>;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";
    /// <summary>
    /// Set once in the constructor from GlobalData and used by every query, both as a filter value
    /// and as part of the per-school database name.
    /// </summary>
    string pincode;
    string addressNumber;
    string online_picture_path;
    /// <summary>
    /// The pincode and address number must be copied from GlobalData before the three loads run,
    /// because each load reads those fields.
    /// </summary>
    public creditdebitbyuserpage()
    {
        InitializeComponent();
        var globaldata = GlobalData.Instance;

        string SchoolLogoPath = globaldata.Company;
        pincode = globaldata.Pincode;
        addressNumber = globaldata.AddressNumber;
        string UpLoadPath = globaldata.Withdrawal;

        // LoadTeacherImage runs before LoadSchoolName, so a successful name lookup replaces any
        // error text the image load wrote to the same label.
        LoadTeacherImage();
        LoadSchoolName();
        Load_Users();
    }
    /// <summary>
    /// Shows the first SCHOOL_NAME for the pincode. If no row matches, the label keeps its existing
    /// text. Errors are written into the label rather than raised.
    /// </summary>
    private void LoadSchoolName()
    {
        try
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                string query = "SELECT TOP 1 SCHOOL_NAME FROM pincode WHERE Pincode = @Pincode";
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@Pincode", pincode);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            string name = reader["SCHOOL_NAME"].ToString();
                            SchoolNameLabel.Text = name;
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
    /// Loads the picture for the teacher row matching both pincode and number, and shows it from
    /// its URL. Lookup and URL errors are reported through SchoolNameLabel, because this method has
    /// no label of its own.
    /// </summary>
    private void LoadTeacherImage()
    {
        try
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                string query = "SELECT TOP 1 * FROM pincode_teacher_accounts WHERE Pincode = @Pincode and number = @number";
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@Pincode", pincode);
                    cmd.Parameters.AddWithValue("@number", addressNumber);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            online_picture_path = reader["picture_path"].ToString();

                            // Convert http to https if needed
                            if (online_picture_path.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                            {
                                online_picture_path = online_picture_path.Replace("http://", "https://", StringComparison.OrdinalIgnoreCase);
                            }

                            // An empty or malformed path makes the Uri constructor throw. The
                            // general catch below then shows that message.
                            DynamicImage.Source = ImageSource.FromUri(new Uri(online_picture_path));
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
    /// Shows the overlay, refreshes both lists in order, and hides the overlay in the finally block
    /// even if a load throws.
    /// </summary>
    private async void OnShowDataClicked(object sender, EventArgs e)
    {
        try
        {
            LoadingOverlay.IsVisible = true;
            // The short await gives the UI a chance to draw the overlay before the loads start.
            await Task.Delay(100);

            // Both loads read pickers and set bound controls, so each is sent back to the main
            // thread. Awaiting each call one after the other makes credit finish before debit
            // starts.
            await Task.Run(async () =>
            {
                await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
                {
                    LoadCreditData();
                });
                await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
                {
                    LoadDebitData();
                });
            });
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message, "OK");
        }
        finally
        {
            LoadingOverlay.IsVisible = false; // Hide overlay
        }
    }
    /// <summary>
    /// Row model for both the credit and the debit lists: a head name and an amount already
    /// formatted for display.
    /// </summary>
    public class CreditItem
    {
        public string HeadName { get; set; }
        public string Amount { get; set; }
    }
    /// <summary>
    /// Builds one row per distinct head_name that has a positive numeric credit, a date_created
    /// inside the picked range and a folio starting with the user prefix. It then sums each head's
    /// credit with its own query.
    /// </summary>
    private void LoadCreditData()
    {
        try
        {
            // The database is chosen per school by putting the pincode in front of the _myschool
            // suffix.
            string connString = "Server=drareno.com,1433;User Id=Galvazo;Password=<password>;Database="+pincode+"_myschool;Encrypt=True;TrustServerCertificate=False;";

            DateTime fromDate = FromDatePicker.Date.Value;
            DateTime toDate = ToDatePicker.Date.Value;

            string user = UserPicker.SelectedItem?.ToString()?.Trim() ?? "";
            // The folio filter uses only the first two characters of the chosen user. For example,
            // " admin " is trimmed to "admin", cut to "ad", and matched as both "AD" and "ad".
            // With no user picked the prefix is empty, so both patterns become '%' and match any
            // non-null folio.
            user = user.Length >= 2 ? user.Substring(0, 2) : user;
            string folioPrefixUpper = user.ToUpper();
            string folioPrefixLower = user.ToLower();


            var creditItems = new List<CreditItem>();

            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();

                // ISNUMERIC together with TRY_CAST keeps only rows whose credit text turns into a
                // positive number, so blank or text entries are left out of both the head list and
                // the sums.
                string fetchHeads = @"
SELECT DISTINCT head_name 
FROM ledger 
WHERE [date_created] >= @FromDate 
  AND [date_created] <= @ToDate 
  AND ISNUMERIC(credit) = 1 
  AND TRY_CAST(credit AS float) > 0
  AND (
      folio LIKE @UpperPrefix + '%' 
      OR folio LIKE @LowerPrefix + '%'
  )
ORDER BY head_name;";


                using (SqlCommand cmd = new SqlCommand(fetchHeads, conn))
                {
                    cmd.Parameters.AddWithValue("@FromDate", fromDate);
                    cmd.Parameters.AddWithValue("@ToDate", toDate);
                    cmd.Parameters.AddWithValue("@UpperPrefix", folioPrefixUpper);
                    cmd.Parameters.AddWithValue("@LowerPrefix", folioPrefixLower);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string headName = reader["head_name"].ToString();

                            // The outer reader still holds the first connection open while it is
                            // being read, so each per-head sum opens a second connection rather
                            // than reusing conn.
                            using (SqlConnection innerConn = new SqlConnection(connString))
                            {
                                innerConn.Open();
                                // Uses the same filters as the head query, narrowed to one head,
                                // so every listed head gets a sum over the same set of rows.
                                string sumQuery = @"SELECT SUM(TRY_CAST(credit AS float)) 
                    FROM ledger 
                    WHERE [date_created] >= @FromDate 
                      AND [date_created] <= @ToDate 
                      AND ISNUMERIC(credit) = 1 
                      AND TRY_CAST(credit AS float) > 0 
                      AND head_name = @HeadName
                      AND (
                          folio LIKE @UpperPrefix + '%' 
                          OR folio LIKE @LowerPrefix + '%'
                      )";

                                using (SqlCommand sumCmd = new SqlCommand(sumQuery, innerConn))
                                {
                                    sumCmd.Parameters.AddWithValue("@FromDate", fromDate);
                                    sumCmd.Parameters.AddWithValue("@ToDate", toDate);
                                    sumCmd.Parameters.AddWithValue("@HeadName", headName);
                                    sumCmd.Parameters.AddWithValue("@UpperPrefix", folioPrefixUpper);
                                    sumCmd.Parameters.AddWithValue("@LowerPrefix", folioPrefixLower);

                                    object sumResult = sumCmd.ExecuteScalar();
                                    // SUM returns NULL when no rows qualify, which arrives as
                                    // DBNull and is shown as 0.
                                    double sum = sumResult != DBNull.Value ? Convert.ToDouble(sumResult) : 0;

                                    // The amount is formatted as text here, for example 1234.5
                                    // becomes "1,234.50 PKR" in a culture that uses commas for
                                    // thousands.
                                    creditItems.Add(new CreditItem
                                    {
                                        HeadName = headName,
                                        Amount = sum.ToString("N2") + " PKR"
                                    });
                                }
                            }
                        }
                    }
                }
            }

            CreditCollection.ItemsSource = creditItems;
            // The total is rebuilt by stripping " PKR" and parsing the formatted text again. The
            // default double.TryParse accepts thousands separators in the current culture, so
            // "1,234.50" plus "200.00" gives 1,434.50. Any text that fails to parse counts as 0.
            double totalCredit = creditItems.Sum(item =>
            {
                double val;
                return double.TryParse(item.Amount.Replace(" PKR", "").Trim(), out val) ? val : 0;
            });
            TotalCreditLabel.Text = totalCredit.ToString("N2") + " PKR";
        }
        catch (Exception ex)
        {
            // The alert call is not awaited, so the method returns while the message is still
            // showing.
            DisplayAlert("Error", "Failed to load credit data.\n" + ex.Message, "OK");
        }
    }
    /// <summary>
    /// Mirrors LoadCreditData on the debit column, filling DebitCollection and TotalDebitLabel with
    /// the same head grouping, prefix rule and total parsing.
    /// </summary>
    private void LoadDebitData()
    {
        try
        {
            string connString = "Server=drareno.com,1433;User Id=Galvazo;Password=<password>;Database="+pincode+"_myschool;Encrypt=True;TrustServerCertificate=False;";

            DateTime fromDate = FromDatePicker.Date.Value;
            DateTime toDate = ToDatePicker.Date.Value;

            string user = UserPicker.SelectedItem?.ToString()?.Trim() ?? "";
            user = user.Length >= 2 ? user.Substring(0, 2) : user;
            string folioPrefixUpper = user.ToUpper();
            string folioPrefixLower = user.ToLower();

            // The list reuses the CreditItem type and name even though it holds debit rows.
            var creditItems = new List<CreditItem>();

            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();

                string fetchHeads = @"SELECT DISTINCT head_name 
                             FROM ledger 
                             WHERE [date_created] >= @FromDate 
                               AND [date_created] <= @ToDate 
                               AND ISNUMERIC(debit) = 1 
                               AND TRY_CAST(debit AS float) > 0
AND (
      folio LIKE @UpperPrefix + '%' 
      OR folio LIKE @LowerPrefix + '%'
  )
                             ORDER BY head_name";

                using (SqlCommand cmd = new SqlCommand(fetchHeads, conn))
                {
                    cmd.Parameters.AddWithValue("@FromDate", fromDate);
                    cmd.Parameters.AddWithValue("@ToDate", toDate);
                    cmd.Parameters.AddWithValue("@UpperPrefix", folioPrefixUpper);
                    cmd.Parameters.AddWithValue("@LowerPrefix", folioPrefixLower);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string headName = reader["head_name"].ToString();

                            using (SqlConnection innerConn = new SqlConnection(connString))
                            {
                                innerConn.Open();

                                string sumQuery = @"SELECT SUM(TRY_CAST(debit AS float)) 
                                                FROM ledger 
                                                WHERE [date_created] >= @FromDate 
                                                  AND [date_created] <= @ToDate 
                                                  AND ISNUMERIC(debit) = 1
                                                  AND TRY_CAST(debit AS float) > 0 
                                                  AND head_name = @HeadName AND(
                          folio LIKE @UpperPrefix + '%'
                          OR folio LIKE @LowerPrefix + '%'
                      )";
                                using (SqlCommand sumCmd = new SqlCommand(sumQuery, innerConn))
                                {
                                    sumCmd.Parameters.AddWithValue("@FromDate", fromDate);
                                    sumCmd.Parameters.AddWithValue("@ToDate", toDate);
                                    sumCmd.Parameters.AddWithValue("@HeadName", headName);
                                    sumCmd.Parameters.AddWithValue("@UpperPrefix", folioPrefixUpper);
                                    sumCmd.Parameters.AddWithValue("@LowerPrefix", folioPrefixLower);

                                    object sumResult = sumCmd.ExecuteScalar();
                                    double sum = sumResult != DBNull.Value ? Convert.ToDouble(sumResult) : 0;

                                    creditItems.Add(new CreditItem
                                    {
                                        HeadName = headName,
                                        Amount = sum.ToString("N2") + " PKR"
                                    });
                                }
                            }
                        }
                    }
                }
            }

            // The total below is computed the same way as the credit total, by parsing the
            // formatted amounts back into numbers.
            DebitCollection.ItemsSource = creditItems;
            double totalCredit = creditItems.Sum(item =>
            {
                double val;
                return double.TryParse(item.Amount.Replace(" PKR", "").Trim(), out val) ? val : 0;
            });
            TotalDebitLabel.Text = totalCredit.ToString("N2") + " PKR";
        }
        catch (Exception ex)
        {
            DisplayAlert("Error", "Failed to load debit data.\n" + ex.Message, "OK");
        }
    }

    /// <summary>
    /// Fills UserPicker from systemized_security in the per-school database, sorted by user. This
    /// supplies the names whose first two characters become the folio prefix.
    /// </summary>
    private void Load_Users()
    {
        try
        {
            string connString =
                "Server=drareno.com,1433;" +
                "User Id=Galvazo;" +
                "Password=<password>;" +
                "Database="+pincode+"_myschool;" +
                "Encrypt=True;" +
                "TrustServerCertificate=False;";

            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();

                string query = "SELECT [user] FROM systemized_security ORDER BY [user]";
                using (SqlCommand cmd = new SqlCommand(query, conn))
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    // The picker is cleared only after the query has started returning rows, so a
                    // failed connection or query leaves the old entries in place.
                    UserPicker.Items.Clear(); // clear old values first

                    while (reader.Read())
                    {
                        string user = reader["user"].ToString();
                        // Null and whitespace-only user values are skipped, so no blank entry can
                        // be picked as an empty prefix.
                        if (!string.IsNullOrWhiteSpace(user))
                        {
                            UserPicker.Items.Add(user);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The constructor calls this method, so the alert is queued on the main thread instead
            // of shown at once.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await DisplayAlert("Error", ex.Message, "OK");
            });
        }
    }

}
