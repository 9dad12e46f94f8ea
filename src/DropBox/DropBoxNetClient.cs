using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using OAuth;

namespace DropBox
{
    /// <summary>
    /// Client for the three-legged OAuth 1.0 flow and for file uploads: GetTokenAsync, then the
    /// user authorizes, then GetAccessTokenAsync, then uploads.
    /// </summary>
    public class DropBoxNetClient
    {
        private UserLogin ApiToken;
        private UserLogin RequestToken;

        public UserLogin AccessToken { get; set; }

        /// <summary>
        /// API v1
        /// -------------
        /// Client to handle api requests for dropbox
        /// </summary>
        /// <param name="apitoken">App token, can be generated online dropbox</param>
        /// <param name="apisecret">App secret, can be generated online on dropbox</param>
        public DropBoxNetClient(string apitoken, string apisecret)
        {
            ApiToken = new UserLogin { Token = apitoken, Secret = apisecret };
        }

        /// <summary>
        /// Method to get client token, no need for method call, only used with access token method
        /// </summary>
        /// <param name="success">[Action<UserLogin>] returns login element with secret and token, need this to make calls</param>
        /// <param name="failure">[Action<string>] returns a error message on failed request attempts</param>
        public void GetTokenAsync(Action<UserLogin> success, Action<string> failure)
        {
            var uri = new Uri("https://api.dropbox.com/1/oauth/request_token");
            string url = OAuthHelper.GetRequestUri(uri, ApiToken.Token, ApiToken.Secret);

            var request = (HttpWebRequest)WebRequest.Create(new Uri(url));
            request.Method = "GET";
            request.BeginGetResponse(a =>
            {
                try
                {
                    // The callback runs on a background thread, so success and failure are both
                    // sent to the UI dispatcher.
                    var req = (HttpWebRequest)a.AsyncState;
                    var response = (HttpWebResponse)req.EndGetResponse(a);
                    var Result = string.Empty;
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        Result = reader.ReadToEnd();
                    }
                    // An empty response body raises neither success nor failure.
                    if (!string.IsNullOrEmpty(Result))
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            RequestToken = GetUserLoginFromParams(Result);
                            success(RequestToken);
                        });
                }
                catch (Exception e)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() => failure(e.Message));
                }
            }, request);
        }

        /// <summary>
        /// Method to transform client token into an accesable toke. After using a webbrowser to make the user accept for our app to access his data,
        /// never call manually, only use together with get token method. 
        /// </summary>
        /// <param name="success">[Action<UserLogin>] returns login element with secret and token, need this to make calls</param>
        /// <param name="failure">[Action<string>] returns a error message on failed request attempts</param>
        public void GetAccessTokenAsync(Action<UserLogin> success, Action<string> failure)
        {
            var uri = new Uri("https://api.dropbox.com/1/oauth/access_token");
            // Signed with the request token saved by GetTokenAsync, which must already have
            // finished.
            string url = OAuthHelper.GetRequestUri(uri, ApiToken.Token, ApiToken.Secret, RequestToken);

            var request = (HttpWebRequest)WebRequest.Create(new Uri(url));
            request.Method = "GET";
            request.BeginGetResponse(a =>
            {
                try
                {
                    var req = (HttpWebRequest)a.AsyncState;
                    var response = (HttpWebResponse)req.EndGetResponse(a);
                    var Result = string.Empty;
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        Result = reader.ReadToEnd();
                    }
                    if (!string.IsNullOrEmpty(Result))
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            AccessToken = GetUserLoginFromParams(Result);
                            success(AccessToken);
                        });
                }
                catch (Exception e)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() => failure(e.Message));
                }
            }, request);
        }

        /// <summary>
        /// This needs a good bit of bandwith to resolve
        /// </summary>
        /// <param name="path">path on dropbox where to put the file, can be either folder or mount starting without a "/" sign, or * for root mount</param>
        /// <param name="filename">filename starting without "/"</param>
        /// <param name="overwrite">overwrite existing files</param>
        /// <param name="fileStream">file stream to send</param>
        /// <param name="success">returns status of progress</param>
        /// <param name="failure">returns error message</param>
        public void UploadFileAsync(string path, string filename, bool overwrite, Stream fileStream, Action<string> success, Action<string> failure)
        {
            // A path gets a trailing slash so that the filename can be appended to it directly.
            if (!string.IsNullOrEmpty(path))
            {
                if (!path.EndsWith("/"))
                {
                    path += "/";
                }
                // Parentheses are percent-encoded by hand so that the URI and the signed string
                // agree on them.
                path = path.Replace("(", "%28").Replace(")","%29");
            }
            // The name is escaped fully, so that a "#" or "?" in it stays part of the signed path.
            filename = Uri.EscapeDataString(filename);
            var uri = new Uri(
                string.Format("https://api-content.dropbox.com/1/files_put/{0}{1}{2}", path, filename, overwrite == true ? string.Empty : "?overwrite=false"));
            string url = OAuthHelper.GetRequestUri(uri, ApiToken.Token, ApiToken.Secret, AccessToken, "PUT");

            var client = new WebClient();

            // success receives progress percentages as strings and then "done", so callers must
            // tell the two apart.
            client.UploadProgressChanged += new UploadProgressChangedEventHandler((s, e) =>
                {
                    success(e.ProgressPercentage.ToString());
                });

            client.WriteStreamClosed += (s, e) =>
            {
                if (e.Error != null)
                    failure(e.Error.Message);
                else
                    success("done");
            };

            client.OpenWriteCompleted += new OpenWriteCompletedEventHandler((sender, e) =>
                {
                    try
                    {
                        // The whole source stream is copied and both streams are closed; closing
                        // the request stream is what sends the upload.
                        fileStream.CopyTo(e.Result);
                        e.Result.Close();
                        fileStream.Close();
                    }
                    catch (Exception ex)
                    {
                        fileStream.Close();
                        failure(ex.Message);
                    }
                });

            client.OpenWriteAsync(new Uri(url), "PUT");
        }

        /// <summary>
        /// buildes authorize url
        /// </summary>
        public string BuildAuthorizeUrl(string callback = null)
        {
            return BuildAuthorizeUrl(RequestToken, callback);
        }

        public string BuildAuthorizeUrl(UserLogin userLogin, string callback = null)
        {
            if (userLogin == null)
            {
                throw new ArgumentNullException("userLogin");
            }
            // The callback is URL encoded, so that its own query stays inside it.
            return string.Format("https://www.dropbox.com/1/oauth/authorize?oauth_token={0}{1}", userLogin.Token, string.IsNullOrEmpty(callback) ? string.Empty : "&oauth_callback=" + Uri.EscapeDataString(callback));
        }

        private UserLogin GetUserLoginFromParams(string urlParams)
        {
            var userLogin = new UserLogin();

            // Parses a response such as "oauth_token_secret=s&oauth_token=t"; unknown keys are
            // skipped and a missing key leaves its field null.
            var parameters = urlParams.Split('&');

            foreach (var item in parameters)
            {
                if (item.Split('=')[0] == "oauth_token_secret")
                {
                    userLogin.Secret = item.Split('=')[1];
                }
                else if (item.Split('=')[0] == "oauth_token")
                {
                    userLogin.Token = item.Split('=')[1];
                }
            }
            return userLogin;
        }
    }
}
