/*
 * Shows a service-unavailable page that renders its message as an HTML body in a web view, with a
 * close action that ends the whole app process.
 */
namespace DralaRel.Pages
{
    public partial class Unavailable : ContentPage
    {
        public Unavailable(string message = null, bool showBiometricsError = false)
        {
            InitializeComponent();
            // Both null and empty input fall back to the default text.
            if (string.IsNullOrEmpty(message))
            {
                message = "The service is temporarily unavailable. Please try again after some time or contact our support team for assistance.";
            }
            SetUnavailableMessage(message);
        }

        private void OnClose(object sender, EventArgs e)
        {
            // Exit code 0 ends the process instead of just popping this page.
            System.Environment.Exit(0);
        }
        private void SetUnavailableMessage(string message)
        {
            // Doubled braces escape the CSS rule braces in the interpolated string, and the
            // message is inserted as-is between the body tags.
            var html = $@"
        <html>
        <head>
            <style>
                body {{ 
                    text-align: justify; 
                    font-size: 20px; 
                    margin: 0 0 10px 0; 
                    padding: 0;
                    background: #0b0b21;
                    color:white;
                }}
            </style>
        </head>
        <body>
            {message}
        </body>
        </html>";

            var source = new HtmlWebViewSource
            {
                Html = html
            };

            UnavailableWebView.Source = source;
        }
    }
}
