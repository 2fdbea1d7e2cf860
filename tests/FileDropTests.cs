/*
 * Tests FileDropTransfer.Run and Summary: copies that rename on a name clash, blank selections
 * that do nothing, and moves or copies that fail without touching the source.
 */
using System.IO;
using CompanionDock;
using Xunit;

public class FileDropTests
{
    [Fact]
    public void CopiesTwoFilesAndRenamesOnClash()
    {
        var from = Directory.CreateTempSubdirectory("drop-src-").FullName;
        var to = Directory.CreateTempSubdirectory("drop-dst-").FullName;
        string a = Path.Combine(from, "a.txt"), b = Path.Combine(from, "b.txt");
        File.WriteAllText(a, "A");
        File.WriteAllText(b, "B");
        File.WriteAllText(Path.Combine(to, "a.txt"), "old");

        // The third path is a.txt with a trailing separator; only two results come back, so it
        // isn't copied a second time.
        var results = FileDropTransfer.Run([a, b, a + Path.DirectorySeparatorChar], to, FileDropOperation.Copy);

        // a.txt already exists in the target, so the copy is named "a 2.txt".
        Assert.Equal([Path.Combine(to, "a 2.txt"), Path.Combine(to, "b.txt")], results.Select(r => r.Destination));
        Assert.Equal("A", File.ReadAllText(Path.Combine(to, "a 2.txt")));
        Assert.True(File.Exists(a));
        Assert.Equal("Copied 2 items.", FileDropTransfer.Summary(FileDropOperation.Copy, results));
    }

    [Fact]
    public void EmptySelectionDoesNothing()
    {
        var to = Directory.CreateTempSubdirectory("drop-dst-").FullName;
        var results = FileDropTransfer.Run(["", "  "], to, FileDropOperation.Move);
        Assert.Empty(results);
        Assert.Empty(Directory.EnumerateFileSystemEntries(to));
    }

    [Fact]
    public void RefusedMovesLeaveTheSourceInPlace()
    {
        var from = Directory.CreateTempSubdirectory("drop-src-").FullName;
        string file = Path.Combine(from, "a.txt"), folder = Directory.CreateDirectory(Path.Combine(from, "box")).FullName;
        File.WriteAllText(file, "A");

        // Moving into the folder the items already sit in fails for each one, including the path
        // that doesn't exist.
        var results = FileDropTransfer.Run([file, folder, Path.Combine(from, "gone.txt")], from, FileDropOperation.Move);
        Assert.All(results, r => Assert.False(r.Succeeded));
        Assert.Equal(["a.txt", "box"], Directory.EnumerateFileSystemEntries(from).Select(Path.GetFileName).Order());
        Assert.StartsWith("Moved 0 of 3.", FileDropTransfer.Summary(FileDropOperation.Move, results));
        // A folder can't be copied into itself.
        Assert.False(FileDropTransfer.Run([folder], folder, FileDropOperation.Copy)[0].Succeeded);
    }
}
