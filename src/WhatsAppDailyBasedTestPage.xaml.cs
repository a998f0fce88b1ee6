namespace pkteachers
{
    public partial class WhatsAppDailyBasedTestPage : ContentPage
    {
    }
}
