namespace Tests;

/// <summary>"Mark Me!": the teacher marks arrival and departure on the latest row of the local staff register.</summary>
public class PresenceTests
{
    const string Nic = "35202-1";

    // Job 6: arrival then departure mark today's meetings and times on the latest row of the
    // teacher's nic only; a second arrival is refused, and a holiday blocks arrival.
    [Fact]
    public void ArrivalThenDepartureMarkTheLatestRow()
    {
        int day = DateTime.Now.Day;
        using var phone = new Phone();
        Register(Nic);                // serial 1: an older row of the teacher
        Register(Nic);                // serial 2: the latest
        Register("99999-9");          // serial 3: another staff member's
        phone.SignIn();
        phone.Tap("Mark Me!");

        string screen = phone.Tap("Mark My Arrival");
        Assert.DoesNotContain("alert:", screen);
        Assert.Contains("Arrival\nP\n", screen);
        Assert.Equal("P", Cell($"{day}_1st", 2));
        Assert.NotNull(Cell($"{day}_arrival", 2));
        Assert.Null(Cell($"{day}_departure", 2));

        screen = phone.Tap("Mark My Departure");
        Assert.DoesNotContain("alert:", screen);
        Assert.Contains("Departure\nP\n", screen);
        Assert.Equal("P", Cell($"{day}_2nd", 2));
        Assert.NotNull(Cell($"{day}_departure", 2));
        foreach (int other in new[] { 1, 3 })
            Assert.Equal("", Cell($"{day}_1st", other) + Cell($"{day}_arrival", other) + Cell($"{day}_2nd", other) + Cell($"{day}_departure", other));

        string arrival = Cell($"{day}_arrival", 2);
        Assert.Contains("alert: Alert | Arrival already marked. Update not allowed.", phone.Tap("Mark My Arrival"));
        Assert.Equal(arrival, Cell($"{day}_arrival", 2));

        Phone.Sql(Phone.Local, $"INSERT INTO staff_register (nic, [{day}_1st]) VALUES ('{Nic}', 'X')");   // serial 4
        Assert.Contains("alert: Holiday Alert | Today is a holiday, arrival marking is not allowed.", phone.Tap("Mark My Arrival"));
        Assert.Equal("X", Cell($"{day}_1st", 4));
        Assert.Null(Cell($"{day}_arrival", 4));
    }

    // Branches of departure: refused on a holiday (today's 2nd meeting 'X') and when already marked.
    [Fact]
    public void DepartureIsRefusedOnHolidayAndWhenAlreadyMarked()
    {
        int day = DateTime.Now.Day;
        using var phone = new Phone();
        Phone.Sql(Phone.Local, $"INSERT INTO staff_register (nic, [{day}_2nd]) VALUES ('{Nic}', 'X')");
        phone.SignIn();
        phone.Tap("Mark Me!");
        Assert.Contains("alert: Holiday Alert | Today is a holiday, departure marking is not allowed.", phone.Tap("Mark My Departure"));
        Assert.Null(Cell($"{day}_departure", 1));

        Phone.Sql(Phone.Local, $"INSERT INTO staff_register (nic, [{day}_departure]) VALUES ('{Nic}', '2026-01-01 14:00:00')");
        Assert.Contains("alert: Alert | Departure already marked. Update not allowed.", phone.Tap("Mark My Departure"));
        Assert.Null(Cell($"{day}_2nd", 2));
    }

    // A teacher without a picture (empty picture_path) still marks arrival on the register row of the nic.
    [Fact]
    public void ArrivalWithoutPictureMarksTheRegister()
    {
        int day = DateTime.Now.Day;
        using var phone = new Phone();
        Phone.Sql(Phone.Central, "UPDATE pincode_teacher_accounts SET picture_path = '' WHERE number = '7'");
        Register(Nic);
        phone.SignIn();
        phone.Tap("Mark Me!");
        Assert.DoesNotContain("alert:", phone.Tap("Mark My Arrival"));
        Assert.Equal("P", Cell($"{day}_1st", 1));
    }

    static void Register(string nic) => Phone.Sql(Phone.Local, "INSERT INTO staff_register (nic) VALUES (@nic)", ("@nic", nic));

    static string Cell(string column, int serial) =>
        Phone.Value(Phone.Local, $"SELECT [{column}] FROM staff_register WHERE serial = {serial}") is { Length: > 0 } value ? value : null;
}
