/*
 * Verifies a signed channel file against a pinned RSA key, resolves relative paths under a root
 * while refusing escapes and reparse points, and downloads small HTTPS resources. Get caps size,
 * applies a per-read idle timeout and retries transient failures, wrapping the final one in
 * DownloadFailure. DownloadFailure reports the request path only when PublicPath accepts it.
 */
using System.IO;using System.Linq;using System.Net;using System.Net.Http;using System.Net.Http.Json;using System.Security.Cryptography;using System.Text;using System.Text.Json.Nodes;namespace ZENNEVIK.Launcher;
public static class Trust{public static string Hex(byte[] raw)=>Convert.ToHexStringLower(SHA256.HashData(raw));
public static void Verify(byte[] raw,byte[] sidecar,string pem,string keyId){if(raw.Length>65536||sidecar.Length>16384)throw new InvalidDataException("SIGNATURE");
using var rsa=RSA.Create();rsa.ImportFromPem(pem);var o=JsonNode.Parse(sidecar)!.AsObject();
// The key is pinned by comparing the SHA-256 of its SubjectPublicKeyInfo with keyId. The sidecar
// must name the same key_id and carry the hash of the exact raw bytes, and every mismatch raises
// the same SIGNATURE error.
if(rsa.KeySize!=4096||Hex(rsa.ExportSubjectPublicKeyInfo())!=keyId||(int?)o["schema"]!=1||(string?)o["algorithm"]!="rsa-pss-sha256"||(string?)o["key_id"]!=keyId||(string?)o["channel_sha256"]!=Hex(raw))throw new InvalidDataException("SIGNATURE");
// The signature covers a fixed ASCII prefix followed by the raw bytes, so a signature made over
// the bare content does not verify.
var msg=Encoding.ASCII.GetBytes("ZENNEVIK/channel/v1\n").Concat(raw).ToArray();var sig=Convert.FromBase64String((string)o["signature"]!);
if(!rsa.VerifyData(msg,sig,HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw new InvalidDataException("SIGNATURE");
}
/// <summary>
/// Segments are split only on '/', and empty, dot-only and trailing-dot or trailing-space names are
/// refused before any filesystem call.
/// </summary>
public static string Safe(string root,string relative){if(string.IsNullOrEmpty(relative)||relative.Contains('\\')||relative.Contains(':')||relative.StartsWith('/')||relative.Split('/').Any(x=>x is ""or"."or".."||x.EndsWith('.')||x.EndsWith(' ')))throw new InvalidDataException("PATH");
// Appending the separator stops a sibling such as root-other from passing a plain prefix test. The
// comparison ignores case.
var full=Path.GetFullPath(Path.Combine(root,relative));if(!full.StartsWith(Path.GetFullPath(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("PATH");
// Walks from the target up to and including the root, refusing any existing component that is a
// reparse point. Components that do not exist are skipped.
for(var p=full;p.Length>=Path.GetFullPath(root).Length;p=Path.GetDirectoryName(p)!){if(File.Exists(p)||Directory.Exists(p))if((File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("PATH");if(p==Path.GetFullPath(root))break;}
return full;}
/// <summary>
/// Returns the path without its leading slash only for the fixed host on port 443 and an
/// allow-listed launcher path. Otherwise it returns null.
/// </summary>
static string? PublicPath(Uri uri){var p=uri.AbsolutePath;if(uri.Host!="patch.example"||uri.Port!=443||p.Length>512||!System.Text.RegularExpressions.Regex.IsMatch(p,"\\A/launcher/[a-f0-9]{64}/(?:manifest\\.json|payload/(?:ELREFEN%20RO%20Launcher\\.exe|ZENNEVIK%20Launcher\\.exe|Game/\\.zennevik-launcher/(?:patcher-plan\\.json|(?:tools|runtime)/[A-Za-z0-9_.-]+)))\\z"))return null;return p.TrimStart('/');}
internal sealed class DownloadFailure(Uri uri,int attempts,long received,int? status,Exception inner):System.IO.IOException("DOWNLOAD_INTERRUPTED",inner){internal int Attempts=>attempts;internal long ReceivedBytes=>received;internal int? HttpStatus=>status;internal string? RequestPath=>PublicPath(uri);}
/// <summary>
/// Timeouts surface as OperationCanceledException and are retried. Get's filter already excludes
/// caller cancellation. InvalidDataException, used for oversize bodies, is never retried.
/// </summary>
static bool Retryable(Exception error)=>error switch{OperationCanceledException=>true,HttpRequestException{StatusCode:{} code}=>code is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout,HttpRequestException h=>h.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError or HttpRequestError.HttpProtocolError or HttpRequestError.ResponseEnded,IOException=>error is not InvalidDataException,_=>false};
public static async Task<byte[]> Get(HttpClient http,string url,int limit=65536,CancellationToken token=default,Action<string>? progress=null){
var uri=new Uri(url);if(uri.Scheme!="https"||uri.UserInfo!=""||uri.Query!=""||uri.Fragment!="")throw new InvalidDataException("URL");
const int attempts=3;for(int attempt=1;;attempt++){token.ThrowIfCancellationRequested();long received=0;int? status=null;try{
using var idle=CancellationTokenSource.CreateLinkedTokenSource(token);
idle.CancelAfter(TimeSpan.FromSeconds(60));
using var response=await http.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,idle.Token);
// A declared Content-Length over the limit fails before any of the body is read.
status=(int)response.StatusCode;response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength>limit)throw new InvalidDataException("SIZE");
idle.CancelAfter(TimeSpan.FromSeconds(60));
using var input=await response.Content.ReadAsStreamAsync(idle.Token);using var output=new MemoryStream();
var buffer=new byte[64*1024];while(true){
// Each read restarts the 60-second idle timer, so a slow but steady stream is not cut off. For
// example, with a limit of 65536, 65000 bytes held and a 1000-byte read, the download fails.
idle.CancelAfter(TimeSpan.FromSeconds(60));int n=await input.ReadAsync(buffer.AsMemory(),idle.Token);if(n==0)break;if(output.Length+n>limit)throw new InvalidDataException("SIZE");output.Write(buffer,0,n);received=output.Length;}
if(response.Content.Headers.ContentLength is long d&&d!=output.Length)throw new IOException("DOWNLOAD");
return output.ToArray();
}catch(Exception x)when(!token.IsCancellationRequested&&Retryable(x)){if(attempt==attempts)throw new DownloadFailure(uri,attempt,received,status,x);}
// Backoff grows linearly: 500 ms after attempt 1 and 1000 ms after attempt 2. The message shows
// 1/2 and 2/2.
progress?.Invoke($"下載暫時中斷，正在自動重試（{attempt}/{attempts-1}）…");await Task.Delay(TimeSpan.FromMilliseconds(500*attempt),token);}}
}
