namespace pkteachers
{
    public partial class MarkstpresentPage : ContentPage
    {
    }
}
