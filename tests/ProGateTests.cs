using System.IO;
using EvviVia;
using Xunit;

// The licence gate in front of the Pro programs: every way in that is not a real licence or lease
// is refused, and the refusal is logged for the operator.
public class ProGateTests
{
    static string Why(string dir) { LicenseResult r = ProGate.Evaluate(dir); Assert.False(ProGate.Allows(r)); return ProGate.WhyNot(r); }

    [Fact]
    public void NoLicenceFileIsLockedAndLogged()
    {
        string dir = Run.TempDir();
        Assert.Equal("no data folder was given", Why(""));
        Assert.Equal("no licence file", Why(dir));
        Assert.False(ProGate.Pass(dir, "SlyTest"));
        Assert.Contains("gate: SlyTest not started, no licence file", File.ReadAllText(Path.Combine(dir, "logs", "pro.log")));
        Assert.Equal(dir, ProGate.DataArg(new[] { "x", "--data", dir, "--data", "y" }));
        Assert.Null(ProGate.DataArg(new[] { "--data" }));
    }

    [Theory]
    [InlineData("SlyPilot licence\nproduct: SlyPilot\n", "not a SlyPilot licence (no signature)")]
    [InlineData("Some licence\nsignature: AAAA\n", "not a SlyPilot licence")]
    [InlineData("SlyPilot licence\nbroken\nsignature: AAAA\n", "a line of the licence cannot be read")]
    [InlineData("SlyPilot licence\nid: 1\nid: 2\nsignature: AAAA\n", "a field appears twice")]
    [InlineData("SlyPilot licence\nproduct: SlyPilot\nedition: pro\nid: 1\nlicensee: me\nsignature: AAAA\nmore\n", "not a SlyPilot licence (text after the signature)")]
    [InlineData("SlyPilot licence\r\nproduct: SlyPilot\r\nedition: pro\r\nid: 1\r\nlicensee: me\r\n\r\nsignature: UlJSUlJSUlJSUlJSUlJSUlJSUlJSUlJSUlJSUlJSUlJSUlJSUlJSUlJSUlJSUlJSUlJSUlJSUlJSUlJSUg==\r\n", "the signature does not match: the file was changed, damaged or is not from us")]
    public void UnsignedOrDamagedLicencesAreRefused(string text, string why)
    {
        string dir = Run.TempDir();
        File.WriteAllText(ProGate.LicencePath(dir), text);
        Assert.Equal(why, Why(dir));
    }

    [Theory]
    [InlineData("not json", "the lease is not readable")]
    [InlineData("{\"lease\":{\"alg\":\"RSA\"}}", "the lease is not signed the way the licence server signs")]
    [InlineData("{\"data\":{\"lease\":{\"alg\":\"Ed25519\",\"publicKey\":\"00ff\",\"payload\":{\"licence\":\"L\"},\"signature\":\"00\"}}}", "the lease was not signed by the SlyPilot licence server")]
    [InlineData("{\"alg\":\"Ed25519\",\"publicKey\":\"" + Lease.ProductionPublicKeyHex + "\"}", "the lease holds nothing")]
    [InlineData("{\"alg\":\"Ed25519\",\"publicKey\":\"" + Lease.ProductionPublicKeyHex + "\",\"payload\":{\"licence\":\"L\",\"leaseExpiresAt\":\"2999-01-01\"},\"signature\":\"" +
        "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff\"}",
        "the lease signature does not match: it was changed or damaged")]
    public void LeasesThatAreNotTheServersAreRefused(string lease, string why)
    {
        string dir = Run.TempDir();
        File.WriteAllText(Lease.LeasePath(dir), lease);
        Assert.Equal(why, Why(dir));
        // A licence file beside a refused lease has the last word.
        File.WriteAllText(ProGate.LicencePath(dir), "nothing");
        Assert.Equal("not a SlyPilot licence (no signature)", Why(dir));
    }
}
