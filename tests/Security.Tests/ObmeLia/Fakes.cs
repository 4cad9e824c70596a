/*
 * Test doubles for the ObmeLia service interfaces: each answers only the calls a test sets up and
 * throws NotSupportedException for the rest, so code under test that calls an unexpected member
 * fails the test. FakeProcessService is a FakeProcessTable with a single command, and FakeRequest
 * and FakeResponse stand in for the HTTP wrappers. The hashing and local-data fakes let tests
 * choose hash values and inspect saved data.
 */
using System.Collections.Specialized;
using System.Net;
using System.Text;
using ObmeLia.Extensions;
using ObmeLia.Health;
using ObmeLia.Utilities.Services;
using Xunit;

namespace Security.Tests.ObmeLia;

/// <summary>
/// Answers the one command line a test expects with the given output (or exit code, as text),
/// or throws the given error. Any other command line fails the test.
/// </summary>
internal sealed class FakeProcessService(string commandLine, string output, Exception error = null)
    : FakeProcessTable(new() { [commandLine] = (object)error ?? output });

/// <summary>Serves the lines of one file.</summary>
internal sealed class FakeFilesystemService(string path, params string[] lines) : IFilesystemService
{
    /// <summary>
    /// Any other path throws FileNotFoundException, so the code under test sees a missing file
    /// rather than empty content.
    /// </summary>
    public string[] ReadAllLines(string p) => p == path ? lines : throw new FileNotFoundException(p);

    public byte[] ReadAllBytes(string p) => throw new NotSupportedException();
    public void WriteAllBytes(string p, byte[] bytes, UnixFileMode mode) => throw new NotSupportedException();
    public bool FileExists(string p) => throw new NotSupportedException();
    public void DeleteFile(string p) => throw new NotSupportedException();
    public DirectoryInfo CreateDirectory(string p, UnixFileMode mode) => throw new NotSupportedException();
    public IEnumerable<IDirectoryInfo> GetDirectories(string p) => throw new NotSupportedException();
    public IEnumerable<IFileInfo> GetFiles(string p) => throw new NotSupportedException();
}

internal sealed class FakeRequest : IHttpListenerRequest
{
    public NameValueCollection Headers { get; } = new();

    /// <summary>
    /// Everything but Headers is null, so this fake suits only code that reads headers.
    /// </summary>
    public Uri Url => null;
    public NameValueCollection QueryString => null;
    public IPEndPoint RemoteEndPoint => null;
    public IPEndPoint LocalEndPoint => null;
    public string ContentType => null;
    public Encoding ContentEncoding => null;
    public Stream InputStream => null;
}

internal sealed class FakeResponse : IHttpListenerResponse
{
    public int StatusCode { get; set; }
    /// <summary>
    /// Starts empty; WebHeaderCollection gives null for a header never set, which the tests assert
    /// on.
    /// </summary>
    public WebHeaderCollection Headers { get; set; } = new();
}

/// <summary>Gives each hashed text the 32-bit value that the function picks, so tests choose which network wins.</summary>
internal sealed class FakeHashingService(Func<string, uint> value) : IHashingService
{
    /// <summary>
    /// Returns the four bytes of the chosen uint, not a 32-byte digest; on a little-endian machine
    /// a value of 1 gives 01 00 00 00. The input is decoded as UTF-8 before the function sees it.
    /// </summary>
    public byte[] ComputeSha256Hash(byte[] input) => BitConverter.GetBytes(value(Encoding.UTF8.GetString(input)));
    public byte[] ComputeSha256Hash(Stream stream) => throw new NotSupportedException();
}

/// <summary>
/// Answers the command lines it knows (an Exception answer is thrown) and maps socket inodes to the
/// pids holding them; any other command line fails the test.
/// </summary>
internal class FakeProcessTable(Dictionary<string, object> commands, Dictionary<ulong, int> socketOwners = null) : IProcessService
{
    public string RunCommandGetOutput(string command, string arguments = "", bool throwOnError = false)
    {
        // The lookup key is the command, a space, then the arguments, so a command with no
        // arguments is looked up with a trailing space. throwOnError is ignored; a stored
        // Exception is thrown instead.
        Assert.True(commands.TryGetValue($"{command} {arguments}", out var answer), $"unexpected command {command} {arguments}");
        return answer is Exception error ? throw error : (string)answer;
    }

    /// <summary>
    /// The exit code is the stored text parsed as an integer, so 252 gives 252 and non-numeric text
    /// throws FormatException.
    /// </summary>
    public int RunCommandGetExitCode(string command, string arguments = "") => int.Parse(RunCommandGetOutput(command, arguments));

    /// <summary>
    /// An inode missing from socketOwners gives null.
    /// </summary>
    public int? GetProcessIdFromSocketInode(ulong inode, IFilesystemService filesystemService = null) =>
        socketOwners.TryGetValue(inode, out var pid) ? pid : null;
    /// <summary>
    /// Any id is accepted; the returned process answers only Id.
    /// </summary>
    public IProcess GetProcessById(int processId) => new FakeProcess(processId);

    public string GetAssemblyName() => throw new NotSupportedException();
    public string GetExecutableDirectory() => throw new NotSupportedException();
    public string GetExecutableFileName() => throw new NotSupportedException();
    public string GetExecutablePath() => throw new NotSupportedException();
    public bool IsAdministrator() => throw new NotSupportedException();
    public bool IsRunning(string processName) => throw new NotSupportedException();
    public void StartProcessViaControlPanel(string controlPanelProcess) => throw new NotSupportedException();
    public void StartUriProcess(string uri) => throw new NotSupportedException();
    public string GetProcessNameFromPid(int pid) => throw new NotSupportedException();
    public string GetServiceNameFromPid(int pid) => throw new NotSupportedException();
    public string GetFileVersionFromProcess(IProcess process) => throw new NotSupportedException();
    public void RunCommandWithAdminElevation(string command, string arguments = "") => throw new NotSupportedException();
    public void OpenWebpageUsingUrl(string url) => throw new NotSupportedException();
    public string GetProcessUsingPort(int portNumber) => throw new NotSupportedException();
    public string GetFilePathFromProcess(IProcess process) => throw new NotSupportedException();
    public string GetFilePathFromProcessId(int processId) => throw new NotSupportedException();
}

internal sealed class FakeProcess(int id) : IProcess
{
    public int Id => id;

    public string ProcessName => throw new NotSupportedException();
    public IntPtr Handle => throw new NotSupportedException();
    public string ProcessOwner => throw new NotSupportedException();
    public string GetMainModuleFileName() => throw new NotSupportedException();
}

/// <summary>Keeps each user's local data in memory.</summary>
internal sealed class FakeLocalDataService : ILocalDataService
{
    public Dictionary<string, ILocalData> Data { get; } = new();

    /// <summary>
    /// An unknown user gives null, and saving replaces any earlier entry for that user.
    /// </summary>
    public ILocalData GetLocalData(string userName) => Data.GetValueOrDefault(userName);
    public void SaveLocalData(string userName, ILocalData localData) => Data[userName] = localData;
}
