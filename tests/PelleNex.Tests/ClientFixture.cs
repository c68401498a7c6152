using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CloudStub;
using Newtonsoft.Json.Linq;
using PelleNex;
using SMBLibrary.Server;
using Xunit;

namespace PelleNex.Tests
{
    // The stand-in cloud with a folder holding two files, and the client started on it as Program starts it.
    public class ClientFixture : IDisposable
    {
        public const string Token = "owner-token";
        public const string OtherToken = "colleague-token";
        public const string Ok = "\"ResultCode\":0";
        public CloudServer Cloud { get; private set; }
        public string CloudRoot { get; private set; }
        public string Profile { get; private set; }
        public string AccessPoint { get; private set; }
        public static readonly HttpClient Http = new HttpClient();

        public ClientFixture()
        {
            string top = Path.Combine(Path.GetTempPath(), "pellenex-tests-" + Guid.NewGuid().ToString("N"));
            CloudRoot = Path.Combine(top, "cloud");
            Profile = Path.Combine(top, "profile");
            Directory.CreateDirectory(Path.Combine(CloudRoot, "docs"));
            File.WriteAllText(Path.Combine(CloudRoot, "hello.txt"), "hello from the cloud");
            File.WriteAllText(Path.Combine(CloudRoot, "docs", "readme.txt"), "read me");

            int port = FreePort();
            Cloud = new CloudServer(port, CloudRoot, Token, "owner", OtherToken, "colleague");
            Cloud.PollMs = 1000;
            Cloud.Start();
            AccessPoint = "http://127.0.0.1:" + port + "/";

            Program.Start(new string[] { "--accesspoint", AccessPoint, "--user", "owner", "--token", Token, "--profile", Profile, "--env", "Windows",
                "--share", "macclientshare", "--sharepwd", "secret" });
            Assert.True(WaitUntil(() => Get("/status").Contains("Status"), 60));
        }

        public void Dispose()
        {
            Program.Stop();
            Cloud.Stop();
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static bool WaitUntil(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                try
                {
                    if (condition())
                        return true;
                }
                catch (Exception)
                {
                }
                Thread.Sleep(200);
            }
            return false;
        }

        // the local web server, as the desktop UI calls it
        public static string Get(string path)
        {
            return Http.GetStringAsync("http://localhost:7654" + path).Result;
        }

        public static string Post(string path, string body, string header = null, string value = null)
        {
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, "http://localhost:7654" + path);
            if (body != null)
                req.Content = new StringContent(body, Encoding.UTF8);
            if (header != null)
                req.Headers.Add(header, value);
            return Http.SendAsync(req).Result.Content.ReadAsStringAsync().Result;
        }

        // the UI commands queued for the tray helper, taken until it answers "nop"
        public static List<string> UiCommands()
        {
            List<string> cmds = new List<string>();
            string c;
            while (!(c = Get("/mmc/uicmd")).Contains("nop"))
                cmds.Add(c);
            return cmds;
        }

        // a setting saved as the UI saves it
        public static void SaveSetting(string name, string value)
        {
            Assert.Contains(Ok, Post("/mmc/save_setting.js", new JObject { ["name"] = name, ["value"] = value ?? "" }.ToString()));
        }

        // where the stand-in keeps a cloud path
        public string CloudFile(string cloudPath)
        {
            return Path.Combine(CloudRoot, cloudPath.TrimStart('/'));
        }

        // the stand-in cloud, as the portal or another user calls it
        public string CloudPost(string path, string json, string token = Token)
        {
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, AccessPoint + path.TrimStart('/'));
            req.Headers.Add("Authorization", "Bearer " + token);
            req.Content = new StringContent(json, Encoding.UTF8);
            return Http.SendAsync(req).Result.Content.ReadAsStringAsync().Result;
        }

        // a command queued by the portal for this device, and the device's answer
        public JObject RunCommand(string cmd, string para)
        {
            JObject queued = JObject.Parse(CloudPost("admin/queuecommand",
                new JObject { ["instance"] = ClientOSEnv.InstanceId, ["cmd"] = cmd, ["para"] = para }.ToString()));
            string query = new JObject { ["cmdId"] = queued["CmdId"] }.ToString();
            JObject answer = null;
            Assert.True(WaitUntil(() => (bool)(answer = JObject.Parse(CloudPost("admin/commandresult", query)))["Answered"], 40));
            return answer;
        }

        public void CloudPut(string cloudPath, string text, string token = OtherToken)
        {
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Put, AccessPoint + "api/file?path=" + Uri.EscapeDataString(cloudPath));
            req.Headers.Add("Authorization", "Bearer " + token);
            req.Content = new StringContent(text, Encoding.UTF8);
            Http.SendAsync(req).Result.EnsureSuccessStatusCode();
        }
    }

    [CollectionDefinition("client")]
    public class ClientCollection : ICollectionFixture<ClientFixture>
    {
    }
}
