namespace Tests;

/// <summary>Marks entry on the four pages under Marks Entries, each on its own table of the school.</summary>
public class MarksTests
{
    [Theory]
    [InlineData("School's Examinations", "examination")]
    [InlineData("School Daily Tests", "test_examination")]
    [InlineData("College Examinations", "college_examination")]
    [InlineData("College Daily Tests", "test_examination_college")]
    public void OralAndWrittenMarksGiveObtainInTheSubjectsColumns(string page, string table)
    {
        using var phone = new Phone();
        // Math is subject 3 of class 5A; roll 1 of 6B has the same subject and must stay as it is.
        const string subjects = "'English', 'Urdu', 'Math', '100'";
        Phone.Sql(Phone.School, $"INSERT INTO {table} (roll_number, name, curr_class, exam_sub1, exam_sub2, exam_sub3, exam_tot3) VALUES " +
            $"(1, 'Ali', '5A', {subjects}), (2, 'Sara', '5A', {subjects}), (3, 'Omar', '5A', {subjects}), (4, 'Hina', '5A', {subjects}), (1, 'Zain', '6B', {subjects})");
        phone.SignIn();
        phone.Tap("Marks Entry!");
        phone.Tap(page);
        phone.Pick("", "5A");
        Assert.Contains("alert: Selection Error | Please select both class and subject. | [OK]", phone.Tap("Update Now"));

        phone.Pick("", "MATH", 1);
        string[] typed = { "12", "30", "A", "40", "15", "A", "A", "A" };  // oral, written for rolls 1-4
        int first = phone.Number("entry");
        for (int i = 0; i < typed.Length; i++)
            phone.Send($"type {first + i} {typed[i]}");
        string screen = phone.Tap("Update Now");

        Assert.Contains("alert: Success | Examination records have been updated. | [OK]", screen);
        Assert.Contains("button: Update Now (disabled)", screen);  // marks now exist
        string[] stored = { Marks(table, 1, "5A"), Marks(table, 2, "5A"), Marks(table, 3, "5A"), Marks(table, 4, "5A"), Marks(table, 1, "6B") };
        Assert.Equal(new[] { "12/30/42", "/40/40", "15//15", "//A", "//" }, stored);
    }

    [Theory]
    [InlineData("School's Examinations", "examination")]
    [InlineData("School Daily Tests", "test_examination")]
    [InlineData("College Examinations", "college_examination")]
    [InlineData("College Daily Tests", "test_examination_college")]
    public void MarksGoToEachStudentsOwnColumnsOfTheSubject(string page, string table)
    {
        using var phone = new Phone();
        // Math is subject 3 of roll 1 but subject 1 of roll 2, whose subject 3 is Urdu with its marks.
        Phone.Sql(Phone.School, $"INSERT INTO {table} (roll_number, name, curr_class, exam_sub1, exam_sub2, exam_sub3, exam_oral3, exam_written3, exam_obt3) VALUES " +
            "(1, 'Ali', '5A', 'English', 'Urdu', 'Math', NULL, NULL, NULL), (2, 'Sara', '5A', 'Math', 'English', 'Urdu', '5', '6', '11')");
        Open(phone, page);
        Type(phone, "12", "30", "15", "20");

        Assert.Contains("alert: Success | Examination records have been updated. | [OK]", phone.Tap("Update Now"));
        Assert.Equal(new[] { "12/30/42", "15/20/35", "5/6/11" }, new[] { Marks(table, 1, "5A"), Marks(table, 2, "5A", 1), Marks(table, 2, "5A") });
    }

    [Theory]
    [InlineData("School's Examinations", "examination")]
    [InlineData("School Daily Tests", "test_examination")]
    [InlineData("College Examinations", "college_examination")]
    [InlineData("College Daily Tests", "test_examination_college")]
    public void AnUpdateThatFailsForALaterStudentSavesNothing(string page, string table)
    {
        using var phone = new Phone();
        const string subjects = "'English', 'Urdu', 'Math'";
        Phone.Sql(Phone.School, $"INSERT INTO {table} (roll_number, name, curr_class, exam_sub1, exam_sub2, exam_sub3) VALUES (1, 'Ali', '5A', {subjects}), (2, 'Sara', '5A', {subjects})");
        Open(phone, page);
        Type(phone, "12", "30", "abc", "20");  // a mark that is not a number for roll 2
        Assert.Contains("alert: Error | An error occurred: ", phone.Tap("Update Now"));
        Assert.Equal(new[] { "//", "//" }, new[] { Marks(table, 1, "5A"), Marks(table, 2, "5A") });

        // Roll 2's subject is renamed after the list was shown: its marks must not go to subject 1.
        Type(phone, "12", "30", "15", "20");
        Phone.Sql(Phone.School, $"UPDATE {table} SET exam_sub3 = 'Maths' WHERE roll_number = 2");
        Assert.Contains("alert: Error | An error occurred: Subject MATH was not found for roll number 2. | [OK]", phone.Tap("Update Now"));
        Assert.Equal(new[] { "//", "//", "//" }, new[] { Marks(table, 1, "5A"), Marks(table, 2, "5A"), Marks(table, 2, "5A", 1) });
    }

    /// <summary>Opens the page and chooses class 5A and subject Math.</summary>
    static void Open(Phone phone, string page)
    {
        phone.SignIn();
        phone.Tap("Marks Entry!");
        phone.Tap(page);
        phone.Pick("", "5A");
        phone.Pick("", "MATH", 1);
    }

    /// <summary>Types oral and written marks into the rows on the screen, in order.</summary>
    static void Type(Phone phone, params string[] typed)
    {
        int first = phone.Number("entry");
        for (int i = 0; i < typed.Length; i++)
            phone.Send($"type {first + i} {typed[i]}");
    }

    /// <summary>Oral/written/obtain of this subject number for this student, an empty part for NULL.</summary>
    static string Marks(string table, int roll, string currClass, int subject = 3) =>
        string.Join("/", new[] { "oral", "written", "obt" }.Select(part =>
            Phone.Value(Phone.School, $"SELECT exam_{part}{subject} FROM {table} WHERE roll_number = {roll} AND curr_class = '{currClass}'")));
}
