/*
 * Integration tests that drive an already started site over HTTP on the loopback address. They
 * post JSON to its handlers with a Referer header and compare the raw JSON answers as exact
 * strings. Mails are not fetched from a mailbox: they are parsed back out of the file named by
 * SITE_OUTPUT, where a debugging SMTP server printed each message. Download tests first request a
 * link through the form, read it from the mail, then follow it or alter its query.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace com.evmetra.mongopro.Tests
{
    /// <summary>
    /// Calls the started site as its own pages do; mails are read from what the site's run printed (SITE_OUTPUT).
    /// </summary>
    public class SiteTests
    {
        /// <summary>
        /// Relative paths given to Send are appended to this address, and it is also the default
        /// Referer.
        /// </summary>
        private const string Site = "http://127.0.0.1:8080/";
        private static readonly HttpClient Client = new HttpClient();

        private static Task<HttpResponseMessage> Send(string path, string json, string referer = Site)
        {
            // A null json makes a GET and any other string, empty included, makes a POST. Paths
            // starting with "http" are sent unchanged, so a link taken from a mail can be passed
            // as is.
            HttpRequestMessage request = new HttpRequestMessage(json == null ? HttpMethod.Get : HttpMethod.Post, path.StartsWith("http") ? path : Site + path);
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            // Passing null leaves the Referer out entirely, which the refusal test relies on.
            if (referer != null)
                request.Headers.Referrer = new Uri(referer);
            return Client.SendAsync(request);
        }

        private static async Task<string> Post(string path, string json, string referer = Site)
        {
            return await (await Send(path, json, referer)).Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Builds the expected reply with no escaping, so it must match the site's output character
        /// for character; Answer(false, "Data is empty!") gives {"IsSuccess":false,"Message":"Data
        /// is empty!"}.
        /// </summary>
        private static string Answer(bool isSuccess, string message)
        {
            return "{\"IsSuccess\":" + (isSuccess ? "true" : "false") + ",\"Message\":\"" + message + "\"}";
        }

        /// <summary>
        /// The body of the last mail that the debugging SMTP server printed for this addressee.
        /// </summary>
        private static string LastMailTo(string address)
        {
            string output = File.ReadAllText(Environment.GetEnvironmentVariable("SITE_OUTPUT"));
            // The first chunk is whatever was printed before any mail.
            string[] mails = output.Split(new[] { "---------- MESSAGE FOLLOWS ----------" }, StringSplitOptions.None);
            // Last picks the newest chunk with a b'To: line containing the address, and throws if
            // there is none. Printed lines are bytes literals, so Substring(2, Length - 3) strips
            // b' and the closing quote: "b'Subject: Hi'" becomes "Subject: Hi". The blank line
            // "b''" survives the length filter and becomes "".
            string[] lines = mails.Last(m => Regex.IsMatch(m, "^b'To: .*" + Regex.Escape(address), RegexOptions.Multiline))
                .Split('\n')
                .TakeWhile(l => !l.StartsWith("------------ END MESSAGE"))
                .Select(l => l.Trim())
                .Where(l => l.Length > 2)
                .Select(l => l.Substring(2, l.Length - 3))
                .ToArray();
            // The body is everything after the first empty line, which is the one separating the
            // headers from the body.
            string body = string.Join("\n", lines.SkipWhile(l => l != string.Empty).Skip(1));
            // When the headers declare base64, line breaks are removed before the text is decoded
            // as UTF-8.
            return lines.Contains("Content-Transfer-Encoding: base64") ? Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\n", string.Empty))) : body;
        }

        private static async Task<string> RequireDownloadLink(string name, string email, int dtype)
        {
            string json = "{\"name\":\"" + name + "\",\"email\":\"" + email + "\",\"dtype\":" + dtype + "}";
            Assert.Equal(Answer(true, "Success!The download link has been sent to your mailbox."), await Post("Api/RequireActivationKey.ashx", json));
            // Takes the first single-quoted href in the mail, or an empty string if there is none.
            return Regex.Match(LastMailTo(email), "href='([^']*)'").Groups[1].Value;
        }

        [Fact]
        public async Task ContactUsMailsTheInquiryToTheNotificationAddresses()
        {
            // txtMessage is sent percent-encoded; the check below expects it decoded and
            // HTML-escaped, with & turned into &amp;.
            string json = "{\"from\":\"Pricing page\",\"name\":\"Carol\",\"email\":\"carol@example.com\",\"phone\":\"0912345678\",\"dataNodeCounter\":5,\"txtMessage\":\"Price%20for%20five%20nodes%20%26%20support%3F\"}";
            Assert.Equal(Answer(true, "Thank you for your inquiry, our representative will contact you within 24hours."), await Post("Api/ContactUs.ashx", json));

            string mail = LastMailTo("sales@example.com");
            // Both notification addresses must receive an identical body.
            Assert.Equal(mail, LastMailTo("service@example.com"));
            foreach (string field in new[] { "Pricing page", "Carol", "carol@example.com", "0912345678", "5", "Price for five nodes &amp; support?" })
                Assert.Contains(field, mail);
        }

        [Theory]
        [InlineData("Api/ContactUs.ashx")]
        [InlineData("Api/RequireActivationKey.ashx")]
        public async Task TheFormsRefuseACallWithoutTheSiteAsRefererOrWithoutData(string path)
        {
            string json = "{\"name\":\"Alice\",\"email\":\"alice@example.com\",\"dtype\":1}";
            Assert.Equal(Answer(false, "Refuse to access!"), await Post(path, json, null));
            // A foreign host is refused even when its query mentions the site's address.
            Assert.Equal(Answer(false, "Refuse to access!"), await Post(path, json, "http://elsewhere.example/?from=127.0.0.1"));
            // An empty body with the default Referer is still sent as a POST.
            Assert.Equal(Answer(false, "Data is empty!"), await Post(path, string.Empty));
        }

        [Fact]
        public async Task RequireActivationKeyMailsADownloadLinkWithAKey()
        {
            string link = await RequireDownloadLink("Alice", "alice@example.com", 1);
            // The key is 20 upper-case letters or digits, and @ appears as %40.
            Assert.Matches("^" + Regex.Escape(Site) + "VerifyToDownload\\.aspx\\?name=Alice&email=alice%40example\\.com&dtype=1&activationKey=[0-9A-Z]{20}$", link);

            link = await RequireDownloadLink("Tom & Jerry", "tom@example.com", 0);
            // The space becomes %20 and & becomes %26 in the link, while the greeting shows the
            // name HTML-escaped.
            Assert.StartsWith(Site + "VerifyToDownload.aspx?name=Tom%20%26%20Jerry&email=tom%40example.com&dtype=0&activationKey=", link);
            Assert.StartsWith("Dear Tom &amp; Jerry,", LastMailTo("tom@example.com"));
        }

        [Theory]
        [InlineData("{\"email\":\"alice@example.com\",\"dtype\":0}", "Please input name and email!")]
        [InlineData("{\"name\":\"Alice\",\"email\":\"alice@example\",\"dtype\":0}", "Email format is incorrect!")]
        [InlineData("{\"name\":\"Alice\",\"email\":\"alice@example.com\",\"dtype\":4}", "Only support windows and linux operating system files!")]
        public async Task RequireActivationKeyRejectsIncompleteData(string json, string message)
        {
            Assert.Equal(Answer(false, message), await Post("Api/RequireActivationKey.ashx", json));
        }

        [Fact]
        public async Task TheLinkInTheMailSendsTheInstallerOfTheDType()
        {
            HttpResponseMessage response = await Send(await RequireDownloadLink("Dora", "dora@example.com", 3), null);

            Assert.Equal("application/octet-stream", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("Setup_Linux_v3.6.tar.gz", response.Content.Headers.ContentDisposition.FileName);
            Assert.Equal("Placeholder for the installer Setup_Linux_v3.6.tar.gz\n", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task DownloadSendsNothingForAnotherEmailOrAMissingField()
        {
            // Query keeps its leading "?", so appending it to the handler path reuses the mailed
            // parameters.
            string query = new Uri(await RequireDownloadLink("Dora", "dora@example.com", 0)).Query;
            // Two variants: Dora's key with the email changed to bob, and the same link without
            // its dtype.
            foreach (string path in new[] { "Api/Download.ashx" + query.Replace("dora%40", "bob%40"), "Api/Download.ashx" + Regex.Replace(query, "&dtype=\\d", string.Empty) })
            {
                HttpResponseMessage response = await Send(path, null);
                // A refused download answers with empty text/plain content instead of a file.
                Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
                Assert.Equal(string.Empty, await response.Content.ReadAsStringAsync());
            }
        }
    }
}
