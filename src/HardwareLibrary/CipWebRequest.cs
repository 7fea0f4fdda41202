/*
 * Sends an XML string as a UTF-8 request body to a fixed URL over TLS 1.2 and returns the decoded
 * response text. Callers build it with the URL and may change the public timeout, content type and
 * method fields before calling getRequest. getRequest returns whether it succeeded and puts either
 * the response body or the exception message into the ref result.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace HardwareLibrary
{
    public class CipWebRequest
    {

        private readonly String url;
        private int port;
        public Int32 timeout = 45000;
        public String contentType = "application/x-www-form-urlencoded";
        public String method = "POST";

        public CipWebRequest(String url, Int32 port)
        {
            this.url = url;
            this.port = port;

        }

        /// <summary>
        /// Certificate callback that getRequest installs: it accepts the server only when the TLS
        /// stack reported no policy errors, so any name, chain or availability error fails the
        /// request.
        /// </summary>
        public Boolean AcceptMivoNoCertificate(object sender,
            X509Certificate certification,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public Boolean getRequest(ref String result, String s)
        {
            try
            {
                // ServicePointManager settings are process-wide, so this protocol choice and the
                // callback below affect every HttpWebRequest in the process while they are set.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; // TRY 12 ONLY

                Uri myUrl = new Uri(url);

                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptMivoNoCertificate);

                StringBuilder response = new StringBuilder();
                bool networkAvailable = NetworkInterface.GetIsNetworkAvailable();


                // Set the request
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(myUrl);

                request.KeepAlive = false;
                request.UserAgent = "Mozilla/4.0+(compatible;+MSIE+5.01;+Windows+NT+5.0";
                request.ContentType = contentType;
                request.Method = method;
                request.Timeout = timeout;

                // The XML declaration is added here, so callers pass the document without one.
                s = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + s;

                byte[] outbytes = Encoding.UTF8.GetBytes(s);
                int iBytes = outbytes.Length;
                request.ContentLength = iBytes;

                // Write the GET or POST headers and data on Request Stream

                using (Stream outstream = request.GetRequestStream())
                {
                    outstream.Write(outbytes, 0, iBytes);
                    outstream.Close();
                }

                // Get the response from the WebServer
                HttpWebResponse httpResponse = (HttpWebResponse) request.GetResponse();


                // Show the response
                using (Stream sout = httpResponse.GetResponseStream())
                {
                    Decoder decoder = Encoding.UTF8.GetDecoder();
                    // The request byte array is reused as the read buffer, so each read returns at
                    // most the request body length. The char buffer is sized with GetMaxCharCount
                    // for that length, so one decoded chunk always fits.
                    char[] chars = new char[Encoding.UTF8.GetMaxCharCount(outbytes.Length)];
                    int numBytes;
                    do
                    {
                        numBytes = sout.Read(outbytes, 0, outbytes.Length);

                        if (numBytes == 0)
                        {
                            // In a do-while, continue jumps to the condition, so a zero-byte read
                            // ends the loop.
                            continue;
                        }
                        // One Decoder keeps state between reads, so a multi-byte UTF-8 character
                        // split across two chunks still decodes correctly.
                        String tmp = new String(chars, 0, decoder.GetChars(outbytes, 0, numBytes, chars, 0));

                        response.Append(tmp);

                    } while (numBytes > 0);

                    // Put the response in the result buffer
                    result = response.ToString();

                    httpResponse.Close();
                    sout.Close();
                }

                return true;
            }
            catch (Exception e)
            {
                // Put the exception message into the Exception buffer.
                result = e.Message;

                return false;
            }
            finally
            {
                // Clears the process-wide callback on both success and failure.
                ServicePointManager.ServerCertificateValidationCallback = null;
            }
        }

    }
}
