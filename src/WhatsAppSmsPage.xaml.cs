using System;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace pkteachers
{
    /// <summary>
    /// Opens from allothomeworkapage after a homework is saved. It shows the homework message and
    /// hands it to WhatsApp, where the teacher picks the class group or a parent to send it to.
    /// </summary>
    public partial class WhatsAppSmsPage : ContentPage
    {
        string message;

        public WhatsAppSmsPage()
        {
            InitializeComponent();
            var globalData = GlobalData.Instance;
            message = $"Homework\nClass: {globalData.whatsappclass}\nSubject: {globalData.whatsappsubject}\n{globalData.whatsappmessage}";
            MessageLabel.Text = message;
        }

        private async void OnSendClicked(object sender, EventArgs e)
        {
            try
            {
                await Launcher.OpenAsync("whatsapp://send?text=" + Uri.EscapeDataString(message));
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "OK");
            }
        }
    }
}
