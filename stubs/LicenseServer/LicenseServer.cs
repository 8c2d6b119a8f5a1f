// Stand-in for the real licence server, which does not exist here. It always refuses: every
// deploylogin gets a refusal naming the account and serial it received, never "OK".
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace FenbeRex.RenmeRel.Stubs
{
    public class LicenseServer
    {
        private readonly HttpListener listener = new HttpListener();

        /// <param name="prefix">HttpListener prefix, such as http://+:8080/</param>
        public LicenseServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // Stop() closed the listener.
                    return;
                }

                HttpListenerRequest request = context.Request;
                Console.WriteLine(request.Url);
                string body = "Not found";
                if (request.HttpMethod == "GET" && request.Url.AbsolutePath.EndsWith("/deploylogin"))
                {
                    body = string.Format("Refused: accountID={0} serial={1}", request.QueryString["accountID"], request.QueryString["serial"]);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public static void Main(string[] args)
        {
            new LicenseServer(args[0]).Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
