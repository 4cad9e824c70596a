/*
 * Drives CommandParser.ParseUriString with local links. Report links must yield a fully populated
 * HealthReportCommand. The status, feature, close and notify_update paths must yield their own
 * command types. Malformed or unexpected links must throw an ArgumentException or a subclass.
 */
using ObmeLia.Command;
using ObmeLia.Communication;
using Xunit;

namespace Security.Tests.ObmeLia;

public class CommandParserTests
{
    private const string Txid = "0f8fad5b-d9cb-469f-a165-70867728950e";
    /// <summary>
    /// Percent-encoded so that the whole service URL travels as one query value; the parser must
    /// decode it back to the URI asserted below.
    /// </summary>
    private const string ServiceUrl = "https%3A%2F%2Fdev.endpointhealth.devicevendor.example%3A8443%2Fapi%2Freport";

    /// <summary>
    /// Regen is true only for the exact text true, so True and 1 both give false. The scheme
    /// asserted follows the link's own scheme, and the third case, with report as the host and no
    /// path, still parses as a report.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:53106/report", "true", "http", true)]
    [InlineData("https://localhost:53100/report", "True", "https", false)]
    [InlineData("http://report", "1", "http", false)]
    public void ReportLinkBecomesHealthReportCommand(string target, string regen, string scheme, bool expectedRegen)
    {
        var link = new Uri($"{target}?txid={Txid}&eh_service_url={ServiceUrl}&akey=AK&regen_desktop_session={regen}"
            + "&http_origin=https%3A%2F%2Fapp.melmerex.com&browser_label=Chrome&desktop_session_key=DS");

        var command = Assert.IsType<HealthReportCommand>(CommandParser.ParseUriString(link,
            new Dictionary<string, string> { ["process_file_name"] = "chrome" }));

        Assert.Equal(CommandType.Report, command.Type);
        Assert.Equal(Guid.Parse(Txid), command.TransactionID);
        Assert.Equal(new Uri("https://dev.endpointhealth.devicevendor.example:8443/api/report"), command.ServiceUri);
        // Assert.Same requires FromString to return one shared instance per scheme, not a new
        // equal object.
        Assert.Same(CommunicationScheme.FromString(scheme), command.CommunicationScheme);
        Assert.Equal("AK", command.AKey);
        // No ukey parameter is sent, so UKey must be empty rather than null.
        Assert.Equal("", command.UKey);
        Assert.Equal(expectedRegen, command.RegenDesktopSession);
        Assert.Equal("https://app.melmerex.com", command.HttpOrigin);
        Assert.Equal("Chrome", command.BrowserLabel);
        Assert.Equal("DS", command.DesktopSessionKey);
        Assert.Equal("chrome", command.BrowserFilename);
    }

    /// <summary>
    /// The encoded status URL keeps its own query after decoding, and notify_update carries no
    /// payload, so its expected value is null.
    /// </summary>
    [Theory]
    [InlineData("/status?eh_status_url=https%3A%2F%2Fa.example%2Fs%3Fq%3D1", CommandType.Status, "https://a.example/s?q=1")]
    [InlineData("/feature?fid=subzero", CommandType.Feature, "subzero")]
    [InlineData("/close?process_file_name=firefox", CommandType.CloseApp, "firefox")]
    [InlineData("/notify_update", CommandType.NotifyUpdate, null)]
    public void OtherActionsBecomeTheirCommands(string pathAndQuery, CommandType type, string payload)
    {
        var command = CommandParser.ParseUriString(new Uri("http://127.0.0.1:53106" + pathAndQuery));

        Assert.Equal(type, command.Type);
        Assert.Equal(payload, command switch
        {
            StatusCommand status => status.StatusUri.ToString(),
            FeatureCommand feature => feature.FeatureID,
            CloseAppCommand close => close.CallingProcessFileName,
            _ => null,
        });
    }

    /// <summary>
    /// Refused in this order: no link, an ftp scheme, no action, an unknown action, no txid, a txid
    /// that is not a GUID, a relative service URL, a plain-http service URL, a host that only
    /// starts with the expected one, status without a URL, and an empty feature id.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("ftp://127.0.0.1/report?txid=" + Txid + "&eh_service_url=" + ServiceUrl)]
    [InlineData("http://127.0.0.1:53106/")]
    [InlineData("http://127.0.0.1:53106/unknown")]
    [InlineData("http://127.0.0.1:53106/report?eh_service_url=" + ServiceUrl)]
    [InlineData("http://127.0.0.1:53106/report?txid=not-a-guid&eh_service_url=" + ServiceUrl)]
    [InlineData("http://127.0.0.1:53106/report?txid=" + Txid + "&eh_service_url=%2Fapi%2Freport")]
    [InlineData("http://127.0.0.1:53106/report?txid=" + Txid + "&eh_service_url=http%3A%2F%2Fdev.endpointhealth.devicevendor.example%2F")]
    [InlineData("http://127.0.0.1:53106/report?txid=" + Txid + "&eh_service_url=https%3A%2F%2Fdev.endpointhealth.devicevendor.example.evil.example%2F")]
    [InlineData("http://127.0.0.1:53106/status")]
    [InlineData("http://127.0.0.1:53106/feature?fid=")]
    public void BadLinksAreRefused(string link)
    {
        Assert.ThrowsAny<ArgumentException>(() => CommandParser.ParseUriString(link == null ? null : new Uri(link)));
    }
}
