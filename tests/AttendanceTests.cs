/*
 * Tests the attendance flow. Each test seeds std_register, signs in and opens the attendance page
 * through OpenAttendance, picks a section and a class, then taps one of the four buttons in Pages.
 * It then checks both the screen text and the day's cells, read back with Cell and Cells. Today's
 * columns are named from the current day of the month, so every read and update targets the same
 * pair of columns, [Day_1st] and [Day_2nd]. SetToday presets those cells before each button,
 * because all four pages write into the same two columns of each student's row.
 */
namespace Tests;

/// <summary>Job 9: "Mark Attendance!" and its Present, Sick, Leave and Absent pages.</summary>
public class AttendanceTests
{
    /// <summary>
    /// Fixed when the class is first used, so every test in a run addresses the same day's columns;
    /// on the 5th of a month the names become [5_1st] and [5_2nd].
    /// </summary>
    static readonly int Day = DateTime.Now.Day;

    // The button on the attendance page and the code its page writes.
    static readonly (string Button, string Code)[] Pages =
        { ("Mark Present", "P"), ("Mark Sick", "S"), ("Mark Leave", "L"), ("Mark Absent", "A") };

    /// <summary>
    /// High Section ('admission'): class 5A, and class 6B with students 1-3 in 2025/1 (the latest)
    /// and in 2024/12; Primary Section: class 1C; College Section: class FSc.
    /// </summary>
    static void SeedRegister()
    {
        // The 6B students are entered for two months so that the tests can check that marking
        // touches only the 2025/1 rows. 5A is listed before 6B, which is why the picker assertions
        // expect 5A to be chosen first.
        Phone.Sql(Phone.School, "INSERT INTO std_register (add_num, name, father, curr_class, withdrawal, year, month_number) VALUES " +
            "(1, 'Ali', 'Bashir', '6B', 'admission', 2025, 1), (2, 'Sara', 'Umar', '6B', 'admission', 2025, 1), (3, 'Omar', 'Tariq', '6B', 'admission', 2025, 1), " +
            "(1, 'Ali', 'Bashir', '6B', 'admission', 2024, 12), (2, 'Sara', 'Umar', '6B', 'admission', 2024, 12), (3, 'Omar', 'Tariq', '6B', 'admission', 2024, 12), " +
            "(9, 'Hina', 'Saeed', '5A', 'admission', 2025, 1), (8, 'Bilal', 'Aslam', '1C', 'addprimary', 2025, 1), (7, 'Nadia', 'Riaz', 'FSc', 'addcollege', 2025, 1)");
    }

    /// <summary>Today's cell of a student's 6B row: 1st or 2nd meeting, "" when empty.</summary>
    static string Cell(int addNum, string meeting, int year = 2025, int month = 1) =>
        Phone.Value(Phone.School, $"SELECT [{Day}_{meeting}] FROM std_register WHERE add_num = {addNum} AND curr_class = '6B' AND year = {year} AND month_number = {month}");

    /// <summary>
    /// An untouched row reads "/", a full day marked P reads "P/P", and a half day reads "/P". The
    /// defaults of Cell keep this on the 2025/1 row.
    /// </summary>
    static string Cells(int addNum) => Cell(addNum, "1st") + "/" + Cell(addNum, "2nd");

    /// <summary>
    /// Matches on add_num alone, so the same values land in both the 2025/1 and 2024/12 rows of
    /// that student. A null argument is sent as DBNull, so the cell becomes SQL NULL, which the
    /// assertions read as empty.
    /// </summary>
    static void SetToday(int addNum, string first, string second) =>
        Phone.Sql(Phone.School, $"UPDATE std_register SET [{Day}_1st] = @first, [{Day}_2nd] = @second WHERE add_num = {addNum}",
            ("@first", (object)first ?? DBNull.Value), ("@second", (object)second ?? DBNull.Value));

    /// <summary>
    /// Seeds between creating the Phone and signing in, then taps the home button; each caller
    /// disposes the returned Phone with using.
    /// </summary>
    static Phone OpenAttendance()
    {
        var phone = new Phone();
        SeedRegister();
        phone.SignIn();
        phone.Tap("Mark Attendance!");
        return phone;
    }

    [Fact]
    public void ChoosingASectionListsTheClassesOfThatSection()
    {
        using var phone = OpenAttendance();
        // The first argument of Pick is the picker's current value and the second the new one. The
        // assertion expects the chosen class before the bar and the section's classes after it, so
        // choosing High Section selects 5A out of 5A and 6B.
        Assert.Contains("picker: 5A | 5A, 6B\n", phone.Pick("", "High Section"));
        Assert.Contains("picker: 1C | 1C\n", phone.Pick("High Section", "Primary Section"));
        Assert.Contains("picker: FSc | FSc\n", phone.Pick("Primary Section", "College Section"));
    }

    [Fact]
    public void EachPageMarksExactlyTheTickedStudentsFullDayAndHalfDayOnTheLatestMonth()
    {
        using var phone = OpenAttendance();
        phone.Pick("", "High Section");
        phone.Pick("5A", "6B");
        foreach (var (button, code) in Pages)
        {
            // Clears all three students in both months, so each button's page starts from empty
            // rows whatever the previous iteration wrote.
            for (int student = 1; student <= 3; student++)
                SetToday(student, null, null);
            string page = phone.Tap(button);
            // Every page starts with the three 6B students unticked, in add_num order, each shown
            // as number, name and father.
            Assert.Contains("  - [3] check: [ ] | 1: Ali / Bashir\n  - [4] check: [ ] | 2: Sara / Umar\n  - [5] check: [ ] | 3: Omar / Tariq\n", page);

            phone.Check("2: Sara");
            Assert.Contains("alert: Success", phone.Tap("Mark Full"));
            Assert.Equal($"{code}/{code}", Cells(2));

            // Sara is ticked again for the half day; her 2nd meeting already holds the code, so
            // she stays {code}/{code}, while Omar's empty row gets only the 2nd meeting.
            phone.Check("2: Sara");
            phone.Check("3: Omar");
            Assert.Contains("alert: Success", phone.Tap("Mark Half"));
            Assert.Equal($"/{code}", Cells(3));

            Assert.Equal($"{code}/{code}", Cells(2));
            Assert.Equal("/", Cells(1));
            // Ali was never ticked and no 2024/12 cell changed, so each button writes only the
            // ticked students' cells, and only on the latest month.
            Assert.Equal("", Cell(2, "1st", 2024, 12) + Cell(2, "2nd", 2024, 12) + Cell(3, "2nd", 2024, 12));
            phone.Send("back");
        }
    }

    [Fact]
    public void WithoutAClassEachButtonAsksForTheSelection()
    {
        using var phone = OpenAttendance();
        foreach (var (button, _) in Pages)
        {
            string screen = phone.Tap(button);
            Assert.Contains("alert: Selection Required |", screen);
            Assert.Contains("== markattendancepage:", screen);
        }
        // A section without classes leaves no class chosen, even after another section's class.
        phone.Pick("", "High Section");
        Assert.Contains("picker:  | \n", phone.Pick("High Section", "Nursery Section"));
        Assert.Contains("alert: Selection Required |", phone.Tap("Mark Present"));
    }

    [Fact]
    public void FullDayKeepsAHolidayInThe2ndMeetingAndStopsAtAHolidayInThe1st()
    {
        using var phone = OpenAttendance();
        phone.Pick("", "High Section");
        phone.Pick("5A", "6B");
        foreach (var (button, code) in Pages)
        {
            SetToday(1, null, "X");
            SetToday(2, "X", null);
            SetToday(3, null, null);
            phone.Tap(button);
            phone.Check("1: Ali");
            phone.Check("2: Sara");
            phone.Check("3: Omar");
            // The assertions expect the students to be handled in list order. Ali gets the code in
            // the 1st meeting and keeps his X in the 2nd, and Sara's X in the 1st stops the run.
            // Omar therefore stays empty and no Success alert appears.
            Assert.DoesNotContain("alert: Success", phone.Tap("Mark Full"));
            Assert.Equal($"{code}/X", Cells(1));
            Assert.Equal("X/", Cells(2));
            Assert.Equal("/", Cells(3));
            phone.Send("back");
        }
    }

    [Fact]
    public void HalfDayOnAHolidayShowsHolidayAndWritesNothing()
    {
        using var phone = OpenAttendance();
        phone.Pick("", "High Section");
        phone.Pick("5A", "6B");
        foreach (var (button, _) in Pages)
        {
            SetToday(1, null, "X");
            SetToday(2, null, null);
            phone.Tap(button);
            phone.Check("1: Ali");
            phone.Check("2: Sara");
            // One ticked student with X in the 2nd meeting is enough to bring up the Holiday
            // alert, and even Sara, whose cells are empty, stays unmarked.
            string screen = phone.Tap("Mark Half");
            Assert.Contains("alert: Holiday |", screen);
            Assert.DoesNotContain("alert: Success", screen);
            Assert.Equal("/X", Cells(1));
            Assert.Equal("/", Cells(2));
            phone.Send("back");
        }
    }
}
