/*
 * Tests the save stores and the virtual file system. The file store keeps data on disk, so a
 * second instance on the same directory sees what the first one wrote. The memory store copies
 * bytes on the way in and on the way out. The virtual file system resolves reads through mounted
 * sources, where a later mount wins, and it rejects any path that could leave its root.
 */
using System.Text;
using Lornera.Engine.Platform;

namespace Lornera.Tests.Platform;

public class StorageTests
{
    [Fact]
    public void FileSaveStorePersistsAcrossInstances()
    {
        // A unique temporary directory keeps runs apart, and the finally block deletes it even
        // when an assert fails.
        string dir = Path.Combine(Path.GetTempPath(), "lornera-saves-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new FileSaveStore(dir);
            // A key that contains a slash, a space and non-ASCII letters still reads back and is
            // listed exactly as written.
            store.WriteString("slot/1 ünïcode", "level=3");
            store.Write("other", new byte[] { 1, 2 });
            // Delete returns true for a key that exists, and the reopened store no longer finds
            // it.
            Assert.True(store.Delete("other"));

            var reopened = new FileSaveStore(dir);
            Assert.Equal("level=3", reopened.ReadString("slot/1 ünïcode"));
            Assert.Equal(new[] { "slot/1 ünïcode" }, reopened.Keys);
            Assert.False(reopened.TryRead("other", out _));
            // A key of 181 characters throws instead of being stored.
            Assert.Throws<ArgumentOutOfRangeException>(() => reopened.Write(new string('k', 181), []));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void MemorySaveStoreKeepsItsOwnCopies()
    {
        var store = new MemorySaveStore();
        byte[] data = { 1, 2, 3 };
        store.Write("k", data);
        // Changing the caller's array after Write does not change the stored bytes.
        data[0] = 9;
        Assert.True(store.TryRead("k", out byte[] read));
        Assert.Equal(1, read[0]);
        // Changing the returned array does not affect the next read, so each read gets its own
        // copy.
        read[1] = 9;
        Assert.True(store.TryRead("k", out read));
        Assert.Equal(2, read[1]);
    }

    [Fact]
    public void VirtualFileSystemMountsReadsAndLists()
    {
        // Both sources are mounted at data, and the second one also supplies a.txt.
        var vfs = new VirtualFileSystem()
            .Mount("data", new MemoryVfsSource().Add("a.txt", Encoding.UTF8.GetBytes("base")).Add("sfx/hit.wav", [1]))
            .Mount("data", new MemoryVfsSource().Add("a.txt", Encoding.UTF8.GetBytes("patch")));

        Assert.Equal("patch", Encoding.UTF8.GetString(vfs.Read("data/a.txt")!));   // later mount wins
        // Backslashes and a leading separator are normalised to the same path.
        Assert.Equal("patch", Encoding.UTF8.GetString(vfs.Read("\\data\\a.txt")!));
        Assert.True(vfs.Exists("data/sfx/hit.wav"));
        Assert.Null(vfs.Read("data/missing"));
        // Listing from the root returns each file once even though a.txt exists in both mounts,
        // sorted by path.
        Assert.Equal(new[] { "data/a.txt", "data/sfx/hit.wav" }, vfs.List(""));
        Assert.Equal(new[] { "data/sfx/hit.wav" }, vfs.List("data/sfx"));
    }

    [Fact]
    public void VfsPathsCannotEscapeTheRoot()
    {
        var vfs = new VirtualFileSystem().Mount("", new MemoryVfsSource().Add("secret", [1]));
        // Each path is refused: parent and dot segments, an empty segment, a drive, a colon, a
        // leading space and a question mark. Read returns null for each one instead of reaching
        // the mounted secret.
        foreach (string path in new[] { "../secret", "a/../secret", "./secret", "a//b", "C:/secret", "secret:x", " secret", "a?b" })
        {
            Assert.False(VfsPath.TryNormalizeRelative(path, false, out _), path);
            Assert.Null(vfs.Read(path));
        }
        Assert.Null(vfs.Read("..\\secret"));
        Assert.False(VfsPath.TryNormalizeRelative("", false, out _));
        // An empty path is valid only when the second argument is true.
        Assert.True(VfsPath.TryNormalizeRelative("", true, out _));
        // A mount point with a parent segment throws, and so does adding an absolute path to a
        // source.
        Assert.Throws<ArgumentException>(() => new VirtualFileSystem().Mount("../up", new MemoryVfsSource()));
        Assert.Throws<ArgumentException>(() => new MemoryVfsSource().Add("/abs", [1]));
    }
}
