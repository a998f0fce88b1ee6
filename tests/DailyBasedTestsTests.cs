using System.Text.RegularExpressions;

namespace Tests;

/// <summary>Daily based tests: total and pass marks, each student's marks, and the result sent through WhatsApp.</summary>
public class DailyBasedTestsTests
{
    [Fact]
    public void MarksAreStoredAndSentThroughWhatsAppAsPassOrFail()
    {
        using var phone = new Phone();
        // Math is subject 3 of class 5A; roll 1 of 6B has the same subject and must stay as it is.
        const string subjects = "'English', 'Urdu', 'Math'";
        Phone.Sql(Phone.School, "INSERT INTO daily_based_tests (roll_number, name, curr_class, exam_sub1, exam_sub2, exam_sub3) VALUES " +
            $"(1, 'Ali', '5A', {subjects}), (2, 'Sara', '5A', {subjects}), (3, 'Omar', '5A', {subjects}), (4, 'Hina', '5A', {subjects}), (1, 'Zain', '6B', {subjects})");
        OpenMarksEntryOfMathIn5A(phone);

        string[] typed = { "35", "12", "20", "A" };  // rolls 1-4
        int first = phone.Number("entry");
        for (int i = 0; i < typed.Length; i++)
            phone.Send($"type {first + i} {typed[i]}");
        Assert.Contains("Examination records have been updated. Do you want to send this through WhatsApp? | [Yes] [No]", phone.Tap("Update Now"));
        phone.Send("yes");
        var open = Regex.Match(phone.Tap("Send through WhatsApp"), @"^open: whatsapp://send\?text=(\S+)$", RegexOptions.Multiline);

        Assert.True(open.Success, phone.Screen);
        Assert.Equal("Daily Based Test\nClass: 5A\nSubject: MATH\n1. Ali: 35/50 Pass\n2. Sara: 12/50 Fail\n3. Omar: 20/50 Pass\n4. Hina: A/50 Fail",
            Uri.UnescapeDataString(open.Groups[1].Value));
        string[] stored = { Obtained(1, "5A"), Obtained(2, "5A"), Obtained(3, "5A"), Obtained(4, "5A"), Obtained(1, "6B") };
        Assert.Equal(new[] { "35", "12", "20", "A", "" }, stored);
    }

    [Fact]
    public void EachMarkGoesIntoTheStudentsOwnSubjectColumn()
    {
        using var phone = new Phone();
        // Ali has Math in column 3, Sara in column 1 (her column 3 is Urdu and must stay empty).
        Phone.Sql(Phone.School, "INSERT INTO daily_based_tests (roll_number, name, curr_class, exam_sub1, exam_sub2, exam_sub3) VALUES " +
            "(1, 'Ali', '5A', 'English', 'Urdu', 'Math'), (2, 'Sara', '5A', 'Math', 'English', 'Urdu')");
        OpenMarksEntryOfMathIn5A(phone);
        int first = phone.Number("entry");
        phone.Send($"type {first} 35");
        phone.Send($"type {first + 1} 12");
        Assert.Contains("Examination records have been updated.", phone.Tap("Update Now"));

        Assert.Equal("35", Obtained(1, "5A"));
        Assert.Equal("12", Phone.Value(Phone.School, "SELECT exam_obt1 FROM daily_based_tests WHERE roll_number = 2"));
        Assert.Equal("", Obtained(2, "5A"));
    }

    [Fact]
    public void SubjectsOfAClassStoredWithSpacesAreOffered()
    {
        using var phone = new Phone();
        // The teacher's Math class is stored as ' 5A ', the English one as '5A'.
        Phone.Sql(Phone.Central, "UPDATE pincode_teacher_accounts SET class1 = ' 5A '");
        Open(phone);
        Assert.Contains("picker:  | MATH, ENGLISH\n", phone.Pick("", "5A"));
    }

    [Fact]
    public void ProceedingNeedsClassSubjectAndBothMarksAsNumbers()
    {
        using var phone = new Phone();
        Open(phone);
        Refused(phone, "Selection Error | Please select both class and subject.");
        phone.Pick("", "5A");
        phone.Pick("", "MATH", 1);
        Refused(phone, "Input Error | Please enter both Total Marks and Pass Marks.");
        int total = phone.Number("entry");
        phone.Send($"type {total} 50");
        phone.Send($"type {total + 1} ten");
        Refused(phone, "Input Error | Please enter valid numbers for Total Marks and Pass Marks.");
    }

    static void Open(Phone phone)
    {
        phone.SignIn();
        phone.Tap("Marks Entry!");
        phone.Tap("Daily Based Tests");
    }

    /// <summary>Opens the marks entry of Math in 5A, out of a total of 50 with 20 to pass.</summary>
    static void OpenMarksEntryOfMathIn5A(Phone phone)
    {
        Open(phone);
        phone.Pick("", "5A");
        phone.Pick("", "MATH", 1);
        int total = phone.Number("entry");
        phone.Send($"type {total} 50");
        phone.Send($"type {total + 1} 20");
        phone.Tap("Proceed to Marks Entry");
    }

    /// <summary>Proceed shows this alert and stays on the page.</summary>
    static void Refused(Phone phone, string alert)
    {
        string screen = phone.Tap("Proceed to Marks Entry");
        Assert.Contains("alert: " + alert + " | [OK]", screen);
        Assert.Contains("== SchoolDailyBasedTestsPage", screen);
    }

    static string Obtained(int roll, string currClass) =>
        Phone.Value(Phone.School, $"SELECT exam_obt3 FROM daily_based_tests WHERE roll_number = {roll} AND curr_class = '{currClass}'");
}
