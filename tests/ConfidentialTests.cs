using System.Text.RegularExpressions;

namespace Tests;

/// <summary>
/// Job 13: "Confidential Data", open to admins only: the credit and debit of each head, and their
/// totals, between two dates (both end days included), for the school (ledger) and the college
/// (ledger_college), in all or for the user whose first two letters begin the folio.
/// </summary>
public class ConfidentialTests
{
    const string Tiles = "[1] tap: School Credit/Debit By Total\n[2] tap: School Credit/Debit By Users\n" +
        "[3] tap: College Credit/Debit By Total\n[4] tap: College Credit/Debit By Users\n";

    /// <summary>
    /// Both ledgers hold heads whose only rows in range fall on the From day (1 March) or on the
    /// To day (31 March), rows inside, and rows and heads on the days just outside; folios start
    /// with AB (Abdul) or ZA (Zainab), in either case.
    /// </summary>
    static void SeedLedgers()
    {
        const string columns = " (head_name, date_created, credit, debit, folio) VALUES ";
        Phone.Sql(Phone.School, "INSERT INTO ledger" + columns +
            "('Fees', '2025-03-01', 1000, 0, 'AB-1'), ('Donations', '2025-03-31', 500, 0, 'ab-2'), ('Canteen', '2025-03-15', 300, 0, 'ZA-3'), " +
            "('Fees', '2025-02-28', 7000, 0, 'AB-4'), ('Fees', '2025-04-01', 9000, 0, 'AB-5'), ('Grants', '2025-02-28', 50, 0, 'AB-6'), " +
            "('Salary', '2025-03-31', 0, 2000, 'AB-7'), ('Rent', '2025-03-01', 0, 250.5, 'ZA-8'), ('Stationery', '2025-03-01', 0, 40, 'AB-9'), " +
            "('Books', '2025-04-01', 0, 80, 'AB-10')");
        Phone.Sql(Phone.School, "INSERT INTO ledger_college" + columns +
            "('Tuition', '2025-03-01', 4000, 0, 'ZA-1'), ('Admission', '2025-03-31', 2500, 0, 'za-2'), ('Uniforms', '2025-03-10', 600, 0, 'AB-3'), " +
            "('Tuition', '2025-02-28', 7000, 0, 'ZA-4'), ('Tuition', '2025-04-01', 9000, 0, 'ZA-5'), ('Fund', '2025-04-01', 50, 0, 'ZA-6'), " +
            "('Lab', '2025-03-31', 0, 1200, 'ZA-7'), ('Chalk', '2025-03-01', 0, 30, 'ZA-8'), ('Transport', '2025-03-01', 0, 99.99, 'AB-9'), " +
            "('Sports', '2025-02-28', 0, 80, 'ZA-10')");
        Phone.Sql(Phone.School, "INSERT INTO systemized_security ([user]) VALUES ('Zainab'), ('Abdul')");
    }

    /// <summary>Signs in as an admin and opens this tile of Confidential Data.</summary>
    static Phone OpenAsAdmin(string tile)
    {
        var phone = new Phone();
        SeedLedgers();
        Phone.Sql(Phone.School, "UPDATE teacher_accounts SET admin = 'Y' WHERE number = '7'");
        phone.SignIn();
        Assert.Contains(Tiles, phone.Tap("Confidential Data"));
        phone.Tap(tile);
        return phone;
    }

    /// <summary>Sets From 2025-03-01 and To 2025-03-31, picks the user if given, taps Show Data; returns what the page shows after the button.</summary>
    static string ShowMarch(Phone phone, string user = null)
    {
        phone.Send($"date {phone.Number("date")} 2025-03-01");
        phone.Send($"date {phone.Number("date", skip: 1)} 2025-03-31");
        if (user != null)
            phone.Pick("", user);
        var button = Regex.Match(phone.Screen, @"\[(\d+)\] button: [^\n]*Show Data\n");
        string screen = phone.Send($"tap {button.Groups[1].Value}");
        return screen[(screen.IndexOf("Show Data\n") + "Show Data\n".Length)..];
    }

    [Fact]
    public void ANonAdminSeesTheFourTilesDisabled()
    {
        using var phone = new Phone();
        phone.SignIn();
        string screen = phone.Tap("Confidential Data");
        Assert.Contains(Tiles.Replace("\n", " (disabled)\n"), screen);
        Assert.Contains("error: [1] is disabled", phone.Send("tap 1"));
    }

    [Fact]
    public void TheTilesStayDisabledWhenTheAdminCheckFails()
    {
        using var phone = new Phone();
        phone.SignIn();
        Phone.Sql(Phone.School, "DROP TABLE teacher_accounts");
        Assert.Contains(Tiles.Replace("\n", " (disabled)\n"), phone.Tap("Confidential Data"));
    }

    [Fact]
    public void SchoolByTotalSumsEachHeadAndTheTotalsFromTheFromDayToTheToDay()
    {
        using var phone = OpenAsAdmin("School Credit/Debit By Total");
        Assert.Equal(
            "💰 Credit / Income\n  - Canteen | 300.00 PKR\n  - Donations | 500.00 PKR\n  - Fees | 1,000.00 PKR\nTotal Credit:\n1,800.00 PKR\n" +
            "💸 Debit / Expenditures\n  - Rent | 250.50 PKR\n  - Salary | 2,000.00 PKR\n  - Stationery | 40.00 PKR\nTotal Debit:\n2,290.50 PKR\n",
            ShowMarch(phone));
    }

    [Fact]
    public void SchoolByUserSumsOnlyTheRowsWhoseFolioStartsWithTheUsersFirstTwoLetters()
    {
        using var phone = OpenAsAdmin("School Credit/Debit By Users");
        Assert.Equal(
            "  - Donations | 500.00 PKR\n  - Fees | 1,000.00 PKR\n1,500.00 PKR\n  - Salary | 2,000.00 PKR\n  - Stationery | 40.00 PKR\n2,040.00 PKR\n",
            ShowMarch(phone, "Abdul"));
    }

    [Fact]
    public void CollegeByTotalSumsTheCollegeLedgerFromTheFromDayToTheToDay()
    {
        using var phone = OpenAsAdmin("College Credit/Debit By Total");
        Assert.Equal(
            "💰 Credit / Income\n  - Admission | 2,500.00 PKR\n  - Tuition | 4,000.00 PKR\n  - Uniforms | 600.00 PKR\nTotal Credit:\n7,100.00 PKR\n" +
            "💸 Debit / Expenditures\n  - Chalk | 30.00 PKR\n  - Lab | 1,200.00 PKR\n  - Transport | 99.99 PKR\nTotal Debit:\n1,329.99 PKR\n",
            ShowMarch(phone));
    }

    [Fact]
    public void CollegeByUserSumsOnlyTheUsersCollegeRows()
    {
        using var phone = OpenAsAdmin("College Credit/Debit By Users");
        Assert.Equal(
            "💰 Credit / Income\n  - Admission | 2,500.00 PKR\n  - Tuition | 4,000.00 PKR\nTotal Credit:\n6,500.00 PKR\n" +
            "💸 Debit / Expenditures\n  - Chalk | 30.00 PKR\n  - Lab | 1,200.00 PKR\nTotal Debit:\n1,230.00 PKR\n",
            ShowMarch(phone, "Zainab"));
    }
}
