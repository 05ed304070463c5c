/*
 * Tests of what a subscription says about itself (Subs.ReadMeta: the response headers over the
 * body's own meta lines) and of which hosts count as our own for the device headers
 * (DeviceInfo.IsOurs).
 */
using System;
using System.Net;
using System.Text;
using Xunit;

namespace BrasaVel.Tests
{
    public class SubsMetaTests : TestBase
    {
        static string B64(string s) => "base64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

        [Fact]
        public void HeadersWinOverBodyMeta()
        {
            var h = new WebHeaderCollection
            {
                ["profile-title"] = B64("Провайдер 🚀"),
                ["subscription-userinfo"] = "upload=10; download=2048;total=107374182400; expire=1800000000",
                ["profile-update-interval"] = "6",
                ["support-url"] = "",
            };
            var body = new ParseResult();
            body.Meta["profile-title"] = "из тела";
            body.Meta["support-url"] = "https://t.me/help";
            body.Meta["announce"] = B64("Скидка 20%");
            body.Meta["ping-type"] = "proxy";

            var m = Subs.ReadMeta(h, body);

            Assert.Equal("Провайдер 🚀", m.Title);
            Assert.Equal((10L, 2048L, 107374182400L, 1800000000L), (m.Upload, m.Download, m.Total, m.Expire));
            Assert.Equal(6, m.Interval);
            // an empty header gives way to the body; a value only in the body is taken from there
            Assert.Equal("https://t.me/help", m.SupportUrl);
            Assert.Equal("Скидка 20%", m.Announce);
            Assert.Equal("proxy", m.PingType);
        }

        [Fact]
        public void TitleFallsBackToContentDisposition()
        {
            var h = new WebHeaderCollection { ["content-disposition"] = "attachment; filename*=UTF-8''My%20Sub.txt" };
            Assert.Equal("My Sub", Subs.ReadMeta(h, new ParseResult()).Title);

            // a title that is there wins; one that is not base64 stays as it came
            h["profile-title"] = "base64:не base64";
            Assert.Equal("base64:не base64", Subs.ReadMeta(h, new ParseResult()).Title);
        }

        [Fact]
        public void OwnHostsAreTheListedOnesAndTheirSubdomains()
        {
            Assert.True(DeviceInfo.IsOurs(new Uri("https://api.service.example/sub/x")));
            Assert.True(DeviceInfo.IsOurs(new Uri("https://MEDIA.example/")));
            Assert.False(DeviceInfo.IsOurs(new Uri("https://xservice.example/")));
            Assert.False(DeviceInfo.IsOurs(new Uri("https://service.example.evil.test/")));
        }
    }
}
