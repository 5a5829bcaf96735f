// Drives the running site over HTTP as a browser session does: cookies, anti-forgery tokens,
// redirects. The site is the one test.sh starts (SITE_URL, SITE_DIR).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace brivotix.Tests
{
    /// <summary>
    /// One response as a test sees it: the final path and query after redirects, the raw body, and
    /// its media type.
    /// </summary>
    public class Page
    {
        public HttpStatusCode Status;
        public string Url;
        public string Html;
        public byte[] Bytes;
        public string ContentType;
    }

    /// <summary>
    /// Each instance is one browser session on the site. Test parallelization is disabled for the
    /// assembly, since every test class resets and queries the same database file.
    /// </summary>
    public class Site
    {
        public static readonly string Url = Environment.GetEnvironmentVariable("SITE_URL") ?? "http://127.0.0.1:8090";
        /// <summary>
        /// SITE_DIR has no default, so ResetDatabase and Sql need it set to find App_Data.
        /// </summary>
        static readonly string Dir = Environment.GetEnvironmentVariable("SITE_DIR");

        readonly HttpClient client;

        public Site()
        {
            // The cookie container keeps the login and anti-forgery cookies between requests of
            // this instance. The handler follows redirects, so Page.Url is the page finally shown.
            client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromMinutes(3) };
        }

        // A fresh database made from brivotix.sql, as on a first start.
        public static void ResetDatabase()
        {
            string db = Path.Combine(Dir, "App_Data", "brivotix.db");
            // The file is deleted first so the script builds the schema on an empty database;
            // sqlite3 creates the file when it opens it.
            File.Delete(db);
            Sql(File.ReadAllText(Path.Combine(Dir, "App_Data", "brivotix.sql")));
        }

        public static string Sql(string sql)
        {
            // Sends the SQL to the sqlite3 shell on stdin; its default output joins columns with |
            // and rows with newlines, the form the tests compare against.
            var start = new ProcessStartInfo("sqlite3", Path.Combine(Dir, "App_Data", "brivotix.db"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using (var process = Process.Start(start))
            {
                process.StandardInput.Write(sql);
                // Closing stdin ends the input so sqlite3 can exit. All output is read before
                // waiting on exit, so a full pipe cannot block.
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A failing statement fails the test; the output is trimmed so one value compares
                // as, for example, 1.
                Assert.Equal(0, process.ExitCode);
                return output.Trim();
            }
        }

        public static Site LoggedIn(string user = "admin", string password = "admin123")
        {
            var site = new Site();
            var page = site.Submit("/Accounts/Login", ("UserID", user), ("PassWord", password));
            // Only the unknown-user message is checked; any other login failure is not caught
            // here.
            Assert.DoesNotContain("Người dùng không tồn tại.", page.Html);
            return site;
        }

        public Page Get(string path)
        {
            return Read(client.GetAsync(path).Result);
        }

        public Page Post(string path, params (string, string)[] fields)
        {
            return Read(client.PostAsync(path, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)))).Result);
        }

        public Page Post(string path, HttpContent content)
        {
            return Read(client.PostAsync(path, content).Result);
        }

        // Opens the page of a form, then posts the form's fields with its anti-forgery token.
        public Page Submit(string formPage, params (string, string)[] fields)
        {
            return SubmitTo(formPage, formPage, fields);
        }

        public Page SubmitTo(string formPage, string action, params (string, string)[] fields)
        {
            // The token goes first in the fields. Fetching it with a GET of the form page also
            // sets the anti-forgery cookie that the post must carry.
            return Post(action, fields.Prepend(("__RequestVerificationToken", Token(formPage))).ToArray());
        }

        // The anti-forgery token of the form on a page, as the browser sends it back.
        public string Token(string formPage)
        {
            var form = Get(formPage);
            // The match depends on the attribute order name, type, value in the rendered hidden
            // input.
            var token = Regex.Match(form.Html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"");
            Assert.True(token.Success, "no anti-forgery token on " + formPage);
            return token.Groups[1].Value;
        }

        static Page Read(HttpResponseMessage response)
        {
            var bytes = response.Content.ReadAsByteArrayAsync().Result;
            string type = response.Content.Headers.ContentType?.MediaType ?? "";
            return new Page
            {
                Status = response.StatusCode,
                Url = response.RequestMessage.RequestUri.PathAndQuery,
                Bytes = bytes,
                ContentType = type,
                Html = type.StartsWith("text/") || type.Contains("json") ? WebUtility.HtmlDecode(System.Text.Encoding.UTF8.GetString(bytes)) : ""
            };
        }
    }
}
