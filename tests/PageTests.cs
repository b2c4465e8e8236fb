/*
 * Runs end-to-end tests of the Default.aspx upload form against live servers. The Site fixture
 * launches the start script, polls until both the page on port 8080 and the fax endpoint on 8090
 * answer, and kills the whole process tree afterwards. PageTests share that one Site through
 * xUnit's class fixture. Each postback is rebuilt from the hidden fields scraped from the previous
 * page. The tests then check the files saved under src/App_Data and the job records and
 * attachments the fax endpoint writes under its store folder.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

// Starts the site with ./start and stops it when the tests are done.
public sealed class Site : IDisposable
{
    /// <summary>
    /// Climbs four directories from the test binaries' folder, which reaches the folder holding
    /// start, src and stubs when the output sits at tests/bin/config/framework.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// Redirects are not followed, so a test can read the 302 status and its Location header
    /// instead of the page it leads to.
    /// </summary>
    public readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri("http://127.0.0.1:8080/") };
    readonly Process start = Process.Start("bash", Path.Combine(Root, "start"));

    public Site()
    {
        for (var tries = 0; ; tries++)
        {
            try
            {
                // Ready only when the page loads and an uncredentialed GET on 8090 gets 401, the
                // stub's answer to a missing Basic header. Refused connections surface from
                // .Result as AggregateException and are swallowed until the next try.
                if (Http.GetAsync("Default.aspx").Result.IsSuccessStatusCode &&
                    Http.GetAsync("http://127.0.0.1:8090/RightFax/API").Result.StatusCode == HttpStatusCode.Unauthorized) return;
            }
            catch (AggregateException) { }
            // Gives up after about 300 one-second waits, or at once if the start script has
            // already exited.
            if (start.HasExited || tries == 300) throw new Exception("the site did not start");
            Thread.Sleep(1000);
        }
    }

    public void Dispose() => start.Kill(true);
}

// Drives Default.aspx over HTTP as a browser posts it.
public class PageTests(Site site) : IClassFixture<Site>
{
    static readonly string Store = Path.Combine(Site.Root, "stubs/RightFax/store");
    static readonly byte[] Pdf = "%PDF-1.4 prescription"u8.ToArray(), Png = "\x89PNG picture"u8.ToArray();

    static string[] Jobs() => Directory.GetFiles(Path.Combine(Store, "jobs")).Select(File.ReadAllText).ToArray();

    // Posts the form of the page given back with its hidden fields, the fields given and the files.
    async Task<HttpResponseMessage> Post(string page, (string Name, string Value)[] fields, params (string Name, byte[] Bytes)[] files)
    {
        var form = new MultipartFormDataContent();
        // Picks up the double-underscore hidden fields in name, id, value order and echoes their
        // values back as a browser would.
        foreach (Match hidden in Regex.Matches(page, "name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\""))
            form.Add(new StringContent(hidden.Groups[2].Value), hidden.Groups[1].Value);
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        // Every file goes under the same field name with its own file name, as a multi-file input
        // sends them.
        foreach (var (name, bytes) in files) form.Add(new ByteArrayContent(bytes), "ctl00$Main$oFile", name);
        return await site.Http.PostAsync("Default.aspx", form);
    }

    // Fills in the form of a new page and presses Upload.
    async Task<string> Upload(string language, params (string Name, byte[] Bytes)[] files)
    {
        var fields = new[] { ("ctl00$lstLocal", language), ("ctl00$Main$FromEmail", "pat@example.org"), ("ctl00$Main$oMsg", "Refill, please"), ("ctl00$Main$btnUpload", "Upload") };
        return await (await Post(await site.Http.GetStringAsync("Default.aspx"), fields, files)).Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task UploadSavesTheFilesAndSendsOneFaxJob()
    {
        var page = await Upload("en-US", ("a.pdf", Pdf), ("b.png", Png));
        var reference = Regex.Match(page, "Your reference number is: <p class='lead text-center'>(\\d+)</p>").Groups[1].Value;
        Assert.NotEmpty(reference);
        // Expects year then upper-case invariant month abbreviation, e.g. src/App_Data/2xxx/MAR
        // for a March run.
        var folder = Path.Combine(Site.Root, "src/App_Data", DateTime.Now.Year.ToString(), DateTime.Now.ToString("MMM", CultureInfo.InvariantCulture).ToUpper());
        Assert.Equal(Pdf, File.ReadAllBytes(Path.Combine(folder, reference + "_0.pdf")));
        Assert.Equal(Png, File.ReadAllBytes(Path.Combine(folder, reference + "_1.png")));

        // Finds the job by searching the stored JSON text for reference.txt, the generated third
        // attachment's name inside its URL.
        var job = JsonDocument.Parse(Assert.Single(Jobs(), text => text.Contains(reference + ".txt"))).RootElement.GetProperty("Request");
        Assert.Equal("100", job.GetProperty("Recipients")[0].GetProperty("Destination").GetString());
        Assert.Equal("Refill, please", job.GetProperty("Tags").GetProperty("Notes").GetString());
        Assert.Equal("pat@example.org", job.GetProperty("Tags").GetProperty("FromName").GetString());
        Assert.Equal("^000000D.pcl", job.GetProperty("CoversheetTemplateId").GetString());
        var attachments = job.GetProperty("AttachmentUrls").EnumerateArray()
            .Select(url => File.ReadAllBytes(Path.Combine(Store, "attachments", url.GetString()!.Split('/').Last()))).ToArray();
        // The two uploads in order, then the generated text whose content carries the reference.
        Assert.Equal(3, attachments.Length);
        Assert.Equal(Pdf, attachments[0]);
        Assert.Equal(Png, attachments[1]);
        Assert.Contains("Ref #:  " + reference, Encoding.UTF8.GetString(attachments[2]));
    }

    [Fact]
    public async Task RefusedFilesSendNoJob()
    {
        var jobs = Jobs().Length;
        // 1024001 bytes trips the size check, .exe the type check, and a name with no extension
        // the type check too.
        var page = await Upload("en-US", ("bad.exe", Pdf), ("big.pdf", new byte[1024001]), ("prescription", Pdf));
        Assert.Contains("'bad.exe' is not an accepted file type.", page);
        Assert.Contains("'prescription' is not an accepted file type.", page);
        Assert.Contains("'big.pdf' is larger than the size allowed.", page);

        // Four acceptable files still exceed the three-file limit.
        page = await Upload("en-US", ("a.pdf", Pdf), ("b.pdf", Pdf), ("c.pdf", Pdf), ("d.pdf", Pdf));
        Assert.Contains("You may upload at most 3 files at a time.", page);
        Assert.Equal(jobs, Jobs().Length);
    }

    [Fact]
    public async Task SpanishFromTheLanguageList()
    {
        var page = await Upload("es-US", ("bad.exe", Pdf));
        Assert.Contains("value=\"Subir\"", page);
        Assert.Contains("'bad.exe' no es un tipo de archivo aceptado.", page);
    }

    [Fact]
    public async Task NewRequestRedirectsToThePage()
    {
        var confirmation = await Upload("en-US", ("a.pdf", Pdf));
        // Sends the confirmation page's hidden state with the NewRequest button pressed.
        var response = await Post(confirmation, [("ctl00$lstLocal", "en-US"), ("ctl00$Main$NewRequest", "New request")]);
        Assert.Equal(HttpStatusCode.Found, response.StatusCode);
        Assert.Equal("/Default.aspx", response.Headers.Location?.OriginalString);
    }
}
