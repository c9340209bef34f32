// Stand-in for the lessons portal's site: a login page, the app's version check and 404 for the
// rest. Usage: mono Portal.exe [PORT=5080] [MIN_VERSION=1]; it listens on http://127.0.0.1:PORT/.
using System;
using System.Net;
using System.Text;

namespace Portal
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            int minVersion = args.Length > 1 ? int.Parse(args[1]) : 1;
            string site = "http://127.0.0.1:" + port;
            var listener = new HttpListener();
            listener.Prefixes.Add(site + "/");
            listener.Start();
            Console.WriteLine("portal stand-in on " + site + ", minimum app version " + minVersion);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " " + request.UserAgent);

                int status = 200;
                string contentType = "text/html; charset=utf-8";
                string body;
                if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/login")
                {
                    body = "<!DOCTYPE html><html><head><title>Lessons portal - Login</title></head><body>"
                         + "<form method=\"post\" action=\"/login\"><input name=\"phone\"><input name=\"password\" type=\"password\">"
                         + "<button>Login</button></form></body></html>";
                }
                else if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/api/app-version-check")
                {
                    int version;
                    int.TryParse(request.QueryString["version"], out version);
                    contentType = "application/json";
                    body = "{\"update_required\":" + (version < minVersion ? "true" : "false")
                         + ",\"required_min_version\":" + minVersion
                         + ",\"download_url\":\"" + (site + "/app-setup.exe").Replace("/", "\\/") + "\"}";
                }
                else
                {
                    status = 404;
                    body = "Not found";
                }

                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
