using System.Text;
using ObtaRen.Core.Validation;
using Xunit;

namespace ObtaRen.Tests.Core;

/// <summary>The IQ report written at first start: file manifest and PDF certificate.</summary>
public class IqReportTests
{
    [Fact]
    public void Manifest_hashes_every_file_below_the_install_folder_in_path_order()
    {
        string dir = Directory.CreateTempSubdirectory("iq-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "sub", "a.dll"), "");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "abc");

            // Entry paths are relative with '/' separators and sorted by path, so "b.txt" comes
            // before "sub/a.dll". WriteAllText writes UTF-8 without a BOM, so "abc" is 3 bytes.
            var manifest = IqManifestScanner.Scan(dir);

            // SHA-256 test vectors of FIPS 180-2 ("abc") and of the empty message.
            Assert.Equal(
                [
                    new IqFileEntry("b.txt", 3, "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD"),
                    new IqFileEntry("sub/a.dll", 0, "E3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855"),
                ],
                manifest);
            // A folder that does not exist gives an empty manifest instead of throwing.
            Assert.Empty(IqManifestScanner.Scan(Path.Combine(dir, "missing")));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void Certificate_with_a_failed_requirement_is_a_pdf_and_does_not_pass()
    {
        var data = new IqReportData
        {
            AppVersion = "1.0.0",
            BuildDate = "n/a",
            InstallDirectory = "/opt/obtaren",
            ExecutableHash = "n/a",
            Manifest = [new IqFileEntry("ObtaRen.Core.dll", 3, "BA7816BF")],
            Requirements =
            [
                new IqRequirementCheck("Bildschirmauflösung", "≥ 1280 × 720", "1024 × 768", false),
                new IqRequirementCheck(".NET-Runtime", "9.0 oder neuer", "10.0.0", true),
            ],
            Timestamp = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero),
            Hostname = "host",
            UserName = "user",
        };

        // One failed requirement check is enough to fail the whole certificate.
        Assert.False(data.Passed);
        byte[] pdf = IqReportBuilder.ToPdf(data);
        // The failing report is still written as a PDF.
        Assert.Equal("%PDF-", Encoding.ASCII.GetString(pdf, 0, 5));
    }
}
