/*
 * Represents the supported schemes as three fixed shared instances. FromString maps a scheme
 * string to one of them by exact, case-sensitive match, and returns null for anything else.
 */
namespace ObmeLia.Communication;

public class CommunicationScheme
{
    public string Value { get; private set; }
    public static readonly CommunicationScheme Https = new("https");
    public static readonly CommunicationScheme Http = new("http");
    public static readonly CommunicationScheme Uri = new("uri");

    public static CommunicationScheme? FromString(string scheme)
    {
        return scheme switch
        {
            "https" => Https,
            "http" => Http,
            Configuration.Constants.LanteLorUriScheme => Uri,
            _ => null,
        };
    }
    
    private CommunicationScheme(string value)
    {
        Value = value;
    }
}
