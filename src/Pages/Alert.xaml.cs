/*
 * Modal page whose OK button pops itself off the modal stack, then ends the whole process.
 */
namespace DralaRel.Pages
{
    public partial class Alert : ContentPage
    {
        public Alert()
        {
            InitializeComponent();
        }

        private async void OnOkButtonClicked(object sender, EventArgs e)
        {
            // The pop is awaited first, so the exit runs only after the modal dismissal completes.
            await Navigation.PopModalAsync();
            Environment.Exit(0); // Close the app
        }
    }
}
