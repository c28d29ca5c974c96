/*
 * Uploads one local file to a blob in a storage container addressed by a SAS URI, with the source
 * path, container URI and blob name taken from the command line. An upload is retried up to three
 * times only while the exception text contains "access"; any other failure, or running out of
 * attempts, appends a line to a fixed log file, with the URI's query string stripped.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Uploader
{
    class Program
    {
        private const string uploadResultFile = @"C:\ClassPolicy\UploadResult.log";
        private const int MAX_RETRY_COUNT = 3;
        static void Main(string[] args)
        {
            // The exit code is 1 when UploadBlob returns true and 0 when it returns false; fewer
            // than three arguments throws before any upload starts.
            Environment.Exit(UploadBlob(args[0], args[1], args[2])?1:0);
        }
 
        private static bool UploadBlob(string srcFilePath, string blobSasUri, string destFileName)
        {
            int retryCount = 0;
            // The post-increment lets the body run for retryCount 0, 1 and 2, so there are three
            // attempts.
            while (retryCount++ < MAX_RETRY_COUNT)
            {
                try
                {
                    var blob = new CloudBlobContainer(new Uri(blobSasUri)).GetBlockBlobReference(destFileName);
                    using (var fileStream = File.OpenRead(srcFilePath))
                    {
                        blob.UploadFromStream(fileStream);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // Only exceptions whose full text mentions "access" are retried after a short
                    // pause; all others end the upload at once.
                    if (ex.ToString().Contains("access"))
                    {
                        Thread.Sleep(97);
                        continue;
                    }
                    LogException(DateTime.Now.ToString() + ": Failed to upload " + srcFilePath + " " + MaskSasToken(blobSasUri) + " " + destFileName + " exception=" + ex.ToString() + "\r\n\r\n");
                    return false;
                }
            }
            LogException(DateTime.Now.ToString() + ": max failed to upload " + srcFilePath + " " + MaskSasToken(blobSasUri) + " " + destFileName + "\r\n\r\n");
            return false;
        }

        private static string MaskSasToken(string blobSasUri)
        {
            if (string.IsNullOrEmpty(blobSasUri))
            {
                return blobSasUri;
            }
            // Cutting at the first '?' drops the SAS query, so the token is not written to the
            // log; a URI without '?' is returned whole.
            int queryIndex = blobSasUri.IndexOf('?');
            return queryIndex < 0 ? blobSasUri : blobSasUri.Substring(0, queryIndex);
        }
 
        private static void LogException(string log)
        {
            if (!File.Exists(uploadResultFile))
            {
                File.WriteAllText(uploadResultFile, log);
                return;
            }
            File.AppendAllText(uploadResultFile, log);
        }
    }
}
