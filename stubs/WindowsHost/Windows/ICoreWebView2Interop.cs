// Stands in for WebView2's COM interop interface ICoreWebView2Interop (Microsoft.Web.WebView2.Core),
// through which the app hands the page its host object; WinRT's As<T>() forwards the call to
// the stand-in CoreWebView2.AddHostObjectToScript.
namespace Microsoft.Web.WebView2.Core
{
    public interface ICoreWebView2Interop
    {
        void AddHostObjectToScript(string name, ref object rawObject);
    }
}
