using System;
using System.IO;
using Xunit;

namespace PelleNex.Tests
{
    // issue 8: the Finder/Explorer extension's questions
    [Collection("client")]
    public class FinderTests
    {
        private readonly ClientFixture mClient;

        public FinderTests(ClientFixture client)
        {
            mClient = client;
        }

        private static string Attr(string path)
        {
            return ClientFixture.Post("/clientfs/finderfileattr", "", "x-glad-path", path);
        }

        [Fact]
        public void FinderAttributesFollowTheHandlersFlags()
        {
            Assert.Equal("9900009", Attr("/Users/Shared/CloudDrive/gladrootver"));
            Assert.StartsWith("99000", Attr("/Users/Shared/CloudDrive/hello.txt"));
            Assert.Equal("0", Attr("/Users/Shared/CloudDrive/no-such-item"));
            Assert.Equal("0", Attr("/elsewhere/hello.txt"));
            Assert.Equal("0", ClientFixture.Post("/clientfs/finderfileattr", ""));
        }

        [Fact]
        public void EnsureItemExistsListsUnknownItemsFromTheCloud()
        {
            mClient.CloudPut("/docs/ensure.txt", "ensure");
            Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/clientfs/ensureitemexists", "/docs/ensure.txt"));
            Assert.Contains("not found", ClientFixture.Post("/clientfs/ensureitemexists", "/docs/absent.txt"));
            Assert.Contains("Bad parameter", ClientFixture.Post("/clientfs/ensureitemexists", ""));
        }
    }
}
