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
                    response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);
                    dataReady.Set();
                });
            request.BeginGetResponse(asyncCallback, request);
            // After a 5000 ms timeout the result is null and the request keeps running; an
            // exception thrown in the callback leaves the wait to time out.
            return dataReady.WaitOne(DefaultRequestTimeout) ? response : null;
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
                    stream = request.EndGetRequestStream(asynchronousResult);
                    dataReady.Set();
                });
            request.BeginGetRequestStream(asyncCallback, request);
            // Same timeout behavior as GetResponse: null after 5000 ms.
            return dataReady.WaitOne(DefaultRequestTimeout) ? stream : null;
        }
    }
}
