/*
 * Signs a Google account in through a WebView. OnCreate builds the authorization address from DAV
 * settings and the Email extra. AuthClient watches each navigation, and when the page goes to
 * RedirectUri it takes the code from the query and calls OnCode. OnCode posts the code to the
 * token endpoint, starts AccountActivity with the tokens and closes this screen. Any error shows
 * as a toast and leaves the page open.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Android.App;
using Android.OS;
using Android.Content;
using Android.Webkit;
using Android.Widget;
using Android.Support.V7.App;
using Newtonsoft.Json.Linq;

namespace ex_cloud_synchronizer
{
    /// <summary>
    /// Google sign-in: the sign-in page is shown in a WebView, the code it sends back to the
    /// redirect address is traded for access and refresh tokens, and AccountActivity takes over.
    /// </summary>
    [Activity(Label = "@string/app_name", Theme = "@style/AppTheme.NoActionBar", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class Oauth2 : AppCompatActivity
    {
        // Never loaded: the WebView hands it back here with the code in its query.
        private const string RedirectUri = "excloudsync:/oauth2redirect";
        /// <summary>
        /// Sent as the login hint and passed on to AccountActivity.
        /// </summary>
        private string email = "";
        /// <summary>
        /// -1 means a new account; any other value is the row being edited.
        /// </summary>
        private long openId = -1;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            email = Intent.GetStringExtra("Email") ?? "";
            openId = Intent.GetLongExtra("OpenId", -1);

            WebView web = new WebView(this);
            web.Settings.JavaScriptEnabled = true;
            web.SetWebViewClient(new AuthClient(this));
            SetContentView(web);

            // Every parameter is URL-escaped, and the only scope requested is CardDAV.
            web.LoadUrl(DAV.Setting("GOOGLE_AUTH_URL") + "?response_type=code&client_id=" + Uri.EscapeDataString(DAV.Setting("GOOGLE_CLIENT_ID")) +
                "&redirect_uri=" + Uri.EscapeDataString(RedirectUri) + "&scope=" + Uri.EscapeDataString("https://www.googleapis.com/auth/carddav") +
                "&login_hint=" + Uri.EscapeDataString(email));
        }

        /// <summary>
        /// Trades the code for tokens and opens AccountActivity with them; OpenId goes along when
        /// an account is being edited.
        /// </summary>
        private void OnCode(string code)
        {
            try
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "grant_type", "authorization_code" },
                    { "code", code },
                    { "redirect_uri", RedirectUri },
                    { "client_id", DAV.Setting("GOOGLE_CLIENT_ID") },
                    { "client_secret", DAV.Setting("GOOGLE_CLIENT_SECRET") },
                });
                using (var http = new HttpClient())
                {
                    HttpResponseMessage res = http.PostAsync(DAV.Setting("GOOGLE_TOKEN_URL"), form).Result;
                    // A non-success status throws here and ends up in the toast below.
                    res.EnsureSuccessStatusCode();
                    JObject json = JObject.Parse(res.Content.ReadAsStringAsync().Result);

                    var intent = new Intent(this, typeof(AccountActivity));
                    intent.PutExtra("Email", email);
                    intent.PutExtra("Code", code);
                    // A key missing from the response becomes a null extra.
                    intent.PutExtra("AT", (string)json["access_token"]);
                    intent.PutExtra("RT", (string)json["refresh_token"]);
                    if (openId >= 0L)
                    {
                        intent.PutExtra("OpenId", openId);
                    }
                    StartActivity(intent);
                    // Finishing keeps Back from returning to the sign-in page.
                    Finish();
                }
            }
            catch (Exception ex)
            {
                Toast.MakeText(this, ex.Message, ToastLength.Long).Show();
            }
        }

        private class AuthClient : WebViewClient
        {
            private Oauth2 activity;

            public AuthClient(Oauth2 a)
            {
                activity = a;
            }

            public override bool ShouldOverrideUrlLoading(WebView view, string url)
            {
                // Any other address loads normally inside the WebView.
                if (!url.StartsWith(RedirectUri))
                {
                    return false;
                }
                string code = "";
                // For example, "excloudsync:/oauth2redirect?code=4%2Fab&scope=x" yields the code
                // "4/ab". The last code= pair wins, and without one the empty string is passed on.
                foreach (string pair in new Uri(url).Query.TrimStart('?').Split('&'))
                {
                    if (pair.StartsWith("code="))
                    {
                        code = Uri.UnescapeDataString(pair.Substring(5));
                    }
                }
                activity.OnCode(code);
                // Returning true stops the WebView from trying to load the redirect address.
                return true;
            }
        }
    }
}
