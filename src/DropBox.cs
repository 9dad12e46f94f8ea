/*
 * Runs an account sign-in inside the Login browser control, chosen by the "service" query
 * parameter: Dropbox by default, Google OAuth for YouTube, or YouTube channel creation. The
 * Dropbox path gets a request token and shows the authorize page. When the browser heads for the
 * callback address, it trades that token for an access token and keeps it on the App's uploader
 * and settings. The Google path shows the consent page, reads the authorization code from the
 * redirect, and posts it to the token endpoint, saving the access token. Each path goes back when
 * the page can, and the progress indicator is shown during navigation and hidden on LoadCompleted.
 */
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using DropBox;
using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Microsoft.Live;

namespace LANDAVEL
{
    public partial class DropBox : PhoneApplicationPage
    {
        /// <summary>
        /// InitialDropBox uses this client, built from the application key and secret, for both the
        /// request-token and the access-token steps.
        /// </summary>
        DropBoxNetClient DropNet = new DropBoxNetClient("YOUR_DROPBOX_APP_KEY", "YOUR_DROPBOX_APP_SECRET");

        const string client_id = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";
        const string client_secret = "YOUR_GOOGLE_CLIENT_SECRET";
        /// <summary>
        /// This redirect address is sent in the authorize URL, matched in the Navigating handler,
        /// and written out again literally in the token request body, so all three must stay equal.
        /// </summary>
        const string cburl = "http://localhost/oauth2callback";

        public DropBox()
        {
            InitializeComponent();
            
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Exceptions thrown while starting a flow are caught and dropped.
            try
            {
                base.OnNavigatedTo(e);
                // With no service parameter the page starts the Dropbox flow; an unrecognised
                // value starts nothing.
                if (NavigationContext.QueryString != null && NavigationContext.QueryString.ContainsKey("service"))
                {
                    string service = NavigationContext.QueryString["service"];
                    switch (service)
                    {
                        case "DropBox":
                            InitialDropBox();
                            break;
                        case "Google":
                            InitialGoogle();
                            break;
                        case "YouTube":
                            CreateChannel();
                            break;
                    }
                }
                else
                {
                    InitialDropBox();
                }
            }
            catch { }
        }

        void InitialDropBox()
        {
            // The authorize page is built only after the request token arrives. The callback
            // address passed to BuildAuthorizeUrl is the prefix the Navigating handler watches
            // for.
            DropNet.GetTokenAsync(userToken =>
            {
                string authorizeUrl = DropNet.BuildAuthorizeUrl("http://local/cb");
                Login.LoadCompleted += (s, e) => { progress.Visibility = Visibility.Collapsed; };
                Login.Navigating += (s, ee) =>
                {
                    if (ee.Uri.AbsoluteUri.StartsWith("http://local/cb", StringComparison.OrdinalIgnoreCase))
                    {
                        // A callback containing "not_approved" means the user declined, and the
                        // page just goes back. Otherwise the browser is hidden and the access
                        // token is requested.
                        if (ee.Uri.AbsoluteUri.Contains("not_approved") == false)
                        {
                            Login.Visibility = Visibility.Collapsed;
                            DropNet.GetAccessTokenAsync(response =>
                            {
                                (Application.Current as App).Uploader.DropBoxToken = new Token
                                {
                                    token = response.Token,
                                    secret = response.Secret
                                };
                                (Application.Current as App).settings.DropBoxToken = (Application.Current as App).Uploader.DropBoxToken;
                                // The token goes to both the uploader and the saved settings, and
                                // "upload" is set to "1" in application-wide state before the page
                                // is left.
                                PhoneApplicationService.Current.State["upload"] = "1";
                                if (this.NavigationService.CanGoBack)
                                    this.NavigationService.GoBack();
                            }, ((error) =>
                            {
                                // The message box and navigation run through the dispatcher, on
                                // the UI thread.
                                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                {
                                    MessageBox.Show(error);
                                    if (this.NavigationService.CanGoBack)
                                        this.NavigationService.GoBack();
                                });
                            }));
                        }
                        else
                        {
                            if (this.NavigationService.CanGoBack)
                                this.NavigationService.GoBack();
                        }
                    }
                    else
                    {
                        // Any other navigation, such as moving between sign-in pages, shows the
                        // progress indicator until LoadCompleted hides it.
                        progress.Visibility = Visibility.Visible;
                    }
                };

                // Progress stays visible until the authorize page finishes loading.
                progress.Visibility = Visibility.Visible;
                Login.IsScriptEnabled = true;
                Login.Navigate(new Uri(authorizeUrl));
            }, (error =>
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    MessageBox.Show(error);
                });
            }));
        }

        void CreateChannel()
        {
            Login.LoadCompleted += (s, e) => { progress.Visibility = Visibility.Collapsed; };
            Login.IsScriptEnabled = true;
            // Sends the saved YouTube access token, the one stored by InitialGoogle, as a bearer
            // Authorization header with the page request.
            Login.Navigate(new Uri(" https://m.youtube.com/create_channel"), null, string.Format("Authorization: Bearer {0}", (Application.Current as App).settings.YouTubeToken));
        }

        void InitialGoogle()
        {
            Login.LoadCompleted += (s, e) => { progress.Visibility = Visibility.Collapsed; };
            Login.Navigating += (s, e) =>
            {
                // Only navigations to the redirect address are inspected; the consent pages
                // themselves load normally.
                if (e.Uri.AbsoluteUri.StartsWith(cburl))
                {
                    if (e.Uri.AbsoluteUri.Contains("code="))
                    {
                        // The code runs from "code=" to the next parameter, if any.
                        int index = e.Uri.AbsoluteUri.IndexOf("code=") + 5;
                        // For example, "...oauth2callback?code=XYZ&state=1" gives "XYZ". The start
                        // index is 5 past the match, the length of "code=".
                        string code = e.Uri.AbsoluteUri.Substring(index).Split('&')[0];

                        WebClient client = new System.Net.WebClient();
                        client.Headers["Content-Type"] = "application/x-www-form-urlencoded";
                        // This is the form body for the authorization-code exchange, posted with
                        // the form content type set above.
                        string postbody = string.Format("code={0}&client_id={1}&client_secret={2}&redirect_uri=http://localhost/oauth2callback&grant_type=authorization_code"
                                            , code, client_id, client_secret);

                        client.UploadStringCompleted += (z, a) =>
                        {
                            if (a.Error == null)
                            {
                                string res = a.Result;
                                // The access token is located by text search in the JSON reply;
                                // the offset 14 lands after the quoted key, whatever the spacing
                                // around the colon, and ExtractStr reads the next quoted value.
                                int tokenIndex = res.IndexOf("\"access_token\"");
                                string val = Helper.ExtractStr(res, "\"", "\"", tokenIndex + 14);
                                val = val.Trim();

                                (Application.Current as App).settings.YouTubeToken = val;
                                // The token is kept both in saved settings and under "token" in
                                // application-wide state.
                                PhoneApplicationService.Current.State["token"] = val;

                                if (this.NavigationService.CanGoBack)
                                    this.NavigationService.GoBack();
                            }
                            else
                            {
                                // On a failed request the error message is shown and the page goes
                                // back without a token.
                                MessageBox.Show(a.Error.Message);
                                if (this.NavigationService.CanGoBack)
                                    this.NavigationService.GoBack();
                            }
                        };

                        client.UploadStringAsync(new Uri("https://accounts.google.com/o/oauth2/token"), "POST", postbody);
                    }
                    else
                    {
                        // Without a code, all text after "error=" is shown as is; for example,
                        // "?error=access_denied" shows "access_denied". A redirect with neither a
                        // code nor an error leaves the page where it is.
                        int index = e.Uri.AbsoluteUri.IndexOf("error=");
                        if (index != -1)
                        {
                            string value = e.Uri.AbsoluteUri.Substring(index + 6);
                            MessageBox.Show(value);
                            if (this.NavigationService.CanGoBack)
                                this.NavigationService.GoBack();
                        }
                    }
                }
            };
            // Asks for an authorization code (response_type=code) with the YouTube data scope. The
            // redirect_uri here is what the Navigating handler above matches.
            string url = string.Format("https://accounts.google.com/o/oauth2/auth?" +
                "client_id={0}" +
                "&redirect_uri={1}" +
                "&scope=https://gdata.youtube.com" +
                "&response_type=code", client_id, cburl);

            Login.IsScriptEnabled = true;
            Login.Navigate(new Uri(url));
        }

    }
}
