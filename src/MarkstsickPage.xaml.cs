namespace pkteachers
{
    /// <summary>
    /// "Mark Sick": MarkstpresentPage's page and logic, writing 'S' in place of 'P'.
    /// It has no XAML of its own; the base constructor loads MarkstpresentPage.xaml.
    /// </summary>
    public class MarkstsickPage : MarkstpresentPage
    {
        public MarkstsickPage() : base("S", "Sick")
        {
        }
    }
}
