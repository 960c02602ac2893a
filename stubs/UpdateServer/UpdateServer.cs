// Stand-in for the launcher's update server, which is not part of this repository.
// UpdateServer.exe <folder> [port] [version] writes <folder>/manifest.json for every file under
// <folder>/files/, signs it into manifest.json.sig with the private key beside this file (the pair
// of src/update_public_key.xml), then serves <folder> on http://127.0.0.1:<port>/ until stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class UpdateServer
{
    static void Main(string[] args)
    {
        string folder = Path.GetFullPath(args[0]);
        int port = args.Length > 1 ? int.Parse(args[1]) : 7790;
        Publish(folder, args.Length > 2 ? args[2] : "1");
        HttpListener http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        Console.WriteLine("serving " + folder + " on http://127.0.0.1:" + port + "/");
        while (true) {
            HttpListenerContext c = http.GetContext();
            // AbsolutePath leaves out the query string; the launcher adds one to beat caches.
            string file = Path.Combine(folder, Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/'));
            try {
                if (c.Request.HttpMethod != "GET" || !File.Exists(file)) {
                    c.Response.StatusCode = 404;
                } else {
                    byte[] data = File.ReadAllBytes(file);
                    c.Response.ContentLength64 = data.Length;
                    c.Response.OutputStream.Write(data, 0, data.Length);
                }
                c.Response.Close();
            } catch (Exception e) {
                // A client that hung up must not stop the server.
                Console.Error.WriteLine(e.Message);
            }
        }
    }

    static void Publish(string folder, string version)
    {
        string root = Path.Combine(folder, "files");
        List<object> files = new List<object>();
        if (Directory.Exists(root)) {
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) {
                files.Add(new Dictionary<string, object> {
                    { "path", f.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/') },
                    { "size", new FileInfo(f).Length },
                    { "sha256", Updater.Sha256(f) } });
            }
        }
        string json = new JavaScriptSerializer().Serialize(
            new Dictionary<string, object> { { "version", version }, { "files", files } });
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        File.WriteAllBytes(Path.Combine(folder, "manifest.json"), bytes);
        File.WriteAllText(Path.Combine(folder, "manifest.json.sig"), Sign(bytes));
    }

    // base64 of the RSA SHA-256 signature that Updater.SignatureOk checks.
    internal static string Sign(byte[] data)
    {
        string key;
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("update_private_key.xml"))
        using (StreamReader r = new StreamReader(s)) key = r.ReadToEnd();
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24))) {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(key);
            return Convert.ToBase64String(rsa.SignData(data, "SHA256"));
        }
    }
}
