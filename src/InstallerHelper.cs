/*
 * Checks a license by requesting the server's deploylogin page with the account ID and serial, and
 * returns 1 only when the reply body is exactly "OK", otherwise 0. The inputs first have their
 * '\0' padding trimmed. The request is then retried up to three times with 1.5 s pauses, but only
 * after connection-level failures; a rejected license ends the loop at once. A proxy is used when
 * both a host and a positive numeric port are given. Any collected error message is written to the
 * Windows Application event log under the process name.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace FenbeRex.RenmeRel
{
    
    public class InstallerHelper : IInstallerHelper
    {
        #region Constants
        /// <summary>
        /// Total attempts, not extra retries: the loop stops once the attempt counter reaches 3.
        /// </summary>
        public const int MAX_RETRY_TIMES = 3;
        public const int MAX_CONNECTIVITY_TIMEOUT_FAILURE = 1500;
        #endregion Constants

        #region Public Methods

        /// <summary>
        /// Validates FenbeRex license key
        /// </summary>
        /// <param name="AccountID">Account ID</param>
        /// <param name="Serial">Serial Key</param>
        /// <param name="sURL">Server URL</param>
        /// <param name="ProxyURL">Proxy URL</param>
        /// <param name="ProxyPort">Proxy Port</param>
        /// <returns></returns>
        public int check_serial(string AccountID, string Serial, string sURL, string ProxyURL, string ProxyPort)
        {
            string proxyURLAnsi = null;
            string proxyPortAnsi = null;
            string accountIdAnsi = null;
            string serialAnsi = null;
            string sURLAnsi = null;
            // Starts at 1 and drops to 0 only on a non-numeric port, a non-OK reply, or three
            // failed connection attempts.
            int cres = 1;

            HttpWebRequest webRequest = null;
            HttpWebResponse webResponse = null;
            string serverResult = null;
            int i=0;
            bool connectivityError = false;
            int proxyPortInt = 0;

            accountIdAnsi = ConvertToDotNetStringAnsi(AccountID);
            serialAnsi = ConvertToDotNetStringAnsi(Serial);
            sURLAnsi = ConvertToDotNetStringAnsi(sURL);
            proxyURLAnsi = ConvertToDotNetStringAnsi(ProxyURL);
            proxyPortAnsi = ConvertToDotNetStringAnsi(ProxyPort);

            string errMsg = null;
            // sURL must be non-null and non-empty, since its last character is read here outside
            // the try block.
            if (sURLAnsi[sURLAnsi.Length - 1] != '/')
            {
                sURLAnsi = sURLAnsi + "/";
            }

            string LOGIN_URL = string.Format("{0}deploylogin?accountID={1}&serial={2}", sURLAnsi, accountIdAnsi, serialAnsi);
            
            do
            {
                i++;
                try
                {
                    if (!String.IsNullOrEmpty(proxyPortAnsi))
                    {
                        // Any port that parses passes, even 0, which then simply skips the proxy;
                        // a non-numeric port exits on the first attempt with 0.
                        if (!Int32.TryParse(proxyPortAnsi, out proxyPortInt))
                        {
                            errMsg = String.Format("Error: Proxy port value is not a number {0}:", proxyPortAnsi);
                            cres = 0;
                            break;
                        }
                    }

                    webRequest = (HttpWebRequest)HttpWebRequest.Create(LOGIN_URL);
                    

                    if (!String.IsNullOrEmpty(proxyURLAnsi) && proxyPortInt > 0)
                    {
                        WebProxy proxy = new WebProxy(proxyURLAnsi, proxyPortInt);
                        proxy.UseDefaultCredentials = true;
                        proxy.BypassProxyOnLocal = true;

                        webRequest.Proxy = proxy;
                    }

                    // Registered on the static ServicePointManager, so the check applies to every
                    // request in the process and is added again on each attempt.
                    ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(this.ValidateRemoteCertificate);

                    using (webResponse = (HttpWebResponse)webRequest.GetResponse())
                    {
                        // A missing response counts as a connectivity failure; continue jumps to
                        // the loop condition, so another attempt follows while attempts remain.
                        if (!webRequest.HaveResponse)
                        {
                            connectivityError = true;
                            System.Threading.Thread.Sleep(MAX_CONNECTIVITY_TIMEOUT_FAILURE);
                            continue;
                        }

                        using (Stream webStream = webResponse.GetResponseStream())
                        {
                            StreamReader readStream = new StreamReader(webStream);
                            serverResult = readStream.ReadToEnd();
                        }
                    }

                    // The body must equal "OK" exactly, so a trailing newline or a different case
                    // is a rejection.
                    if (serverResult != "OK")
                    {
                        // License not match
                        errMsg = string.Format("Error: FenbeRex license not valid,Server response {0}", serverResult);
                        cres = 0;
                        // Clearing the flag makes the continue below leave the loop, so a rejected
                        // license is not retried.
                        connectivityError = false;
                        System.Threading.Thread.Sleep(MAX_CONNECTIVITY_TIMEOUT_FAILURE);
                        continue;
                    }

                    connectivityError = false;
                    cres = 1;
                }
                catch (Exception ex)
                {
                    // Any exception, including the WebException that GetResponse throws for HTTP
                    // error statuses, is treated as a connectivity failure and retried.
                    errMsg = string.Format("Error: Exception Occurred, System Error {0},System Description {1}", System.Runtime.InteropServices.Marshal.GetLastWin32Error(), ex.Message);
                    connectivityError = true;
                    System.Threading.Thread.Sleep(MAX_CONNECTIVITY_TIMEOUT_FAILURE);
                }
               
            } while (connectivityError && i < MAX_RETRY_TIMES);

            // Reached when the third attempt also failed; cres can still be 1 here, so it is
            // forced to 0.
            if (i == MAX_RETRY_TIMES && connectivityError)
            {
                if (string.IsNullOrEmpty(errMsg))
                {
                    errMsg = "Error: Could not approve FenbeRex license";
                }
                cres = 0;
            }

            if (webResponse != null)
            {
                webResponse.Close();
            }

            // errMsg is never cleared, so a message from an earlier failed attempt is still logged
            // when a later attempt succeeds.
            if (!string.IsNullOrEmpty(errMsg))
            {
                try
                {
                    string appName = Process.GetCurrentProcess().ProcessName;
                    string logName = "Application";
                    // The source is named after the process and created in the Application log on
                    // first use, which usually needs administrator rights.
                    if (!EventLog.SourceExists(appName))
                    {
                        EventLog.CreateEventSource(appName, logName);
                    }

                    EventLog.WriteEntry(appName, errMsg, EventLogEntryType.Error, 1);
                }
                catch (Exception)
                {
                    // A logging failure leaves the result unchanged.
                    return cres;
                }
            }

            return cres;
        }
        #region private methods
        /**
         * Accept only certificates that validated without errors
         */ 
        protected bool ValidateRemoteCertificate(object sender, X509Certificate cert,
                                                       X509Chain chain, SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }
        /// <summary>
        /// Trims every leading and trailing '\0', so "A1\0\0" becomes "A1"; a null input returns
        /// null.
        /// </summary>
        protected string ConvertToDotNetStringAnsi(string sourceString)
        {
            if (sourceString == null)
            {
                return null;
            }

            /* Native delphi code to .Net code produce "\0" terminated strings. we need to trim this
             * last symbol before working with that strings 
             * */
            return sourceString.Trim(new char[] { '\0' });
        }
        #endregion
        #endregion
    }
}
