/*
 * Covers three Aperture.Core services that act on disk or process state. The first is the MCP
 * audit log and diagnostic log files. The second is SessionClaim's rule for when a second plug-in
 * copy stands down. The third is PackageVersionCleanupRunner's removal of older package version
 * folders. Each test checks only outward results: file contents, return values and which
 * directories remain.
 */
using Aperture.Core;
using Xunit;

namespace Aperture.Tests;

public class CoreTests
{
    [Fact]
    public void AuditLogAndDiagLogWriteTheirFiles()
    {
        // A 500-character parameter must be cut, so the last audit line stays under 400 characters
        // while still naming the tool as JSON.
        McpAuditLog.Log("get_solver_status", new Dictionary<string, object> { ["q"] = new string('x', 500) }, 12, true, null);
        var line = File.ReadLines(McpAuditLog.AuditFilePath).Last();
        Assert.Contains("\"tool\":\"get_solver_status\"", line);
        Assert.True(line.Length < 400, "long parameters are cut");

        DiagLog.Warn("core test warning");
        // The Warn line is written with its level padded, while this Info line carrying the
        // [NodeGraph] prefix must not appear in the file.
        DiagLog.Info("[NodeGraph] dropped info line");
        var log = File.ReadAllText(DiagLog.FilePath);
        Assert.Contains("WARN  core test warning", log);
        Assert.DoesNotContain("dropped info line", log);
    }

    [Fact]
    public void SecondCopyOutsideTheClaimedRootStandsDown()
    {
        var root = Path.Combine(TestEnv.Home, "packages", "aperture", "2.0.0");
        try
        {
            // With no root variable set, the copy stays. Once the variable names root, a copy
            // inside that root still stays, while one elsewhere stands down with a reason naming
            // the root.
            Assert.False(SessionClaim.StandsDown(Path.Combine(root, "Aperture.rhp"), out _));
            Environment.SetEnvironmentVariable(SessionClaim.RootVariable, root);
            Assert.False(SessionClaim.StandsDown(Path.Combine(root, "Aperture.rhp"), out _));
            Assert.True(SessionClaim.StandsDown(Path.Combine(TestEnv.Home, "other", "Aperture.rhp"), out var reason));
            Assert.Contains(root, reason);
        }
        finally { Environment.SetEnvironmentVariable(SessionClaim.RootVariable, null); }
    }

    [Fact]
    public void CleanupRetiresSupersededVersionAndKeepsLockedOne()
    {
        var package = Path.Combine(TestEnv.NewDir(), "packages", "8.0", "aperture");
        // Creates a version folder holding a dll and sets its creation and write times, so the
        // four versions are one day apart in age.
        string Version(string v, DateTime created)
        {
            var d = Directory.CreateDirectory(Path.Combine(package, v)).FullName;
            File.WriteAllText(Path.Combine(d, "Aperture.dll"), v);
            Directory.SetCreationTimeUtc(d, created);
            Directory.SetLastWriteTimeUtc(d, created);
            return d;
        }
        var old = Version("1.0.0", DateTime.UtcNow.AddDays(-3));
        var locked = Version("1.1.0", DateTime.UtcNow.AddDays(-2));
        var running = Version("1.2.0", DateTime.UtcNow.AddDays(-1));
        var newer = Version("1.3.0", DateTime.UtcNow);

        // The open read handle on 1.1.0's dll, shared for reading only, blocks deleting that
        // folder. With 1.2.0 as the running version, only 1.0.0 is removed and Run returns 1;
        // 1.3.0 is newer than the running copy and is also kept.
        using (new FileStream(Path.Combine(locked, "Aperture.dll"), FileMode.Open, FileAccess.Read, FileShare.Read))
            Assert.Equal(1, PackageVersionCleanupRunner.Run(running));

        Assert.False(Directory.Exists(old));
        Assert.True(Directory.Exists(locked));
        Assert.True(Directory.Exists(running));
        Assert.True(Directory.Exists(newer));
        // A path outside any packages layout removes nothing and returns 0.
        Assert.Equal(0, PackageVersionCleanupRunner.Run(Path.Combine(TestEnv.Home, "not-a-package")));
    }
}
