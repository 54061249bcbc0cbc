/*
 * Downloads a pinned media player archive, checks its SHA-256, extracts the player executable and
 * its DLLs into a versioned folder under the app data directory, and records a manifest of
 * per-file hashes. Install is the only method that writes that folder. Installed only reads it and
 * rechecks the manifest. The manifest is written as the last step of Install, so Installed can be
 * true only after a full run has finished.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;

namespace Pelnoren.Desktop;

public static class MpvRuntime
{
    public const string Version = "0.41.0";
    public const string Url=$"https://github.com/mpv-player/mpv/releases/download/v{Version}/mpv-v{Version}-x86_64-w64-mingw32.zip";
    public const string Sha256="a49811c0752c108b8260636f9c6f6fcb97406641c98b30f1e7b500dfb20177de";
    public static string Executable=>Path.Combine(App.DataDirectory,"Player",Version,"mpv.exe");
    /// <summary>
    /// True only when the manifest beside the executable lists mpv.exe and every listed name is a
    /// bare file name that exists and hashes to its stored uppercase hex. A missing or malformed
    /// manifest gives false.
    /// </summary>
    public static bool Installed{get{try{var manifest=JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(Executable+".sha256"));return manifest!=null&&manifest.ContainsKey("mpv.exe")&&manifest.All(pair=>Path.GetFileName(pair.Key)==pair.Key&&File.Exists(Path.Combine(Path.GetDirectoryName(Executable)!,pair.Key))&&pair.Value==Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Executable)!,pair.Key)))));}catch(IOException){return false;}catch(JsonException){return false;}}}
    public static async Task Install(Action<string> progress, CancellationToken ct)
    {
        var folder=Path.GetDirectoryName(Executable)!;Directory.CreateDirectory(folder);
        // The random name keeps separate or leftover downloads from clashing.
        var archive=Path.Combine(folder,"download-"+Guid.NewGuid().ToString("N")+".zip");
        try
        {
            using var client=new HttpClient{Timeout=TimeSpan.FromMinutes(5)};
            using var response=await client.GetAsync(Url,HttpCompletionOption.ResponseHeadersRead,ct);response.EnsureSuccessStatusCode();
            await using(var output=File.Create(archive))await using(var input=await response.Content.ReadAsStreamAsync(ct))
            {
                var buffer=new byte[65536];long total=0;int read;
                // The 100 MiB cap counts bytes actually read, so it does not depend on any length
                // the server sends. Progress is shown in mebibytes, so 5242880 bytes reads as 5.0
                // MB.
                while((read=await input.ReadAsync(buffer,ct))>0){total+=read;if(total>100*1024*1024)throw new InvalidDataException("Player download was too large.");await output.WriteAsync(buffer.AsMemory(0,read),ct);progress($"Downloading verified player · {total/1048576.0:0.0} MB");}
            }
            // The hash is checked before the file is opened as a zip. The constant is lowercase,
            // which is why ToLowerInvariant is applied.
            await using(var downloaded=File.OpenRead(archive))if(Convert.ToHexString(await SHA256.HashDataAsync(downloaded,ct)).ToLowerInvariant()!=Sha256)throw new InvalidDataException("Player verification failed. Nothing was installed.");
            using var zip=ZipFile.OpenRead(archive);
            // The outer archive must hold exactly one nested .zip. If it holds more than one,
            // SingleOrDefault throws.
            var runtime=zip.Entries.SingleOrDefault(e=>e.FullName.EndsWith(".zip",StringComparison.OrdinalIgnoreCase))??throw new InvalidDataException("Player archive format changed.");
            if(runtime.Length>100*1024*1024)throw new InvalidDataException("Player archive was too large.");
            using var mpvBytes=new MemoryStream();
            await using(var input=runtime.Open()){await input.CopyToAsync(mpvBytes,ct);}
            mpvBytes.Position=0;using var mpvZip=new ZipArchive(mpvBytes);
            // Only bare top-level names are taken, so the Path.Combine below stays inside the
            // folder.
            var entries=mpvZip.Entries.Where(e=>Path.GetFileName(e.FullName)==e.FullName&&(e.FullName=="mpv.exe"||e.FullName.EndsWith(".dll",StringComparison.OrdinalIgnoreCase))).ToArray();
            if(!entries.Any(e=>e.FullName=="mpv.exe")||entries.Sum(e=>e.Length)>300L*1024*1024)throw new InvalidDataException("Player archive format changed.");
            var checks=new Dictionary<string,string>();
            foreach(var entry in entries)
            {
                var target=Path.Combine(folder,entry.FullName);var temp=target+".tmp";
                try
                {
                    await using(var output=File.Create(temp))await using(var input=entry.Open())await input.CopyToAsync(output,ct);
                    // Each file lands through a temp copy and a replacing move, then is hashed
                    // from disk for the manifest.
                    ct.ThrowIfCancellationRequested();File.Move(temp,target,true);checks[entry.FullName]=Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(target,ct)));
                }
                finally{if(File.Exists(temp))File.Delete(temp);}
            }
            // This is written after every file is in place, so an interrupted first install leaves
            // no manifest and Installed stays false.
            await File.WriteAllTextAsync(Executable+".sha256",JsonSerializer.Serialize(checks),ct);
        }finally{if(File.Exists(archive))File.Delete(archive);if(File.Exists(Executable+".tmp"))File.Delete(Executable+".tmp");}
    }
}
