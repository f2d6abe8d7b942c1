/*
 * Code-behind for a MAUI content page whose constructor builds its XAML-defined layout.
 */
namespace DralaRel.Pages
{
    public partial class LoadingPage : global::Microsoft.Maui.Controls.ContentPage
    {
        public LoadingPage()
        {
            InitializeComponent();
        }
    }
}
