/*
 * Tests the file-transfer helpers. SafeName reduces a sender's file name to one harmless segment
 * inside the receiving folder. UniqueDestination picks a free path beside existing files. Further
 * helpers check ids, digests and content types in their exact wire forms.
 */
using ClipboardItda.Core.Bridge;

namespace ClipboardItda.Tests.Core;

public class FileTransferRulesTests
{
    /// <summary>
    /// Only the last segment survives, and both '/' and '\' count as separators. ".." and an empty
    /// name become "file". The characters &lt;, &gt; and ? become '_'. Trailing dots and spaces are
    /// trimmed.
    /// </summary>
    [Theory]
    [InlineData("../../etc/passwd", "passwd")]
    [InlineData(@"..\..\Windows\win.ini", "win.ini")]
    [InlineData("..", "file")]
    [InlineData("", "file")]
    [InlineData("a<b>c?.txt", "a_b_c_.txt")]
    [InlineData("report.pdf. ", "report.pdf")]
    public void SafeName_never_leaves_its_folder(string name, string safe)
    {
        Assert.Equal(safe, FileTransferRules.SafeName(name));
        var folder = Path.Combine(Path.GetTempPath(), "clipboard-itda-rules");
        // Resolving the combined path must leave its parent as the folder itself, so no name can
        // climb out of it.
        Assert.Equal(folder, Path.GetDirectoryName(Path.GetFullPath(Path.Combine(folder, FileTransferRules.SafeName(name)))));
    }

    [Fact]
    public void UniqueDestination_never_names_an_existing_file()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            File.WriteAllText(Path.Combine(folder, "photo.png"), "");
            File.WriteAllText(Path.Combine(folder, "photo (2).png"), "");

            // "photo.png" and "photo (2).png" both exist, so the counter moves on to (3). A name
            // that is free is returned unchanged.
            Assert.Equal(Path.Combine(folder, "photo (3).png"), FileTransferRules.UniqueDestination(folder, "photo.png"));
            Assert.Equal(Path.Combine(folder, "notes.txt"), FileTransferRules.UniqueDestination(folder, "notes.txt"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void Ids_digests_and_types_follow_the_wire_forms()
    {
        Assert.True(FileTransferRules.IsCanonicalId("0f0e0d0c-0b0a-4908-8706-050403020100"));
        // Ids and digests must be lowercase: the uppercase UUID and the uppercase hex are both
        // refused.
        Assert.False(FileTransferRules.IsCanonicalId("0F0E0D0C-0B0A-4908-8706-050403020100"));
        Assert.True(FileTransferRules.IsSha256(new string('0', 64)));
        Assert.False(FileTransferRules.IsSha256(new string('A', 64)));
        // The extension match ignores case. Unknown extensions fall back to
        // application/octet-stream.
        Assert.Equal("image/png", FileTransferRules.MimeFor("a.PNG"));
        Assert.Equal("application/octet-stream", FileTransferRules.MimeFor("archive.unknown"));
    }
}
