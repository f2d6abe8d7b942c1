/*
 * Sets up each Android WebView before MAUI connects it: JavaScript is on and may open windows
 * automatically, but multiple-window support is off.
 */
using Microsoft.Maui.Handlers;

namespace DralaRel.Platforms.Android.Controls
{
    public class AndroidWebViewHandler : WebViewHandler
    {
        protected override void ConnectHandler(global::Android.Webkit.WebView platformView)
        {
            platformView.Settings.SetSupportMultipleWindows(false);
            platformView.Settings.JavaScriptCanOpenWindowsAutomatically = true;
            platformView.Settings.JavaScriptEnabled= true;
            base.ConnectHandler(platformView);
        }
    }
}
