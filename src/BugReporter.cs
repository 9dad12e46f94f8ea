using System;
using System.Net;
using System.Text;
using System.IO;

namespace LANDAVEL {
    /// <summary>
    /// Posts one bug report to a web form as soon as it is constructed; the request runs
    /// asynchronously and the reply body is read and discarded. A report that cannot be sent is
    /// dropped.
    /// </summary>
    public class BugReporter {
        const string mail = "postbox@mail.example";
        const string url ="http://www.reports.example/suite/contact2/report.php";
        private string _body,_subj;
        public BugReporter(string subj,string body) {
            _body=body;
            _subj =subj;
            HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(url);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";
            // The form fields are written in the request-stream callback, so _body and _subj must
            // be set before this call.
            webRequest.BeginGetRequestStream( new AsyncCallback(GetRequestStreamCallback), webRequest);
        }
        private void GetRequestStreamCallback(IAsyncResult asynchronousResult) {
            HttpWebRequest webRequest = (HttpWebRequest)asynchronousResult.AsyncState;
            Stream postStream;
            try {
                postStream = webRequest.EndGetRequestStream(asynchronousResult);
            } catch (WebException) {
                // No network: the report is dropped, as nothing waits for it.
                return;
            }
            // Every free-text value is percent-escaped so an '&' or '=' in the subject or body
            // cannot split into extra form fields.
            string postData = "email=" + Uri.EscapeDataString("reporter@mail.example") + "&text=" +Uri.EscapeDataString( _body +"\r\n\r\nSystem: WP") + "&type=(Bug Report)&subj=" + Uri.EscapeDataString(_subj);
            // UTF-8 can yield more bytes than characters, so the byte array may be longer than
            // postData.Length for non-ASCII text.
            byte[] byteArray = Encoding.UTF8.GetBytes(postData);
            postStream.Write(byteArray, 0, postData.Length);
            postStream.Close();
            webRequest.BeginGetResponse(new AsyncCallback(GetResponseCallback), webRequest);
        }
        private void GetResponseCallback(IAsyncResult asynchronousResult) {
            HttpWebRequest webRequest = (HttpWebRequest)asynchronousResult.AsyncState;
            HttpWebResponse resp;
            try {
                resp = (HttpWebResponse)webRequest.EndGetResponse(asynchronousResult);
            } catch (WebException we) {
                // The form is out of reach or answers with an error: the report is dropped and an
                // error response is closed.
                if (we.Response != null) we.Response.Close();
                return;
            }
            Stream streamResponse = resp.GetResponseStream();
            StreamReader streamRead = new StreamReader(streamResponse);
            streamRead.ReadToEnd();
            streamResponse.Close();
            streamRead.Close();
            resp.Close();
        }
    }
}
