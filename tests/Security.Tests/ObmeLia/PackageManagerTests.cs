/*
 * Checks how the apt and rpm services turn command output into a package version or an owning
 * package name. The fake process service answers one exact command string, so the quoting of each
 * command is part of what is tested. Every failed query must yield null rather than throw.
 */
using ObmeLia.Utilities.Services.Package;
using Xunit;

namespace Security.Tests.ObmeLia;

public class PackageManagerTests
{
    /// <summary>
    /// Shared failure handed to the fake as the command's error; its message is never checked.
    /// </summary>
    private static readonly InvalidOperationException NotInstalled = new("exit 1");

    /// <summary>
    /// The version is the leading digits-and-dots part of the upstream version: 2.36-9+deb12u4
    /// gives 2.36, and the epoch 1: in 1:2.36-9 is dropped first. beta-2 has no leading number and
    /// is returned whole. A status with no Version line gives an empty string, not null.
    /// </summary>
    [Theory]
    [InlineData("Package: libc6\nStatus: install ok installed\nVersion: 2.36-9+deb12u4\nDepends: libgcc-s1\n", "2.36")]
    [InlineData("Package: libc6\nVersion: 1:2.36-9\n", "2.36")]
    [InlineData("Package: weird\nVersion: beta-2\n", "beta-2")]
    [InlineData("Package: virtual\nStatus: install ok installed\n", "")]
    public void AptVersionIsTheLeadingNumericPart(string dpkgStatus, string expected)
    {
        var apt = new AptPackageManagerService(new FakeProcessService("dpkg -s libc6", dpkgStatus));

        Assert.Equal(expected, apt.GetVersionFromPackage("libc6"));
    }

    /// <summary>
    /// libc6:amd64: gives libc6 by cutting at the first colon, while a dpkg diversion line yields
    /// no package at all.
    /// </summary>
    [Theory]
    [InlineData("libc6:amd64: /usr/lib/x86_64-linux-gnu/libc.so.6\n", "libc6")]
    [InlineData("diversion by dash from: /bin/sh\n", null)]
    public void AptPackageIsTheNameBeforeTheFirstColon(string dpkgSearch, string expected)
    {
        // dpkg -S receives a quoted path, whereas dpkg -s receives the bare package name.
        var apt = new AptPackageManagerService(new FakeProcessService("dpkg -S \"/usr/bin/x\"", dpkgSearch));

        Assert.Equal(expected, apt.GetPackageFromPackageFile("/usr/bin/x"));
    }

    /// <summary>
    /// Only the value of the Version line counts, with the padding after the colon removed. Without
    /// that line rpm gives null, where apt gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("Name        : bash\nVersion     : 5.2.15\nRelease     : 5.fc39\n", "5.2.15")]
    [InlineData("Name        : tool\nRelease     : 1\n", null)]
    public void RpmVersionComesFromTheVersionLine(string rpmInfo, string expected)
    {
        var rpm = new RpmPackageManagerService(new FakeProcessService("rpm -qi \"bash\"", rpmInfo));

        Assert.Equal(expected, rpm.GetVersionFromPackage("bash"));
    }

    [Fact]
    public void RpmPackageIsTheTrimmedOutput()
    {
        // The whole rpm output, the full name with release and architecture, is the answer once
        // its trailing newline is trimmed.
        var rpm = new RpmPackageManagerService(new FakeProcessService("rpm -q --whatprovides \"/usr/bin/bash\"", "bash-5.2.15-5.fc39.x86_64\n"));

        Assert.Equal("bash-5.2.15-5.fc39.x86_64", rpm.GetPackageFromPackageFile("/usr/bin/bash"));
    }

    [Fact]
    public void FailedQueriesGiveNull()
    {
        Assert.Null(new AptPackageManagerService(new FakeProcessService("dpkg -s x", null, NotInstalled)).GetVersionFromPackage("x"));
        Assert.Null(new AptPackageManagerService(new FakeProcessService("dpkg -S \"/x\"", null, NotInstalled)).GetPackageFromPackageFile("/x"));
        Assert.Null(new RpmPackageManagerService(new FakeProcessService("rpm -qi \"x\"", null, NotInstalled)).GetVersionFromPackage("x"));
        Assert.Null(new RpmPackageManagerService(new FakeProcessService("rpm -q --whatprovides \"/x\"", null, NotInstalled)).GetPackageFromPackageFile("/x"));
    }
}
