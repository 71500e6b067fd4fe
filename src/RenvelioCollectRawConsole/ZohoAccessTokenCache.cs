/*
 * Caches access tokens for each combination of accounts URL, client id, secret and refresh token,
 * both in memory and in a DPAPI-protected file beside the executable. Get returns a cached token
 * until shortly before it expires, otherwise calls the supplied delegate and parses its JSON
 * reply. A rate-limit error blocks new requests for ten minutes. Invalidate drops a token the
 * server rejected. All dictionary access happens under one lock, and Save writes the changes back
 * to disk.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace RenvelioCollectRawConsole {
 internal static class ZohoAccessTokenCache {
  private static readonly object Sync=new object();
  private static readonly Dictionary<string,Entry> Entries=new Dictionary<string,Entry>();
  private static readonly string FilePath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "","ZohoTokenCache.dat");
  private static readonly byte[] Entropy=Encoding.UTF8.GetBytes("Renvelio.ZohoTokenCache");
  private sealed class Entry {internal string Token;internal DateTime ExpiresUtc;internal DateTime RetryAfterUtc;}
  /// <summary>
  /// The length prefix keeps different splits of the values apart, so "ab"+"c" gives "2:ab1:c"
  /// while "a"+"bc" gives "1:a2:bc".
  /// </summary>
  private static string Key(string accountsUrl,string clientId,string clientSecret,string refreshToken){return Part(accountsUrl)+Part(clientId)+Part(clientSecret)+Part(refreshToken);}
  private static string Part(string value){value=value??"";return value.Length.ToString()+":"+value;}
  internal static string Get(string accountsUrl,string clientId,string clientSecret,string refreshToken,Func<string> requestToken){
   string key=Key(accountsUrl,clientId,clientSecret,refreshToken);
   lock(Sync){Entry entry;if(!Entries.TryGetValue(key,out entry))Entries[key]=entry=new Entry();var now=DateTime.UtcNow;
    // The file is read only when the in-memory entry has no token, so a token saved by an earlier
    // run is reused.
    if(string.IsNullOrEmpty(entry.Token))LoadSaved(key,entry);
    if(!string.IsNullOrEmpty(entry.Token)&&now<entry.ExpiresUtc)return entry.Token;
    // RetryAfterUtc comes from the file or from the catch below, which sets it only when the error
    // message contains the continuous too-many-requests phrase.
    if(now<entry.RetryAfterUtc)throw new Exception("Zoho token endpoint is rate limited; retry after "+entry.RetryAfterUtc.ToString("u")+".");
    // The safety margin is a tenth of the lifetime, clamped to 1..300 seconds. For 3600 the margin
    // is 300, so the token is used for 3300 seconds; for 20 it is 2, giving 18. A missing
    // expires_in is treated as 3600.
    try{JObject t=JObject.Parse(requestToken());string token=(string)t["access_token"];if(string.IsNullOrEmpty(token))throw new Exception("Zoho token refresh failed: "+t.ToString(Newtonsoft.Json.Formatting.None));int expires=t["expires_in"]!=null?(int)t["expires_in"]:3600;int safety=Math.Min(300,Math.Max(1,expires/10));entry.Token=token;entry.ExpiresUtc=DateTime.UtcNow.AddSeconds(Math.Max(1,expires-safety));entry.RetryAfterUtc=DateTime.MinValue;Save();return token;}
    catch(Exception ex){if(ex.Message.IndexOf("too many requests continuously",StringComparison.OrdinalIgnoreCase)>=0){entry.RetryAfterUtc=DateTime.UtcNow.AddMinutes(10);Save();}throw;}
  }}
  internal static void Invalidate(string accountsUrl,string clientId,string clientSecret,string refreshToken,string rejectedToken){
   // The token is cleared only if it still equals the rejected one, so a token that has since been
   // refreshed survives.
   lock(Sync){Entry entry;if(Entries.TryGetValue(Key(accountsUrl,clientId,clientSecret,refreshToken),out entry)&&string.Equals(entry.Token,rejectedToken,StringComparison.Ordinal)){entry.Token=null;entry.ExpiresUtc=DateTime.MinValue;Save();}}
  }
  /// <summary>
  /// Only this hash of the key is stored, so the file's key column holds neither the secret nor the
  /// refresh token.
  /// </summary>
  private static string Hash(string key){using(var sha=SHA256.Create())return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(key)));}
  /// <summary>
  /// Each line holds hash, token, expiry ticks and retry ticks, separated by tabs. A later retry
  /// time is adopted even when the token is skipped because it is empty or expires within a minute.
  /// Any read or decrypt failure leaves the entry unchanged.
  /// </summary>
  private static void LoadSaved(string key,Entry entry){try{if(!File.Exists(FilePath))return;string text=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath),Entropy,DataProtectionScope.LocalMachine));string keyHash=Hash(key);foreach(string line in text.Split('\n')){string[] p=line.Split('\t');long ticks;if(p.Length>=3&&p[0]==keyHash&&long.TryParse(p[2],out ticks)){long retryTicks;if(p.Length>3&&long.TryParse(p[3],out retryTicks)&&retryTicks>entry.RetryAfterUtc.Ticks)entry.RetryAfterUtc=new DateTime(retryTicks,DateTimeKind.Utc);DateTime expires=new DateTime(ticks,DateTimeKind.Utc);if(expires<=DateTime.UtcNow.AddMinutes(1)||p[1].Length==0)return;entry.Token=p[1];entry.ExpiresUtc=expires;return;}}}catch(Exception){}}
  /// <summary>
  /// Only entries with a live token or an active retry block are written, and blocked entries get
  /// an empty token and zero expiry. Writing to a .tmp file first and then moving it replaces the
  /// old file, and any error is ignored.
  /// </summary>
  private static void Save(){try{StringBuilder text=new StringBuilder();foreach(var pair in Entries){bool valid=!String.IsNullOrEmpty(pair.Value.Token)&&pair.Value.ExpiresUtc>DateTime.UtcNow;bool retry=pair.Value.RetryAfterUtc>DateTime.UtcNow;if(valid||retry)text.Append(Hash(pair.Key)).Append('\t').Append(valid?pair.Value.Token:"").Append('\t').Append(valid?pair.Value.ExpiresUtc.Ticks:0).Append('\t').Append(pair.Value.RetryAfterUtc.Ticks).Append('\n');}byte[] data=ProtectedData.Protect(Encoding.UTF8.GetBytes(text.ToString()),Entropy,DataProtectionScope.LocalMachine);string temp=FilePath+".tmp";File.WriteAllBytes(temp,data);if(File.Exists(FilePath))File.Delete(FilePath);File.Move(temp,FilePath);}catch(Exception){}}
 }
}
