/*
 * A page that shows one school's identity and its ledger totals. It reads the pincode and address
 * number from the GlobalData singleton. It looks up the school name and a teacher photo in a
 * shared directory database. When the user clicks to show data, it sums positive credit and debit
 * amounts per head over the chosen date range from a per-school database named after the pincode.
 * Both loaders build the same item type and bind a list and a grand-total label. The click handler
 * runs credit before debit, each on the main thread, because they read pickers and write controls.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace pkteachers
{
    public partial class creditdebitbycollegetotalpage : ContentPage
    {
        /// <summary>
        /// Set once in the constructor. It is both the query parameter for the directory lookups
        /// and the prefix of the ledger database name.
        /// </summary>
        private string pincode;
        private string addressNumber;
        /// <summary>
        /// Points at the directory database holding the pincode and pincode_teacher_accounts
        /// tables. The ledger loaders build their own connection string instead.
        /// </summary>
        private string connectionString = "Server=db.school.example,1433;User Id=<db-user>;Password=<db-password>;Database=school_directory;Encrypt=True;TrustServerCertificate=False;";
        /// <summary>
        /// Filled by LoadTeacherImage with the stored picture path, after any http-to-https
        /// rewrite.
        /// </summary>
        private string online_picture_path;

        public creditdebitbycollegetotalpage()
        {
            InitializeComponent();
            GlobalData global = GlobalData.Instance;
            string org = global.Company;
            pincode = global.Pincode;
            addressNumber = global.AddressNumber;
            string role = global.Withdrawal;
            // The image loads before the school name, and both report errors into SchoolNameLabel.
            // An image error therefore stays visible only if the name lookup then finds no row or
            // fails too.
            LoadTeacherImage();
            LoadSchoolName();
        }

        // 🔹 Load School Name by Pincode
        private void LoadSchoolName()
        {
            try
            {
                // Opens a short-lived connection that is disposed at the end of the block. Nothing
                // is cached between calls.
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    string query = "SELECT TOP 1 SCHOOL_NAME FROM pincode WHERE Pincode = @Pincode";

                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@Pincode", pincode);

                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            // Only the first matching row is used. With no row the label keeps
                            // whatever text it already had.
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
                SchoolNameLabel.Text = "SQL Error: " + ex.Message;
            }
            catch (Exception ex)
            {
                SchoolNameLabel.Text = "Error: " + ex.Message;
            }
        }

        // 🔹 Load Teacher Image by Pincode + SerialNo
        private void LoadTeacherImage()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // Matches on both the pincode and the stored address number, so a teacher row
                    // is found only when both values agree.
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

                                // 🔒 Ensure HTTPS (avoid mixed content errors)
                                if (online_picture_path.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                                {
                                    online_picture_path = online_picture_path.Replace("http://", "https://", StringComparison.OrdinalIgnoreCase);
                                }

                                // An empty or relative path makes the Uri constructor throw. That
                                // lands in the general catch below and shows in SchoolNameLabel.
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
        /// Shows the overlay, then waits 100 ms so it can render. The Task.Run body marshals each
        /// loader back to the main thread in turn, so debit starts only after credit has finished.
        /// The finally block hides the overlay on every path. Each loader catches its own
        /// exceptions, so this catch sees only failures outside them.
        /// </summary>
        private async void OnShowDataClicked(object sender, EventArgs e)
        {
            try
            {

                LoadingOverlay.IsVisible = true;
                await System.Threading.Tasks.Task.Delay(100); // Let the UI update

                await System.Threading.Tasks.Task.Run(async () =>
                {
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        LoadCreditData();
                    });

                    await MainThread.InvokeOnMainThreadAsync(() =>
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
                LoadingOverlay.IsVisible = false; // hide spinner
            }
        }



        /// <summary>
        /// Serves as the row type for both the credit and debit lists. Amount holds already
        /// formatted text such as "1,750.50 PKR", not a number.
        /// </summary>
        public class CreditItem
        {
            public string HeadName { get; set; }
            public string Amount { get; set; }
        }


        /// <summary>
        /// Works in two passes. The first query lists distinct head names that have a positive
        /// numeric credit in the range. Then each head is summed with its own query. A failure
        /// anywhere leaves the previous list and total on screen and shows an alert.
        /// </summary>
        private void LoadCreditData()
        {
            try
            {
                string database = pincode;
                // For pincode "54000" this targets the database "54000_myschool".
                string new_connectionString = $"Server=db.school.example,1433;User Id=<db-user>;Password=<db-password>;Database={database}_myschool;Encrypt=True;TrustServerCertificate=False;";

                // Reading .Value throws if a picker holds no date. That is caught below. Both
                // bounds are inclusive in the queries.
                DateTime fromDate = FromDatePicker.Date.Value;
                DateTime toDate = ToDatePicker.Date.Value;

                List<CreditItem> creditList = new List<CreditItem>();

                using (SqlConnection conn = new SqlConnection(new_connectionString))
                {
                    conn.Open();

                    // ISNUMERIC together with TRY_CAST > 0 drops blank, text and zero or negative
                    // credits. ORDER BY makes the list alphabetical by head.
                    string query = @"SELECT DISTINCT head_name 
                             FROM ledger_college 
                             WHERE [date_created] >= @FromDate 
                               AND [date_created] <= @ToDate 
                               AND ISNUMERIC(credit) = 1 
                               AND TRY_CAST(credit AS float) > 0
                             ORDER BY head_name";

                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@FromDate", fromDate);
                        cmd.Parameters.AddWithValue("@ToDate", toDate);

                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string headName = reader["head_name"].ToString();

                                // A second connection is needed because the head reader still has
                                // the first connection open. This adds one open and one query per
                                // head.
                                using (SqlConnection sumConn = new SqlConnection(new_connectionString))
                                {
                                    sumConn.Open();

                                    // Uses the same filters as the head query, so each listed head
                                    // has at least one positive credit to add up.
                                    string sumQuery = @"SELECT SUM(TRY_CAST(credit AS float)) 
                                                FROM ledger_college 
                                                WHERE [date_created] >= @FromDate 
                                                  AND [date_created] <= @ToDate 
                                                  AND ISNUMERIC(credit) = 1 
                                                  AND TRY_CAST(credit AS float) > 0 
                                                  AND head_name = @HeadName";

                                    using (SqlCommand sumCmd = new SqlCommand(sumQuery, sumConn))
                                    {
                                        sumCmd.Parameters.AddWithValue("@FromDate", fromDate);
                                        sumCmd.Parameters.AddWithValue("@ToDate", toDate);
                                        sumCmd.Parameters.AddWithValue("@HeadName", headName);

                                        object sumResult = sumCmd.ExecuteScalar();
                                        // SUM returns NULL only when no row matches, and that maps
                                        // to 0. For example, credits "1500", "250.5" and "abc"
                                        // under one head give 1750.5, shown as "1,750.50 PKR".
                                        double totalAmount = sumResult != DBNull.Value ? Convert.ToDouble(sumResult) : 0;

                                        creditList.Add(new CreditItem
                                        {
                                            HeadName = headName,
                                            Amount = $"{totalAmount:N2} PKR"
                                        });
                                    }
                                }
                            }
                        }
                    }
                }

                // Binds a new list, replacing any rows from an earlier click.
                CreditCollection.ItemsSource = creditList;

                // 🔹 Calculate and show grand total
                double grandTotal = creditList.Sum(item =>
                {
                    double value;
                    // The grand total is rebuilt from the display strings. " PKR" is stripped and
                    // the rest parsed with the current culture. Any string that fails to parse
                    // counts as 0.
                    return double.TryParse(item.Amount.Replace(" PKR", "").Trim(), out value) ? value : 0;
                });

                TotalCreditLabel.Text = $"{grandTotal:N2} PKR";
            }
            catch (Exception ex)
            {
                // The alert call is not awaited, so the method returns while it is still showing.
                DisplayAlert("Error", "Failed to load credit data.\n" + ex.Message, "OK");
            }
        }


        /// <summary>
        /// Mirrors LoadCreditData, but reads the debit column into DebitCollection and
        /// TotalDebitLabel. The same two-pass query, per-head connection and string-parsed grand
        /// total apply.
        /// </summary>
        private void LoadDebitData()
        {
            try
            {
                string database = pincode;
                string new_connectionString = $"Server=db.school.example,1433;User Id=<db-user>;Password=<db-password>;Database={database}_myschool;Encrypt=True;TrustServerCertificate=False;";

                DateTime fromDate = FromDatePicker.Date.Value;
                DateTime toDate = ToDatePicker.Date.Value;

                List<CreditItem> debitList = new List<CreditItem>();

                using (SqlConnection conn = new SqlConnection(new_connectionString))
                {
                    conn.Open();

                    string query = @"SELECT DISTINCT head_name 
                             FROM ledger_college 
                             WHERE [date_created] >= @FromDate 
                               AND [date_created] <= @ToDate 
                               AND ISNUMERIC(debit) = 1 
                               AND TRY_CAST(debit AS float) > 0
                             ORDER BY head_name";

                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@FromDate", fromDate);
                        cmd.Parameters.AddWithValue("@ToDate", toDate);

                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string headName = reader["head_name"].ToString();

                                // Opened per head for the same reason as in the credit loader: the
                                // outer reader still holds conn.
                                using (SqlConnection sumConn = new SqlConnection(new_connectionString))
                                {
                                    sumConn.Open();

                                    string sumQuery = @"SELECT SUM(TRY_CAST(debit AS float)) 
                                                FROM ledger_college 
                                                WHERE [date_created] >= @FromDate 
                                                  AND [date_created] <= @ToDate 
                                                  AND ISNUMERIC(debit) = 1
                                                  AND TRY_CAST(debit AS float) > 0 
                                                  AND head_name = @HeadName";

                                    using (SqlCommand sumCmd = new SqlCommand(sumQuery, sumConn))
                                    {
                                        sumCmd.Parameters.AddWithValue("@FromDate", fromDate);
                                        sumCmd.Parameters.AddWithValue("@ToDate", toDate);
                                        sumCmd.Parameters.AddWithValue("@HeadName", headName);

                                        object sumResult = sumCmd.ExecuteScalar();
                                        // A head with no matching debits would give NULL here and
                                        // become 0. The head query's filters already make such a
                                        // head unlikely to appear.
                                        double totalAmount = sumResult != DBNull.Value ? Convert.ToDouble(sumResult) : 0;

                                        debitList.Add(new CreditItem
                                        {
                                            HeadName = headName,
                                            Amount = $"{totalAmount:N2} PKR"
                                        });
                                    }
                                }
                            }
                        }
                    }
                }

                DebitCollection.ItemsSource = debitList;

                // 🔹 Calculate and show grand total
                double grandTotal = debitList.Sum(item =>
                {
                    double value;
                    // Parses the formatted amount back, exactly as the credit total does. A value
                    // that cannot be parsed adds 0.
                    return double.TryParse(item.Amount.Replace(" PKR", "").Trim(), out value) ? value : 0;
                });

                TotalDebitLabel.Text = $"{grandTotal:N2} PKR";
            }
            catch (Exception ex)
            {
                DisplayAlert("Error", "Failed to load debit data.\n" + ex.Message, "OK");
            }
        }
    }
}
