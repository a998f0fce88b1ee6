/*
 * Tests the syllabus screen, which lists only the signed-in pincode's classes and, for each pick,
 * either loads the class's file into the embedded viewer or shows a message and blanks the viewer.
 */
namespace Tests;

/// <summary>Job 12: "Check Syllabus" shows the chosen class's syllabus file in the document viewer.</summary>
public class SyllabusTests
{
    const string Viewer = "https://docs.google.com/gview?embedded=true&url=https%3A%2F%2Ffiles.example%2Fpincode_images%2F12345%2Fsyllabus%2F";

    static Phone OpenSyllabus(string rows)
    {
        var phone = new Phone();
        // Rows are inserted before signing in so they exist when the screen reads them.
        Phone.Sql(Phone.Central, "INSERT INTO pincode_curriculum (Pincode, curr_class, filename) VALUES " + rows);
        phone.SignIn();
        phone.Tap("Check Syllabus");
        return phone;
    }

    [Fact]
    public void ChoosingAClassShowsItsFileInTheViewerAndAClassWithoutAFileSaysSo()
    {
        using var phone = OpenSyllabus("('99999', '5A', 'other school.pdf'), ('12345', '5A', 'Grade 5 Math.pdf'), ('12345', '6B', NULL), ('99999', '7C', 'other.pdf')");
        // The picker starts with an empty entry, and rows for pincode 99999 are left out.
        Assert.Contains("picker:  | 5A, 6B\n", phone.Screen);

        // The file name is encoded twice: a space becomes %20, whose % becomes %25, giving %2520.
        Assert.Contains($"web: {Viewer}Grade%25205%2520Math.pdf\n", phone.Pick("", "5A"));

        string screen = phone.Pick("5A", "6B");
        Assert.Contains("No syllabus file available for this class.", screen);
        // The viewer gets an empty address, so the previous file is not left showing.
        Assert.Matches(@"\[\d+\] web: \n", screen);
    }

    [Fact]
    public void AFileThatIsNotDocOrPdfIsNotOpened()
    {
        using var phone = OpenSyllabus("('12345', '5A', 'notes.DOCX'), ('12345', '6B', 'scan.jpg')");
        // The extension check ignores case, so .DOCX still opens.
        Assert.Contains($"web: {Viewer}notes.DOCX\n", phone.Pick("", "5A"));

        string screen = phone.Pick("5A", "6B");
        Assert.Contains("Unsupported file format.", screen);
        Assert.Matches(@"\[\d+\] web: \n", screen);
    }
}
