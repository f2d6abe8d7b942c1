/*
 * Downloads the APK fully into memory and writes it to a fixed file name in the cache directory,
 * returning that path. Each call overwrites the file left by the previous download.
 */
using System.Threading.Tasks;

namespace DralaRel.Platforms.Android.Services
{
    using System.IO;
    using System.Net.Http;
    using System.Threading.Tasks;

    public class ApkUpdateService
    {
        public async Task<string> DownloadApkAsync(string apkUrl)
        {
            using var client = new HttpClient();
            byte[] apkBytes = await client.GetByteArrayAsync(apkUrl);
            string fileName = "Obvilio.apk";
            string filePath = Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, fileName);
            File.WriteAllBytes(filePath, apkBytes);

            return filePath;
        }
    }
}
