/*
 * Wraps blocking HTTP calls to the node server: GET as text or bytes, and form-encoded POST, each
 * waiting synchronously on a task from one shared HttpClient. LongResultsPost instead builds its
 * own client with a cookie container and a hand-encoded body, and returns exception text rather
 * than throwing.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Text;
using System.Net;

namespace XamarinDistributedDB
{
    public static class Connection
    {
        /// <summary>
        /// Callers append script and file names directly, as in ServerUrl + "XamDbRead.php", so
        /// this must end with a slash.
        /// </summary>
        public static string ServerUrl = "http://dbnode.example/PHPfolder/";

        /// <summary>
        /// Shared by HTTPGet, HTTPGetBytes and HTTPPost; LongResultsPost creates and disposes its
        /// own client.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        public static string HTTPGet(string url)
        {
            // Result blocks the calling thread until the body arrives, and a failed request
            // surfaces as an AggregateException.
            return client.GetStringAsync(url).Result;
        }

        public static byte[] HTTPGetBytes(string url)
        {
            return client.GetByteArrayAsync(url).Result;
        }


        public static string HTTPPost(string url, Dictionary<string, string> values)
        {
            var content = new FormUrlEncodedContent(values);
            var response = client.PostAsync(url, content).Result;
            // PostAsync does not throw on an error status code, so an error page body is returned
            // like any other reply.
            return response.Content.ReadAsStringAsync().Result;
        }

        public static string LongResultsPost(String url, String deviceID, String seqNum, String result)
        {
            var cookies = new CookieContainer();
            using (var handler = new HttpClientHandler() { AllowAutoRedirect = true, UseCookies = true, CookieContainer = cookies })
            using (var client = new HttpClient(handler))
            {
                try
                {
                    // Each field is URL-encoded separately so a multi-line result, with its
                    // newlines and spaces, travels as one form value.
                    string data = "deviceID=" + WebUtility.UrlEncode(deviceID) +
                        "&querySeqNum=" + WebUtility.UrlEncode(seqNum) +
                        "&result=" + WebUtility.UrlEncode(result);
                    var content = new StringContent(data, Encoding.UTF8, "application/x-www-form-urlencoded");
                    var response = client.PostAsync(url, content).Result;

                    return response.Content.ReadAsStringAsync().Result;
                }
                catch(Exception e)
                {
                    // On any failure the exception text comes back in place of the server's reply.
                    return e.ToString();
                }
            }
        }


    }
}
