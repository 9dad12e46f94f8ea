using System;
using System.Net;
using System.Threading;

namespace LANDAVEL
{
   
    /// <summary>
    /// Extend HttpWebRequest to work synchronously
    /// </summary>
    public static class HttpWebRequestExtensions
    {
        /// <summary>
        /// Timeout in milliseconds for the blocking wrappers below.
        /// </summary>
        private const int DefaultRequestTimeout = 5000;

        /// <summary>
        /// Get response
        /// </summary>
        public static HttpWebResponse GetResponse(this HttpWebRequest request)
        {
            var dataReady = new AutoResetEvent(false);
            HttpWebResponse response = null;
            var asyncCallback = new AsyncCallback(
                asynchronousResult =>
                {
                    try
                    {
                        response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);
                    }
                    catch (WebException) { }
                    dataReady.Set();
                });
            request.BeginGetResponse(asyncCallback, request);
            // After a 5000 ms timeout the request is aborted and the result is null; a failed
            // request gives null at once.
            if (dataReady.WaitOne(DefaultRequestTimeout)) return response;
            request.Abort();
            return null;
        }

        /// <summary>
        /// GetRequestStream
        /// </summary>
        public static System.IO.Stream GetRequestStream(this HttpWebRequest request)
        {
            var dataReady = new AutoResetEvent(false);
            System.IO.Stream stream = null;
            var asyncCallback = new AsyncCallback(
                asynchronousResult =>
                {
                    try
                    {
                        stream = request.EndGetRequestStream(asynchronousResult);
                    }
                    catch (WebException) { }
                    dataReady.Set();
                });
            request.BeginGetRequestStream(asyncCallback, request);
            // Same timeout behavior as GetResponse: aborted and null after 5000 ms.
            if (dataReady.WaitOne(DefaultRequestTimeout)) return stream;
            request.Abort();
            return null;
        }
    }
}
