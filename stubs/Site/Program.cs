// Stand-in de l'application web SmartCentral (PHP sous WAMP), qui n'est pas dans ce dépôt :
// un petit serveur HttpListener sur 127.0.0.1, au port donné en argument, pour essayer le
// guichet et pour ses tests. Il ne fait pas partie du produit.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace SmartCentral.Site
{
    public static class Program
    {
        private static readonly HashSet<string> Sessions = new HashSet<string>();

        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("SmartCentral (stand-in) sur http://127.0.0.1:" + args[0] + "/");
            while (true) Answer(listener.GetContext());
        }

        private static void Answer(HttpListenerContext context)
        {
            string id = context.Request.Cookies["SESSID"]?.Value;
            string html;
            switch (context.Request.Url.AbsolutePath)
            {
                case "/":
                    if (id == null || !Sessions.Contains(id))
                    {
                        id = Guid.NewGuid().ToString("N").Substring(0, 12);
                        Sessions.Add(id);
                        context.Response.AppendCookie(new Cookie("SESSID", id, "/"));
                    }
                    html = Page("SmartCentral - session " + id,
                        "<p>Session " + id + "</p>" +
                        "<p><a href=\"/autre\" target=\"_blank\">Autre page</a></p>" +
                        "<p><a href=\"http://example.com/\" target=\"_blank\">Site externe</a></p>" +
                        "<p><a href=\"javascript:window.close()\">Fermer</a></p>" +
                        "<p><a href=\"javascript:document.documentElement.requestFullscreen()\">Plein écran</a></p>");
                    break;
                case "/autre":
                    html = Page("SmartCentral - autre page", "<p>Une autre page du site.</p>");
                    break;
                case "/logout":
                    Console.WriteLine(id != null && Sessions.Remove(id) ? "logout " + id : "logout without session");
                    html = Page("SmartCentral - déconnecté", "<p>Session terminée.</p>");
                    break;
                default:
                    context.Response.StatusCode = 404;
                    html = Page("Introuvable", "<p>404</p>");
                    break;
            }
            byte[] body = Encoding.UTF8.GetBytes(html);
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static string Page(string title, string body)
        {
            return "<html><head><title>" + title + "</title></head><body>" + body + "</body></html>";
        }
    }
}
