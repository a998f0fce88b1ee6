namespace Tests;

/// <summary>"Allot Homework": today's homework of a class and subject in the central pincode_homework, and its WhatsApp message.</summary>
public class HomeworkTests
{
    static string Today => DateTime.Now.ToString("yyyy-MM-dd");

    // Job 8: an empty homework is refused; a submit inserts today's row, offers WhatsApp with the
    // homework in the message; the same class and subject submitted again later updates that row.
    [Fact]
    public void HomeworkIsSavedSentThroughWhatsAppAndUpdated()
    {
        using var phone = new Phone();
        phone.SignIn();
        phone.Tap("Allot Homework");
        phone.Pick("", "5A");
        phone.Pick("", "Math", 1);
        Assert.Contains("alert: Error | Please fill in all fields.", phone.Tap("✅ Submit"));
        Assert.Equal("0", Count());

        Type(phone, "Read chapter 2 & do Q1?");
        Assert.Contains("alert: Success | Homework has been successfully submitted. Do you want to send this through WhatsApp? | [Yes] [No]", phone.Tap("✅ Submit"));
        Assert.Equal("1", Count());
        string serial = Row("serial");
        Assert.Equal($"12345|Amina Khan|5A|Math|Read chapter 2 & do Q1?|{Today}", Row("pincode || '|' || teacher || '|' || curr_class || '|' || subject || '|' || homework || '|' || [date]"));

        Assert.StartsWith("== WhatsAppSmsPage", phone.Send("yes"));
        string open = phone.Tap("Send through WhatsApp").Split('\n').Single(l => l.StartsWith("open: "));
        Assert.StartsWith("open: whatsapp://send?text=", open);
        Assert.Equal("Homework\nClass: 5A\nSubject: Math\nRead chapter 2 & do Q1?", Uri.UnescapeDataString(open["open: whatsapp://send?text=".Length..]));

        phone.Send("back");
        phone.Send("back");
        phone.Tap("Allot Homework");
        phone.Pick("", "5A");
        Assert.Contains("editor: Read chapter 2 & do Q1?", phone.Pick("", "Math", 1));
        Type(phone, "Read chapter 3");
        Assert.Contains("alert: Success | Homework has been successfully updated.", phone.Tap("✅ Submit"));
        phone.Send("no");
        Assert.Equal("1", Count());
        Assert.Equal(serial, Row("serial"));
        Assert.Equal("Read chapter 3", Row("homework"));
    }

    // Issue 9: after a class change the subject picker keeps its index; the homework and serial of
    // the subject now shown are loaded, so the new class's homework is inserted and the previous
    // class's row stays as it was.
    [Fact]
    public void ChangingClassKeepsThePreviousClassHomework()
    {
        using var phone = new Phone();
        OpenEnglishOf5AWithItsHomework(phone);
        Assert.Contains("picker: Science | Urdu, Science", phone.Pick("", "6B"));

        Type(phone, "Plants worksheet");
        Assert.Contains("Homework has been successfully submitted.", phone.Tap("✅ Submit"));
        phone.Send("no");
        Assert.Equal("Essay on spring", Phone.Value(Phone.Central, "SELECT homework FROM pincode_homework WHERE serial = 1"));
        Assert.Equal("Plants worksheet", Phone.Value(Phone.Central, "SELECT homework FROM pincode_homework WHERE curr_class = '6B' AND subject = 'Science'"));
        Assert.Equal("2", Count());
    }

    // A teacher without a picture (empty picture_path) still has the name stored with the homework.
    [Fact]
    public void HomeworkOfATeacherWithoutPictureKeepsTheTeachersName()
    {
        using var phone = new Phone();
        Phone.Sql(Phone.School, "UPDATE teacher_accounts SET picture_path = '' WHERE number = '7'");
        phone.SignIn();
        phone.Tap("Allot Homework");
        phone.Pick("", "5A");
        phone.Pick("", "Math", 1);
        Type(phone, "Read chapter 2");
        Assert.Contains("Homework has been successfully submitted.", phone.Tap("✅ Submit"));
        phone.Send("no");
        Assert.Equal("Amina Khan", Row("teacher"));
    }

    // When loading the homework of a newly chosen class fails (the table is out of reach for a moment),
    // the serial found for the previous class is not kept: the submit inserts, the other row stays.
    [Fact]
    public void FailedLoadAfterClassChangeDoesNotOverwriteThePreviousClassHomework()
    {
        using var phone = new Phone();
        OpenEnglishOf5AWithItsHomework(phone);
        Phone.Sql(Phone.Central, "ALTER TABLE pincode_homework RENAME TO pincode_homework_away");
        Assert.Contains("SQL Error", phone.Pick("", "6B"));
        Phone.Sql(Phone.Central, "ALTER TABLE pincode_homework_away RENAME TO pincode_homework");

        Type(phone, "Plants worksheet");
        Assert.Contains("Homework has been successfully submitted.", phone.Tap("✅ Submit"));
        phone.Send("no");
        Assert.Equal("Essay on spring", Phone.Value(Phone.Central, "SELECT homework FROM pincode_homework WHERE serial = 1"));
        Assert.Equal("2", Count());
    }

    /// <summary>Today's English homework of 5A in the table, and the page showing it; the teacher also teaches Science in 6B.</summary>
    static void OpenEnglishOf5AWithItsHomework(Phone phone)
    {
        Phone.Sql(Phone.School, "UPDATE teacher_accounts SET class4 = '6B', subject4 = 'Science' WHERE number = '7'");
        Phone.Sql(Phone.Central, "INSERT INTO pincode_homework (pincode, teacher, curr_class, subject, homework, [date]) " +
            "VALUES ('12345', 'Amina Khan', '5A', 'English', 'Essay on spring', @date)", ("@date", Today));
        phone.SignIn();
        phone.Tap("Allot Homework");
        phone.Pick("", "5A");
        Assert.Contains("editor: Essay on spring", phone.Pick("", "English", 1));
    }

    static void Type(Phone phone, string text) => phone.Send($"type {phone.Number("editor")} {text}");

    static string Count() => Phone.Value(Phone.Central, "SELECT COUNT(*) FROM pincode_homework");

    static string Row(string columns) => Phone.Value(Phone.Central, $"SELECT {columns} FROM pincode_homework");
}
