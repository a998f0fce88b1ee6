/*
 * Builds a plain-text result list for one class and subject from the daily_based_tests table in
 * the school's database, then lets the teacher send it through WhatsApp. Class, subject and mark
 * limits come from GlobalData when the page is made, and LoadData starts at once without being
 * awaited. LoadData scans each class row's numbered subject columns for the chosen subject and
 * adds one line per matching student with marks and Pass or Fail. The Send button is enabled only
 * after the text is built, and OnSendClicked passes that text to WhatsApp's send link through the
 * launcher.
 */
using System;
using System.Globalization;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace pkteachers
{
    /// <summary>
    /// Opens from SchoolDailyBasedTestsMarksEntryPage after the marks of a daily based test are
    /// saved. It builds the class's results in that subject from daily_based_tests, shows them and
    /// hands them to WhatsApp, where the teacher picks the class group or a parent.
    /// </summary>
    public partial class WhatsAppDailyBasedTestPage : ContentPage
    {
        string pincode;
        string selectedClass;
        string selectedSubject;
        /// <summary>
        /// Only used in the text as the denominator, e.g. "35/50"; it takes no part in deciding
        /// pass or fail.
        /// </summary>
        int totalMarks;
        int passMarks;
        string message;

        public WhatsAppDailyBasedTestPage()
        {
            InitializeComponent();
            var globalData = GlobalData.Instance;
            pincode = globalData.Pincode;
            selectedClass = globalData.whatsappclass;
            // A missing subject becomes an empty string, so the Trim and ToUpper calls below do
            // not fail on null.
            selectedSubject = (globalData.whatsappsubject ?? "").Trim();
            totalMarks = globalData.totalMarks;
            passMarks = globalData.passMarks;
            LoadData();
        }

        private async void LoadData()
        {
            string connectionString = $"Server=db.example,1433;User Id=app_user;Password=<db-password>;Database={pincode}_myschool;Encrypt=True;TrustServerCertificate=False;";
            // Both sides are upper-cased and trimmed, so " maths" and "MATHS" match.
            string subjectToMatch = selectedSubject.ToUpper();
            var text = new StringBuilder();
            text.Append($"Daily Based Test\nClass: {selectedClass}\nSubject: {selectedSubject}");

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
                                string obtainMarks = null;

                                // Find the selected subject among exam_sub1 to exam_sub25
                                for (int i = 1; i <= 25; i++)
                                {
                                    // A NULL cell reads as DBNull, whose text is empty, so it
                                    // never matches a non-empty subject. The loop stops at the
                                    // first matching slot.
                                    if (reader[$"exam_sub{i}"]?.ToString().Trim().ToUpper() == subjectToMatch)
                                    {
                                        // A NULL marks cell gives an empty string, not null, so
                                        // that student is still listed and counts as Fail.
                                        obtainMarks = reader[$"exam_obt{i}"]?.ToString();
                                        break;
                                    }
                                }

                                // Students without the subject are left out
                                if (obtainMarks != null)
                                {
                                    // Marks that are not a number (e.g. 'A' for absent) count as fail
                                    bool passed = double.TryParse(obtainMarks.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double marks)
                                        && marks >= passMarks;
                                    // For roll 3 with 35 marks out of 50, this adds a line like
                                    // "3. <name>: 35/50 Pass".
                                    text.Append($"\n{reader["roll_number"]}. {reader["name"]}: {obtainMarks}/{totalMarks} {(passed ? "Pass" : "Fail")}");
                                }
                            }
                        }
                    }
                }

                message = text.ToString();
                MessageLabel.Text = message;
                // If loading throws, this is skipped, so the button stays as the layout set it and
                // message stays null.
                SendButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "OK");
            }
        }

        private async void OnSendClicked(object sender, EventArgs e)
        {
            try
            {
                // EscapeDataString percent-encodes the newlines and spaces, so the whole
                // multi-line text travels as the one text value of the link.
                await Launcher.OpenAsync("whatsapp://send?text=" + Uri.EscapeDataString(message));
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "OK");
            }
        }
    }
}
