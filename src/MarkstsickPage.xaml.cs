namespace pkteachers
{
    public partial class MarkstsickPage : ContentPage
    {
    }
}
