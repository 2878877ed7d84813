namespace Microsoft.Web.WebView2.Core { }
