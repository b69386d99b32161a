// Stand-in de l'API de licence, qu'on ne peut pas joindre ici : il refuse toujours.
// Il lit chaque requête et répond 200 avec {"msg_type":"Error"}, le refus de l'API ; il n'a aucun moyen d'accorder une licence.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
    public static class LicenceApiStub
    {
        public static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/");
            Console.WriteLine("Stand-in de l'API de licence à l'écoute (refuse toujours)");
            Thread.Sleep(Timeout.Infinite);
        }

        // Ecoute à l'adresse donnée dans une tache de fond
        public static HttpListener Start(string prefix)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();

            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();

                        using (StreamReader reader = new StreamReader(context.Request.InputStream))
                        {
                            reader.ReadToEnd();
                        }

                        byte[] body = Encoding.UTF8.GetBytes("{\"msg_type\":\"Error\"}");
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                    }
                }
            }) { IsBackground = true }.Start();

            return listener;
        }
    }
}
