/*
 * Checks the Check Biodata screen against the teacher_accounts row whose number is '7'. Each test
 * writes fields into that row before signing in, then compares the screen text, where captions and
 * values alternate line by line under the school name.
 */
namespace Tests;

/// <summary>"Check Biodata": the teacher's record from the school's teacher_accounts.</summary>
public class BiodataTests
{
    // Job 7: each field of the record appears under its own caption.
    [Fact]
    public void BiodataShowsTheTeachersFields()
    {
        using var phone = new Phone();
        // Name, father, address, NIC and designation are not set here, so the expected Amina Khan,
        // Rashid Khan and the rest come from what the row already held before this update.
        Phone.Sql(Phone.School, "UPDATE teacher_accounts SET date_birth = '1980-02-03', quali_acadimic = 'MA English', " +
            "quali_profisional = 'B.Ed', date_1st_appointment = '2005-04-01', date_take_charge = '2005-04-10', date_promotion = '2015-06-01', " +
            "date_resign = 'none', date_accept_resign = 'n/a', phone_number = '0300-1234567', monthely_pay = '85000', allowed_c_leave = '25', " +
            "bps = '17', p_post_date = '2019-09-09', personal_number = 'PN-42', gpfund_number = 'GP-77', blood_group = 'B+' WHERE number = '7'");
        phone.SignIn();
        string screen = phone.Tap("Check Biodata");

        // The captions keep the screen's own spelling (ist, Monthely), and the array order is the
        // exact line order the assertion requires.
        string[] shown =
        {
            "Name:", "Amina Khan", "Father's name:", "Rashid Khan", "Address:", "12 Mall Road", "NIC:", "35202-1",
            "Designation:", "Senior Teacher", "Date of birth:", "1980-02-03", "Academic Qualification:", "MA English",
            "Professional Qualification:", "B.Ed", "Date of ist appointment:", "2005-04-01", "Date of taking charge:", "2005-04-10",
            "Date of promotion:", "2015-06-01", "Date of resign:", "none", "Date of acceptance resign:", "n/a",
            "Phone #:", "0300-1234567", "Monthely pay:", "85000", "Allowed c/leaves:", "25", "BPS:", "17",
            "Present post date:", "2019-09-09", "Personal Number:", "PN-42", "GP Fund Number:", "GP-77", "Blood Group:", "B+"
        };
        Assert.Contains("Green Valley School\n" + string.Join("\n", shown) + "\n", screen);
    }

    // A teacher without a picture (empty picture_path) still sees the fields of the record.
    [Fact]
    public void BiodataWithoutPictureShowsTheFields()
    {
        using var phone = new Phone();
        // With picture_path emptied, the assertions only need the first fields under the school
        // name and the last one, Blood Group.
        Phone.Sql(Phone.School, "UPDATE teacher_accounts SET picture_path = '', blood_group = 'B+' WHERE number = '7'");
        phone.SignIn();
        string screen = phone.Tap("Check Biodata");
        Assert.Contains("Green Valley School\nName:\nAmina Khan\nFather's name:\nRashid Khan\n", screen);
        Assert.Contains("Blood Group:\nB+\n", screen);
    }
}
