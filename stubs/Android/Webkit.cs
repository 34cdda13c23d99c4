// Stand-in for Android: Android.Webkit (WebView and WebViewClient), for the sign-in screen.
using System;
using System.Net;
using Android.App;
using Android.Content;
using Android.Views;

namespace Android.Webkit
{
    public class WebSettings
    {
        public bool JavaScriptEnabled { get; set; }
    }

    public class WebViewClient
    {
        /// <summary>
        /// True keeps the WebView from loading the address.
        /// </summary>
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            return false;
        }
    }

    /// <summary>
    /// Loads a page with a GET that does not follow redirects: each redirect target is offered
    /// to the client's ShouldOverrideUrlLoading, and loaded the same way when that returns false.
    /// </summary>
    public class WebView : View
    {
        private WebViewClient client;
        private string url;
        private int status;

        public WebView(Context context) : base(context)
        {
            Settings = new WebSettings();
        }

        public WebSettings Settings { get; private set; }

        public void SetWebViewClient(WebViewClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// The page loads once the current UI work is done.
        /// </summary>
        public void LoadUrl(string url)
        {
            Phone.Post(() => Load(url), 0);
        }

        private void Load(string address)
        {
            while (true)
            {
                var req = (HttpWebRequest)WebRequest.Create(address);
                req.AllowAutoRedirect = false;
                HttpWebResponse res;
                try
                {
                    res = (HttpWebResponse)req.GetResponse();
                }
                catch (WebException e) when (e.Response != null)
                {
                    res = (HttpWebResponse)e.Response;
                }
                using (res)
                {
                    url = address;
                    status = (int)res.StatusCode;
                    string location = res.Headers["Location"];
                    if (status < 300 || status >= 400 || location == null)
                    {
                        return;
                    }
                    System.Uri target;
                    address = System.Uri.TryCreate(location, UriKind.Absolute, out target) ? location : new System.Uri(new System.Uri(address), location).AbsoluteUri;
                }
                if (client != null && client.ShouldOverrideUrlLoading(this, address))
                {
                    return;
                }
            }
        }

        internal override string State()
        {
            return " " + url + " (" + status + ")";
        }
    }
}
