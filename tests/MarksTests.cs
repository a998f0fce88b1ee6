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

    /// <summary>Oral/written/obtain of subject 3 for this student, an empty part for NULL.</summary>
    static string Marks(string table, int roll, string currClass) =>
        string.Join("/", new[] { "oral", "written", "obt" }.Select(part =>
            Phone.Value(Phone.School, $"SELECT exam_{part}3 FROM {table} WHERE roll_number = {roll} AND curr_class = '{currClass}'")));
}
