/*
 * Tests of SshScpSession against the SSH test server. One test round-trips binary and text files
 * through a fresh remote folder; the other checks the errors for a missing folder and for calls
 * made before Connect.
 */
using SmartTerminal.Models;
using Xunit;

namespace SmartTerminal.Tests;

public sealed class ScpTests
{
    [Fact]
    public void Upload_list_and_download_give_back_the_same_bytes_and_text()
    {
        using var session = new SshScpSession();
        session.Connect(TestEnvironment.SshProfile());
        // A new GUID in the folder name keeps runs apart. The folders are made directly with
        // SSH.NET's SftpClient.
        var folder = $"/tmp/smartterminal-scp-{Guid.NewGuid():N}";
        using (var client = new Renci.SshNet.SftpClient(SshConnectionFactory.CreateConnectionInfo(TestEnvironment.SshProfile(), null)))
        {
            client.Connect();
            client.CreateDirectory(folder);
            client.CreateDirectory(folder + "/sub");
        }

        // 70,000 bytes that wrap through every value; for example, i = 9 gives 279 mod 256 = 23.
        // The size label expected below is 70,000 / 1024 ≈ 68.4 KB.
        var bytes = Enumerable.Range(0, 70_000).Select(i => (byte)(i * 31)).ToArray();
        var local = Path.GetTempFileName();
        File.WriteAllBytes(local, bytes);
        session.UploadLocalFile(local, folder + "/data.bin");
        // The text holds a non-ASCII dash, so the exact text read back checks the encoding both
        // ways.
        session.UploadTextFile(folder + "/notes.txt", "line one\nzwei – drei\n");

        var items = session.ListDirectory(folder);
        // Directories are listed before files, and no "." or ".." entries appear.
        Assert.Equal(["sub", "data.bin", "notes.txt"], items.Select(x => x.Name));
        Assert.True(items[0].IsDirectory);
        Assert.Equal("68.4 KB", items[1].SizeLabel);
        Assert.Equal(folder + "/data.bin", items[1].FullPath);

        var back = Path.GetTempFileName();
        session.DownloadToLocalFile(folder + "/data.bin", back);
        Assert.Equal(bytes, File.ReadAllBytes(back));
        Assert.Equal("line one\nzwei – drei\n", session.DownloadTextFile(folder + "/notes.txt"));
    }

    [Fact]
    public void Listing_a_missing_folder_throws_and_unconnected_calls_are_refused()
    {
        using var session = new SshScpSession();
        // Listing before Connect throws InvalidOperationException, while a missing folder may
        // throw any exception type.
        Assert.Throws<InvalidOperationException>(() => session.ListDirectory("/"));
        session.Connect(TestEnvironment.SshProfile());
        Assert.ThrowsAny<Exception>(() => session.ListDirectory("/no/such/folder"));
        session.Disconnect();
        // IsConnected is expected to be false after Disconnect.
        Assert.False(session.IsConnected);
    }
}
