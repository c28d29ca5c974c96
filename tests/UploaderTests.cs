/*
 * Runs the uploader executable end to end against the local storage emulator: each test writes
 * input files into its own temp directory, runs the uploader under mono with a file name, a
 * container URI plus signature, and a blob name, then checks the exit code and either the uploaded
 * blob text or the result log.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Xunit;

public class UploaderTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets a fresh directory and a randomly
    /// named container.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    readonly CloudBlobContainer container = CloudStorageAccount.DevelopmentStorageAccount.CreateCloudBlobClient().GetContainerReference(Guid.NewGuid().ToString());
    string Log => File.ReadAllText(Path.Combine(dir, @"C:\ClassPolicy\UploadResult.log"));

    string Sas(SharedAccessBlobPermissions permissions)
    {
        container.CreateIfNotExists();
        // The signature is a query string, so appending it to the container URI gives a URI
        // carrying the requested permissions for one hour.
        return container.Uri + container.GetSharedAccessSignature(new SharedAccessBlobPolicy { Permissions = permissions, SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddHours(1) });
    }

    int Run(string file, string uri, string blob)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uploader.exe");
        // The working directory is set so relative file names resolve inside dir.
        var p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {file} \"{uri}\" {blob}") { WorkingDirectory = dir, UseShellExecute = false });
        p.WaitForExit();
        return p.ExitCode;
    }

    [Fact]
    public void UploadsEachFileToItsBlob()
    {
        var sas = Sas(SharedAccessBlobPermissions.Write);
        foreach (var name in new[] { "a.txt", "b.txt" })
        {
            File.WriteAllText(Path.Combine(dir, name), "content of " + name);
            Assert.Equal(1, Run(name, sas, "dest/" + name));
            Assert.Equal("content of " + name, container.GetBlockBlobReference("dest/" + name).DownloadText());
        }
    }

    [Fact]
    public void AccessFailureIsRetriedThenLoggedWithoutToken()
    {
        // Read-only permission makes the upload refused, so the failure path runs.
        var sas = Sas(SharedAccessBlobPermissions.Read);
        File.WriteAllText(Path.Combine(dir, "a.txt"), "x");
        Assert.Equal(0, Run("a.txt", sas, "a.txt"));
        Assert.Contains(": max failed to upload a.txt " + container.Uri + " a.txt", Log);
        Assert.DoesNotContain("sig=", Log);
    }

    [Fact]
    public void OtherFailureIsLoggedOnceWithoutToken()
    {
        File.WriteAllText(Path.Combine(dir, "a.txt"), "x");
        // The token follows "?", and the log must keep only the part before it.
        Assert.Equal(0, Run("a.txt", "not a uri?sig=secret", "a.txt"));
        Assert.Contains(": Failed to upload a.txt not a uri a.txt exception=System.UriFormatException", Log);
        Assert.DoesNotContain("secret", Log);
    }
}
