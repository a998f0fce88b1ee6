namespace pkteachers
{
    public partial class WhatsAppSmsPage : ContentPage
    {
    }
}
