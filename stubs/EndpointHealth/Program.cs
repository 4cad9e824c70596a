// Stand-in for the device vendor's endpoint-health service: the HTTPS server that LanteLor posts
// health reports, registrations and signed reports to (ObmeLia's DeviceHealthReporter), written
// from what that client sends.
//  - Listens on https://127.0.0.1:<port> (--port or ENDPOINTHEALTH_PORT, default 8443) with a
//    certificate for *.endpointhealth.devicevendor.example that it issues itself at start from the
//    stand-in CA (stubs/ca/ca.crt + ca.key; --cadir or ENDPOINTHEALTH_CADIR to use another folder).
//  - Takes a POST on any path except those under /refuse, which answer 404, so a registration can
//    be pointed at a path that refuses it.
//  - A plain report is a JSON object carrying a txid. A secure payload
//    ({"secure_payload":{"base64_payload_data":...,"signatures":{"user_signature":...,
//    "computer_signature":...}}}) carries such a report as Base64 of its UTF-8 bytes, signed by
//    TpmService.SignData: ECDSA P-256 over SHA-256(bytes), ASN.1 DER, in Base64.
//    A registration payload (one with computer_public_key) is checked against the PEM keys inside
//    it, which are then remembered by its compkey; any other signed payload is checked against the
//    keys remembered for its compkey.
//  - Answers 200 when the input is valid, 403 when a signature fails, 400 when it is malformed, and
//    prints each request's path, verdict and body.

using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);

int port = int.Parse(builder.Configuration["port"] ?? Environment.GetEnvironmentVariable("ENDPOINTHEALTH_PORT") ?? "8443");
string caDir = builder.Configuration["cadir"] ?? Environment.GetEnvironmentVariable("ENDPOINTHEALTH_CADIR") ?? DefaultCaDir();

X509Certificate2 serverCertificate = IssueServerCertificate(caDir);

builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(serverCertificate)));

var app = builder.Build();

// Public keys (PEM) that registrations sent, by compkey.
var computerKeys = new Dictionary<string, string>();
var userKeys = new Dictionary<string, HashSet<string>>();
var printLock = new object();

app.MapPost("/{**path}", async (HttpRequest request) =>
{
    string body = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
    string payload = null;
    (int status, string verdict) = request.Path.StartsWithSegments("/refuse")
        ? (404, "path refused")
        : Check(body, out payload);

    lock (printLock)
    {
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} POST {request.Path}{request.QueryString} -> {status} {verdict}");
        Console.WriteLine($"  body: {body}");
        if (payload != null)
        {
            Console.WriteLine($"  payload: {payload}");
        }
    }

    return Results.Json(new { stat = status < 300 ? "OK" : "FAIL", message = verdict }, statusCode: status);
});

Console.WriteLine($"Endpoint-health stand-in listening on https://127.0.0.1:{port} (CA {Path.GetFullPath(caDir)})");
app.Run();

// Checks one posted body; payload is the decoded secure payload, when there is one.
(int, string) Check(string body, out string payload)
{
    payload = null;
    JsonObject json;
    try
    {
        json = JsonNode.Parse(body) as JsonObject;
    }
    catch (JsonException)
    {
        return (400, "body is not JSON");
    }

    if (json == null)
    {
        return (400, "body is not a JSON object");
    }

    if (!json.ContainsKey("secure_payload"))
    {
        return HasTxid(json) ? (200, "report accepted") : (400, "report has no txid");
    }

    byte[] data;
    JsonObject report;
    string userSignatureText;
    string computerSignatureText;
    try
    {
        JsonObject securePayload = json["secure_payload"] as JsonObject;
        if (securePayload == null)
        {
            return (400, "secure_payload is not a JSON object");
        }

        data = Convert.FromBase64String((string)securePayload["base64_payload_data"]);
        payload = Encoding.UTF8.GetString(data);
        report = JsonNode.Parse(payload) as JsonObject;
        userSignatureText = (string)securePayload["signatures"]?["user_signature"];
        computerSignatureText = (string)securePayload["signatures"]?["computer_signature"];
    }
    catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException or ArgumentNullException)
    {
        return (400, "secure payload is malformed: " + ex.Message);
    }

    if (report == null || !HasTxid(report))
    {
        return (400, "secure payload is not a report with a txid");
    }

    string compkey = report["compkey"]?.GetValueKind() == JsonValueKind.String ? (string)report["compkey"] : null;
    if (string.IsNullOrEmpty(compkey))
    {
        return (400, "secure payload has no compkey");
    }

    byte[] userSignature;
    byte[] computerSignature;
    try
    {
        userSignature = userSignatureText == null ? null : Convert.FromBase64String(userSignatureText);
        computerSignature = Convert.FromBase64String(computerSignatureText);
    }
    catch (Exception ex) when (ex is FormatException or ArgumentNullException)
    {
        return (400, "signatures are missing or not Base64");
    }

    if (report.ContainsKey("computer_public_key"))
    {
        string computerPublicKey = report["computer_public_key"]?.GetValueKind() == JsonValueKind.String ? (string)report["computer_public_key"] : null;
        string userPublicKey = report["computer_user_public_key"]?.GetValueKind() == JsonValueKind.String ? (string)report["computer_user_public_key"] : null;
        if (userSignature == null || !IsEcdsaKey(computerPublicKey) || !IsEcdsaKey(userPublicKey))
        {
            return (400, "registration lacks a user signature or a PEM public key");
        }

        if (!Verify(computerPublicKey, data, computerSignature))
        {
            return (403, "registration: computer_signature does not verify");
        }

        if (!Verify(userPublicKey, data, userSignature))
        {
            return (403, "registration: user_signature does not verify");
        }

        lock (computerKeys)
        {
            computerKeys[compkey] = computerPublicKey;
            if (!userKeys.TryGetValue(compkey, out var keys))
            {
                userKeys[compkey] = keys = new HashSet<string>();
            }
            keys.Add(userPublicKey);
        }

        return (200, $"registration accepted, keys remembered for compkey {compkey}");
    }

    string rememberedComputerKey;
    string[] rememberedUserKeys;
    lock (computerKeys)
    {
        if (!computerKeys.TryGetValue(compkey, out rememberedComputerKey))
        {
            return (403, $"signed report: compkey {compkey} was never registered");
        }
        rememberedUserKeys = userKeys[compkey].ToArray();
    }

    if (!Verify(rememberedComputerKey, data, computerSignature))
    {
        return (403, "signed report: computer_signature does not verify");
    }

    if (userSignature != null && !rememberedUserKeys.Any(key => Verify(key, data, userSignature)))
    {
        return (403, "signed report: user_signature does not verify");
    }

    return (200, $"signed report accepted for compkey {compkey}");
}

static bool HasTxid(JsonObject report) =>
    report["txid"]?.GetValueKind() == JsonValueKind.String && !string.IsNullOrEmpty((string)report["txid"]);

static bool IsEcdsaKey(string pem)
{
    if (pem == null)
    {
        return false;
    }

    try
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(pem);
        return true;
    }
    catch (Exception ex) when (ex is ArgumentException or CryptographicException)
    {
        return false;
    }
}

// TpmService.SignData signs the SHA-256 digest of the data.
static bool Verify(string publicKeyPem, byte[] data, byte[] signature)
{
    using var key = ECDsa.Create();
    key.ImportFromPem(publicKeyPem);
    return key.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
}

// Issues this run's server certificate from the stand-in CA, in memory: the names the client may
// post to, serverAuth, and a validity inside the CA's.
static X509Certificate2 IssueServerCertificate(string caDir)
{
    using X509Certificate2 ca = X509Certificate2.CreateFromPemFile(Path.Combine(caDir, "ca.crt"), Path.Combine(caDir, "ca.key"));
    RSA key = RSA.Create(2048);
    var request = new CertificateRequest("CN=dev.endpointhealth.devicevendor.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("*.endpointhealth.devicevendor.example");
    names.AddDnsName("dev.endpointhealth.devicevendor.example");
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
    request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));

    DateTimeOffset now = DateTimeOffset.UtcNow;
    DateTimeOffset notBefore = now.AddMinutes(-5) > ca.NotBefore ? now.AddMinutes(-5) : new DateTimeOffset(ca.NotBefore);
    DateTimeOffset notAfter = now.AddDays(365) < ca.NotAfter ? now.AddDays(365) : new DateTimeOffset(ca.NotAfter);
    byte[] serial = RandomNumberGenerator.GetBytes(16);
    serial[0] &= 0x7F;

    using X509Certificate2 certificate = request.Create(ca, notBefore, notAfter, serial);
    return certificate.CopyWithPrivateKey(key);
}

// stubs/ca beside this project's folder, wherever it was built from.
static string DefaultCaDir([CallerFilePath] string sourceFile = "") =>
    Path.Combine(Path.GetDirectoryName(sourceFile), "..", "ca");
