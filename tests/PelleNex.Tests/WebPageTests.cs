using System;
using Xunit;

namespace PelleNex.Tests
{
    // the local web server's own pages
    [Collection("client")]
    public class WebPageTests
    {
        public WebPageTests(ClientFixture client)
        {
        }

        [Fact]
        public void StatusAndUnknownPath()
        {
            Assert.Contains("Status", ClientFixture.Get("/status"));
            Assert.Contains("Unknown path:/no/such/page", ClientFixture.Get("/no/such/page"));
        }

        [Fact]
        public void AServerListensOnItsOwnPort()
        {
            int port = ClientFixture.FreePort();
            LocalWebServer server = new LocalWebServer { ListentPort = port };
            server.StartListen();
            Assert.True(ClientFixture.WaitUntil(() => ClientFixture.Http.GetStringAsync("http://localhost:" + port + "/status").Result.Contains("Status"), 10));
            Assert.Equal(port, server.ListentPort);
        }

        [Fact]
        public void UiCommandsAreHandedOutOldestFirstThenNop()
        {
            ClientFixture.UiCommands();
            WebUICmdCenter.AddWebUICmd("first", "a", "", "");
            WebUICmdCenter.AddWebUICmd("second", "b", "", "");
            Assert.Contains("first", ClientFixture.Get("/mmc/uicmd"));
            Assert.Contains("second", ClientFixture.Get("/mmc/uicmd"));
            Assert.Contains("nop", ClientFixture.Get("/mmc/uicmd"));
        }

        [Fact]
        public void BrandingAndSessionPages()
        {
            Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/mmc/save_setting.js", "{\"name\":\"BrandingColorCode\",\"value\":\"ff0000\"}"));
            Assert.Contains("255,0,0", ClientFixture.Get("/mmc/main.css"));
            ClientFixture.Post("/mmc/save_setting.js", "{\"name\":\"BrandingColorCode\",\"value\":\"red\"}");
            Assert.Contains("0,99,177", ClientFixture.Get("/mmc/main.css"));

            string session = ClientFixture.Get("/mmc/session.js");
            Assert.Contains("owner", session);
            Assert.Contains(ClientOSEnv.AccessPoint, session);
            Assert.Contains(BrandingMgrBase.ProductName, ClientFixture.Get("/mmc/branding.js"));

            Assert.True(ClientFixture.WaitUntil(() => ClientFixture.Get("/mmc/sys_info.js").Contains("/10 GB"), 60));
            Assert.Contains("owner", ClientFixture.Get("/mmc/sys_info.js"));
        }

        [Fact]
        public void SettingsAreSavedAndTraceIsSwitched()
        {
            Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/mmc/save_setting.js", "{\"name\":\"CacheSizeMB\",\"value\":\"5000\"}"));
            Assert.Equal("5000", WOSSettings.GetString("CacheSizeMB"));
            Assert.Contains("CacheSizeMB", ClientFixture.Get("/mmc/settings.js"));

            Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/mmc/save_setting.js", "{\"name\":\"CanTrace\",\"value\":\"False\"}"));
            Assert.False(GTrace.IsTraceEnabled());
            Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/mmc/save_setting.js", "{\"name\":\"CanTrace\",\"value\":\"True\"}"));
            Assert.True(GTrace.IsTraceEnabled());
            Assert.Contains("CanTrace", ClientFixture.Get("/mmc/settings.js"));
        }

        [Fact]
        public void PagesAnsweredEmptyOnPurposeSucceed()
        {
            foreach (string page in new string[] { "dashboard_info", "dashboard_status_info", "dashboard_purge_cache", "excluded_folders",
                "add_excluded_folder", "offline_folders", "add_offline_folder", "delete_lock" })
                Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/mmc/" + page + ".js", ""));
        }
    }
}
