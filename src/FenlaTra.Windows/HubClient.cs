/*
 * Talks to a JSON-over-HTTPS hub to verify and activate a license, request trial and update bearer
 * tokens, check for updates, and download update packages. Every JSON call goes through JsonAsync,
 * which enforces the route shape, a time limit, a size cap and a success flag. A license state
 * from VerifyAsync or ActivateAsync must be under a minute old before UpdateTokenAsync or the
 * licensed CheckUpdateAsync will run. Update checks pass through ParseUpdate, which cross-checks
 * the hub's manifest against a signed payload; StageUpdateAsync then streams the package while
 * checking its size and SHA-256. CheckFreeUpdateAsync stores a bearer in freeUpdateBearer, so
 * StageAndReportFreeUpdateAsync only works after it.
 */
using System.Net; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.Json;
namespace FenlaTra.Windows;
public sealed class HubClient:IDisposable{
 public static readonly Uri OfficialHub=new("https://update-service.example/");
 public const string Product="FENLATRA"; private readonly HttpClient http; private readonly Uri endpoint; private readonly bool configured; private string? freeUpdateBearer;
 /// <summary>
 /// If loading the installed configuration fails with one of the listed exception types, the
 /// Disabled settings are used, so configured ends up false and every JsonAsync call throws
 /// HUB_NOT_CONFIGURED; other exception types propagate out of the constructor.
 /// </summary>
 public HubClient(){DistributionSettings c; try{c=DistributionConfiguration.LoadInstalled();}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException){c=DistributionSettings.Disabled;}
  configured=c.ActivationEnabled; endpoint=c.HubUri ?? OfficialHub;
  // Redirects are not followed, so a 3xx answer reaches JsonAsync as a non-success status and
  // becomes, for example, HUB_HTTP_302. Cookies and default Windows credentials are never sent.
  http=new(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,UseDefaultCredentials=false}){BaseAddress=endpoint,Timeout=TimeSpan.FromSeconds(15)}; }
 private async Task<JsonElement> JsonAsync(string method,string route,object? body,string? bearer,CancellationToken token){
  if(!configured) throw new IOException("HUB_NOT_CONFIGURED");
  // Only relative routes under api/public/ with no ".." and no query string are accepted, so new
  // Uri(endpoint, route) stays within the public API of the configured hub.
  if(!route.StartsWith("api/public/",StringComparison.Ordinal) || route.Contains("..") || route.Contains('?')) throw new IOException("Route HUB non autorisée.");
  // HttpClient.Timeout covers only the wait for headers when ResponseHeadersRead is used. This
  // linked 15-second deadline also limits reading the body, and the caller's token can still
  // cancel earlier.
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(TimeSpan.FromSeconds(15)); token=deadline.Token;
  using var request=new HttpRequestMessage(new HttpMethod(method),new Uri(endpoint,route)); if(body is not null) request.Content=new StringContent(JsonSerializer.Serialize(body),Encoding.UTF8,"application/json"); if(bearer is not null) request.Headers.Authorization=new("Bearer",bearer);
  using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);
  if(!response.IsSuccessStatusCode) throw new IOException("HUB_HTTP_"+(int)response.StatusCode);
  using var stream=await response.Content.ReadAsStreamAsync(token); using var bounded=new MemoryStream(); byte[] buffer=new byte[16*1024]; int read;
  // The body is copied in 16 KiB chunks and rejected once it would pass 1 MiB. A 1,048,577-byte
  // response therefore throws before its last byte is stored.
  while((read=await stream.ReadAsync(buffer,token))>0){ if(bounded.Length+read>1024*1024) throw new IOException("Réponse HUB hors limite."); bounded.Write(buffer,0,read); }
  // Clone is required because the JsonDocument is disposed when the method returns, and elements
  // of a disposed document can no longer be read.
  using var document=JsonDocument.Parse(bounded.ToArray()); var root=document.RootElement; if(!root.TryGetProperty("success",out var success)||success.ValueKind!=JsonValueKind.True) throw new IOException("HUB_RESPONSE_REFUSED"); return root.Clone();
 }
 internal async Task<JsonElement> TrialAsync(HubTrialRequest body,CancellationToken token){
  // Network-level failures become TRIAL_NETWORK_UNAVAILABLE; IOExceptions raised by JsonAsync,
  // such as HUB_HTTP_ codes, pass through unchanged.
  try{return await JsonAsync("POST","api/public/shield/trial",body,null,token);}catch(HttpRequestException exception){throw new IOException("TRIAL_NETWORK_UNAVAILABLE",exception);}
 }
 public async Task<HubLicenseState> VerifyAsync(string license,string fingerprint,CancellationToken token){
  ValidateLicense(license,fingerprint);
  // In the catch below, cancellation by the caller's token is rethrown as
  // OperationCanceledException, while the internal 15-second deadline leaves the caller's token
  // uncancelled and yields UNVERIFIED with NETWORK_OR_PROTOCOL_UNAVAILABLE. An IOException message
  // is returned through SafeCode. The final flag is set only for HUB_HTTP_ failures, meaning the
  // hub did answer.
  try{ var r=await JsonAsync("POST","api/public/activations/verify",new{license_key=license,device_fingerprint=fingerprint},null,token); var x=r.GetProperty("result");
    var product=x.TryGetProperty("product_code",out var p)?p.GetString() ?? "":""; var status=x.GetProperty("status").GetString()??"UNKNOWN"; var reason=x.TryGetProperty("reason_code",out var rr)?rr.GetString()??"UNKNOWN":"UNKNOWN";
    Guid? uuid=x.TryGetProperty("activation_uuid",out var u)&&Guid.TryParse(u.GetString(),out var id)?id:null;
    // A present but unparseable expires_at_utc leaves expires null. The check below then fails ok,
    // so a value such as "soon" is refused instead of being treated as no expiry.
    DateTimeOffset? expires=x.TryGetProperty("expires_at_utc",out var ex)&&ex.ValueKind==JsonValueKind.String&&DateTimeOffset.TryParse(ex.GetString(),out var ed)?ed:null;
    HubLicenseContract? contract=null;
    // A contract is built only when the product matches and all three contract fields are present
    // with an integer limit. Without one, the contract rule below is not applied.
    if(product==Product && x.TryGetProperty("license_status",out var lst) && x.TryGetProperty("license_type",out var ltp) && x.TryGetProperty("max_activations",out var mx) && mx.TryGetInt32(out var limit)) contract=new(product,SafeCode(lst.GetString()??"UNKNOWN"),SafeCode(ltp.GetString()??"UNKNOWN"),limit);
    // This path returns Verified false with reason ACTIVATION_NOT_FOUND, which is the one reason
    // ActivateAsync treats as permission to create an activation.
    if(status=="NOT_FOUND"&&reason=="ACTIVATION_NOT_FOUND"&&x.TryGetProperty("valid",out var notFoundValid)&&notFoundValid.ValueKind==JsonValueKind.False&&(product.Length==0||product==Product)) return new(false,status,reason,null,DateTimeOffset.UtcNow,null,contract,true);
    // A missing "valid" property throws KeyNotFoundException, which the catch turns into
    // UNVERIFIED. A uuid of Guid.Empty, a wrong product, or an expiry at or before now each make
    // ok false.
    var ok=(!x.TryGetProperty("expires_at_utc",out var expAt)||expAt.ValueKind==JsonValueKind.Null||expAt.ValueKind==JsonValueKind.String&&expires.HasValue)&&reason=="VALID" && uuid!=Guid.Empty && product==Product && x.GetProperty("valid").ValueKind==JsonValueKind.True && status=="ACTIVE" && uuid.HasValue && (!expires.HasValue || expires>DateTimeOffset.UtcNow);
    // Even a VALID answer is refused unless the contract is ACTIVE, LIFETIME and limited to one
    // PC; for example, a limit of 3 fails.
    if(contract is not null && (contract.LicenseStatus!="ACTIVE" || contract.Type!="LIFETIME" || contract.MaximumPCs!=1)) ok=false;
    // Reason mapping: a different product gives PRODUCT_MISMATCH; when ok, SafeCode(VALID) gives
    // VALID; a VALID reason overruled by the contract gives LICENSE_CONTRACT_REFUSED; any other
    // reason goes through SafeCode.
    return new(ok,status,product!=Product?"PRODUCT_MISMATCH":ok?SafeCode(reason):reason==
"VALID"?"LICENSE_CONTRACT_REFUSED":SafeCode(reason),uuid,DateTimeOffset.UtcNow,expires,contract,true);
  }catch(Exception ex) when(ex is HttpRequestException or IOException or JsonException or KeyNotFoundException or InvalidOperationException or TaskCanceledException){ if(token.IsCancellationRequested) throw new OperationCanceledException(token); return new(false,"UNVERIFIED",ex is IOException ? SafeCode(ex.Message) : "NETWORK_OR_PROTOCOL_UNAVAILABLE",null,DateTimeOffset.UtcNow,null,null,ex is IOException outcome && outcome.Message.StartsWith("HUB_HTTP_",StringComparison.Ordinal));}
 }
 public async Task<HubLicenseState> ActivateAsync(string license,string fingerprint,CancellationToken token){
  // A verification that already succeeds is returned without posting an activation, and any
  // failure other than ACTIVATION_NOT_FOUND is returned as is.
  ValidateLicense(license,fingerprint); var preflight=await VerifyAsync(license,fingerprint,token); if(preflight.Verified) return preflight;
  if(preflight.Reason!="ACTIVATION_NOT_FOUND") return preflight;
  string idempotency="FENLATRA_PUBLIC_V1";
  JsonElement r; try{ r=await JsonAsync("POST","api/public/activations",new{license_key=license,device=new{device_fingerprint=fingerprint,fingerprint_algorithm="sha256-v1",machine_name="FENLATRA Windows",operating_system="WINDOWS",operating_system_version=typeof(HubClient).Assembly.GetName().Version?.ToString()},idempotency_key=idempotency},null,token);}
  catch(IOException ex){
   // An IOException from the activation request keeps the preflight contract in the result.
   // Exceptions of other types from this request are not caught here.
   return new(false,"UNVERIFIED",SafeCode(ex.Message),null,DateTimeOffset.UtcNow,null,preflight.Contract,ex.Message.StartsWith("HUB_HTTP_",StringComparison.Ordinal));
  }
  // After a successful activation, the state is fetched again through VerifyAsync, so callers
  // always get a verified state in one shape. A missing activation or product_code property throws
  // KeyNotFoundException out of this method.
  var product=r.GetProperty("activation").GetProperty("product_code").GetString(); if(product!=Product) throw new IOException("HUB_PRODUCT_MISMATCH"); return await VerifyAsync(license,fingerprint,token);
 }
 /// <summary>
 /// The state must be verified, carry an activation id, and have been taken between now and one
 /// minute ago. A state from 30 seconds ago passes; one from 90 seconds ago, or one stamped in the
 /// future, is refused. The returned token must be a Bearer token between 16 and 16384 characters
 /// long.
 /// </summary>
 public async Task<string> UpdateTokenAsync(string license,string fingerprint,HubLicenseState state,CancellationToken token){ if(!state.Verified || state.ActivationUuid is null || state.At>DateTimeOffset.UtcNow || DateTimeOffset.UtcNow-state.At>TimeSpan.FromMinutes(1)) throw new IOException("Vérification HUB récente requise."); var r=await JsonAsync("POST","api/public/updates/token",new{license_key=license,activation_uuid=state.ActivationUuid,device_fingerprint=fingerprint,platform="WINDOWS"},null,token); var t=r.GetProperty("access_token").GetString()??""; if(r.GetProperty("token_type").GetString()!="Bearer"||t.Length<16||t.Length>16384) throw new IOException("Jeton HUB non vérifiable."); return t; }
 /// <summary>
 /// Applies the same Bearer type and 16 to 16384 length rule as UpdateTokenAsync to the token from
 /// the shield update route.
 /// </summary>
 internal async Task<string> FreeUpdateTokenAsync(object body,CancellationToken token){
  JsonElement response=await JsonAsync("POST","api/public/shield/updates/token",body,null,token);
  string bearer=response.GetProperty("access_token").GetString()??"";
  if(response.GetProperty("token_type").GetString()!="Bearer"||bearer.Length<16||bearer.Length>16384)throw new IOException("HUB_UPDATE_PROOF_REFUSED");
  return bearer;
 }
 public async Task<ShieldUpdateManifest> CheckFreeUpdateAsync(string current,UpdateAuthority authority,CancellationToken token){
  string channel=UpdateChannel(current,authority);
  // The bearer is cleared before the new one is requested, so if fetching it throws,
  // StageAndReportFreeUpdateAsync fails with HUB_UPDATE_PROOF_REQUIRED instead of reusing an older
  // bearer.
  freeUpdateBearer=null;
  freeUpdateBearer=await HubFreeTrial.FreeUpdateTokenAsync(this,channel,token);
  // Unlike the licensed check, this request carries no activation_uuid and is authorized only by
  // the bearer obtained just above.
  JsonElement response=await JsonAsync("POST","api/public/updates/check",new{product_code=Product,current_version=current,platform="WINDOWS",architecture="X64",release_channel=channel,protocol_version="1.0",update_check_uuid=Guid.NewGuid(),download_capabilities=new[]{"zip","sha256","atomic-swap","rollback-v1","shield-rsa-pss-v1"}},freeUpdateBearer,token);
  try{return ParseUpdate(response.GetProperty("manifest"),current,channel,authority);}
  catch(Exception exception) when(exception is JsonException or FormatException or KeyNotFoundException or InvalidOperationException or ArgumentException){throw new IOException("HUB_SIGNED_MANIFEST_INVALID",exception);}
 }
 public Task<OwnedTempCopy> StageAndReportFreeUpdateAsync(ShieldUpdateManifest manifest,string dataDirectory,CancellationToken token)=>StageAndReportUpdateAsync(manifest,freeUpdateBearer??throw new IOException("HUB_UPDATE_PROOF_REQUIRED"),dataDirectory,token);
 /// <summary>
 /// This overload always throws; a licensed check has to use the overload that takes a license
 /// state and an update authority.
 /// </summary>
 public Task<ShieldUpdateManifest> CheckUpdateAsync(string bearer,string current,CancellationToken token)=>throw new IOException("HUB_UPDATE_AUTHORITY_AND_ACTIVATION_REQUIRED");
 public static string UpdateChannel(string current,UpdateAuthority authority,string? requested=null){
  // With no requested channel, a version containing "-candidate." selects INTERNAL and anything
  // else selects STABLE.
  string channel=requested ?? (current.Contains("-candidate.",StringComparison.Ordinal)?"INTERNAL":"STABLE");
  // STABLE needs a STABLE authority and a version with no hyphen; INTERNAL and RC need a CANDIDATE
  // authority. For example, "2.1.0-candidate.3" becomes INTERNAL, which a STABLE authority
  // refuses, and "2.1.0-beta" with no requested channel becomes STABLE but is refused because of
  // its hyphen.
  if(channel is not("INTERNAL" or "RC" or "STABLE") || channel=="STABLE" && (authority.Channel!="STABLE" || current.Contains('-')) || channel!="STABLE"&&authority.Channel!="CANDIDATE") throw new IOException("HUB_UPDATE_CHANNEL_REFUSED");
  return channel;
 }
 public async Task<ShieldUpdateManifest> CheckUpdateAsync(string bearer,string current,HubLicenseState state,UpdateAuthority authority,CancellationToken token,string? requestedChannel=null){
  // Uses the same one-minute freshness rule as UpdateTokenAsync.
  if(!state.Verified || state.ActivationUuid is null || state.At>DateTimeOffset.UtcNow || DateTimeOffset.UtcNow-state.At>TimeSpan.FromMinutes(1)) throw new IOException("HUB_RECENT_ACTIVATION_REQUIRED");
  string channel=UpdateChannel(current,authority,requestedChannel);
  JsonElement r=await JsonAsync("POST","api/public/updates/check",new{product_code=Product,current_version=current,platform="WINDOWS",architecture="X64",release_channel=channel,activation_uuid=state.ActivationUuid,protocol_version="1.0",update_check_uuid=Guid.NewGuid(),download_capabilities=new[]{"zip","sha256","atomic-swap","rollback-v1","shield-rsa-pss-v1"}},bearer,token);
  try{return ParseUpdate(r.GetProperty("manifest"),current,channel,authority);}
  catch(Exception exception) when(exception is JsonException or FormatException or KeyNotFoundException or InvalidOperationException or ArgumentException){throw new IOException("HUB_SIGNED_MANIFEST_INVALID",exception);}
 }
 private ShieldUpdateManifest ParseUpdate(JsonElement m,string current,string channel,UpdateAuthority authority){
  // The manifest must echo the exact product, platform, architecture, channel, current version and
  // protocol that were sent in the request.
  if(m.GetProperty("product_code").GetString()!=Product || m.GetProperty("platform").GetString()!="WINDOWS" || m.GetProperty("architecture").GetString()!="X64" || m.GetProperty("release_channel").GetString()!=channel || m.GetProperty("current_version").GetString()!=current || m.GetProperty("protocol_version").GetString()!="1.0") throw new IOException("HUB_MANIFEST_INCOMPATIBLE");
  JsonElement signature=m.GetProperty("shield_signature");
  string rawSignature=signature.GetRawText();
  // The raw JSON of shield_signature goes to SignedUpdates.Check together with the authority. The
  // Available, Bytes, Sha256, Version, Url and Expires values of the returned proof are what the
  // unsigned manifest fields are compared against below.
  VerifiedUpdate proof=SignedUpdates.Check(rawSignature,authority,current);
  using JsonDocument document=JsonDocument.Parse(rawSignature);
  using JsonDocument payload=JsonDocument.Parse(Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString()!));
  // The payload property is decoded from base64 and parsed as JSON, so that its hub fields can be
  // compared with the unsigned manifest.
  JsonElement signed=payload.RootElement;
  bool available=m.GetProperty("update_available").GetBoolean();
  Guid checkId=m.GetProperty("update_check_uuid").GetGuid();
  Guid packageId=available?m.GetProperty("package_uuid").GetGuid():Guid.Empty;
  // A null signed package id is allowed only when no update is available. Otherwise it must equal
  // packageId.ToString(), which is the lowercase hyphenated form of the Guid.
  string? signedPackageId=signed.GetProperty("hubPackageId").ValueKind==JsonValueKind.Null
   ?null:signed.GetProperty("hubPackageId").GetString();
  if(signed.GetProperty("hubCheckId").GetGuid()!=checkId
   || signed.GetProperty("hubCurrentVersion").GetString()!=current
   || signed.GetProperty("hubChannel").GetString()!=channel
   || signed.GetProperty("hubResultCode").GetString()!=m.GetProperty("result_code").GetString()
   || signed.GetProperty("hubUpdateAvailable").GetBoolean()!=available
   || proof.Available!=available
   || available&&(checkId==Guid.Empty||packageId==Guid.Empty||signedPackageId!=packageId.ToString()))
   throw new IOException("HUB_SIGNED_REFERENCE_MISMATCH");
  // A manifest with no update must carry one of the two known result codes. The returned manifest
  // repeats the current version, has zero bytes and empty hash fields, and still holds the proof.
  if(!available){
   string code=m.GetProperty("result_code").GetString()!;
   if(code is not("NO_UPDATE_AVAILABLE" or "CURRENT_VERSION_NEWER")) throw new IOException("HUB_UPDATE_NOT_AUTHORIZED");
   return new(Product,current,current,channel,checkId,Guid.Empty,0,"","",false,"",proof);
  }
  string resultCode=m.GetProperty("result_code").GetString()??"";
  string version=m.GetProperty("target_version").GetString()??"";
  string sha=m.GetProperty("checksum_value").GetString()??"";
  string reference=m.GetProperty("download_reference").GetString()??"";
  // Both the unsigned download_reference and the signed Url must equal this address built from the
  // configured hub and the check id, so a package can only be fetched from that location.
  Uri expectedUrl=new(endpoint,"api/public/updates/download/"+checkId);
  if(resultCode is not("UPDATE_AVAILABLE" or "UPDATE_REQUIRED")
   || m.GetProperty("package_type").GetString()!="ZIP"
   || m.GetProperty("checksum_algorithm").GetString()!="SHA256"
   || m.GetProperty("file_size_bytes").GetInt64()!=proof.Bytes
   || !string.Equals(sha,proof.Sha256,StringComparison.OrdinalIgnoreCase)
   || version!=proof.Version
   || reference!=expectedUrl.AbsoluteUri
   || proof.Url!=expectedUrl) throw new IOException("HUB_PACKAGE_REFERENCE_REFUSED");
   string status=m.TryGetProperty("signature_status",out var signStatus)?signStatus.GetString()??"NOT_CHECKED":"NOT_CHECKED";
  // Release notes are kept only when they are a JSON string and are cut to at most 8000
  // characters; otherwise they are empty.
  return new(Product,version,current,channel,checkId,packageId,proof.Bytes,proof.Sha256,status,true,m.TryGetProperty("release_notes",out var n)&&n.ValueKind==JsonValueKind.String?(n.GetString()??"")[..Math.Min(n.GetString()!.Length,8000)]:"",proof);
 }
 public async Task<OwnedTempCopy> StageUpdateAsync(ShieldUpdateManifest manifest,string bearer,string dataDirectory,CancellationToken token){
  VerifiedUpdate? proof=manifest.Proof;
  // The manifest is checked again against its proof, including proof expiry, because a caller can
  // pass in a manifest long after the check that produced it.
  if(!manifest.Available || manifest.Product!=Product || proof is null || !proof.Available || proof.Expires<=DateTimeOffset.UtcNow || proof.Bytes!=manifest.Bytes || proof.Sha256!=manifest.Sha256 || proof.Version!=manifest.Version || proof.Url!=new Uri(endpoint,"api/public/updates/download/"+manifest.CheckId)) throw new IOException("HUB_AUTHENTICATED_PACKAGE_REQUIRED");
  // Gives the whole download 120 seconds, while the client's 15-second timeout still applies to
  // receiving the response headers.
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(TimeSpan.FromSeconds(120));
  return await OwnedTemporaryStore.StageUpdateAsync(dataDirectory,async(output,stop)=>{
	   using var request=new HttpRequestMessage(HttpMethod.Get,proof.Url)
	   {Headers={Authorization=new("Bearer",bearer)}};
	   using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,stop);
	   // Only status 200 is accepted. A declared Content-Length that differs from the signed size
	   // is refused before any reading; a body without a length is checked while it streams.
	   if(response.StatusCode!=HttpStatusCode.OK||response.Content.Headers.ContentLength is {}contentLength
	    &&contentLength!=proof.Bytes)throw new IOException("HUB_DOWNLOAD_REFUSED");
	   using var source=await response.Content.ReadAsStreamAsync(stop);
	   using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
	   long total=0;byte[] buffer=new byte[64*1024];int read;
	   while((read=await source.ReadAsync(buffer,stop))>0){
	    total+=read;
	    // The size check comes before hashing and writing. With a signed size of 1000 and chunks
	    // of 600 and 600, the second chunk makes the total 1200 and throws before it is written.
	    if(total>proof.Bytes)throw new IOException("HUB_PACKAGE_TOO_LARGE");
	    hash.AppendData(buffer,0,read);
	    await output.WriteAsync(buffer.AsMemory(0,read),stop);
	   }
	   // A body that is too short fails the total check. Convert.ToHexString produces uppercase
	   // hex, and that string is compared ordinally with the signed digest.
	   if(total!=proof.Bytes || Convert.ToHexString(hash.GetHashAndReset())!=proof.Sha256)throw new IOException("HUB_PACKAGE_INTEGRITY_REFUSED");
	  },deadline.Token);
 }
 public async Task<OwnedTempCopy> StageAndReportUpdateAsync(ShieldUpdateManifest manifest,string bearer,string dataDirectory,CancellationToken token){
  OwnedTempCopy staged=await StageUpdateAsync(manifest,bearer,dataDirectory,token);
  try{
   // The two events are sent in this order, only after staging has checked the size and hash. If
   // either report fails, the staged copy is disposed and the exception is rethrown.
   await ReportUpdateAsync(manifest,bearer,"DOWNLOAD_COMPLETED",token);
   await ReportUpdateAsync(manifest,bearer,"CHECKSUM_VERIFIED",token);
   return staged;
  }catch{staged.Dispose();throw;}
 }
 /// <summary>
 /// Stages the package without sending any report events and returns only its receipt path.
 /// </summary>
 public async Task<string> DownloadAsync(ShieldUpdateManifest manifest,string bearer,string dataDirectory,CancellationToken token){
  // The staged file stays; only the handles its copy holds are released.
  using OwnedTempCopy staged=await StageUpdateAsync(manifest,bearer,dataDirectory,token);
  return staged.Receipt.Path;
 }
 /// <summary>
 /// Event types outside this list are rejected before any request is made. The hub's JSON answer is
 /// discarded, because the task is returned as a plain Task.
 /// </summary>
 public Task ReportUpdateAsync(ShieldUpdateManifest m,string bearer,string eventType,CancellationToken token){ if(Array.IndexOf(new[]{"DOWNLOAD_STARTED","DOWNLOAD_COMPLETED","DOWNLOAD_FAILED","CHECKSUM_VERIFIED","CHECKSUM_FAILED","INSTALLATION_REPORTED_SUCCESS","INSTALLATION_REPORTED_FAILED","ROLLBACK_REPORTED","CLIENT_ERROR_REPORTED"},eventType)<0) throw new IOException("Type de compte rendu inconnu."); return JsonAsync("POST","api/public/updates/report",new{update_check_uuid=m.CheckId,event_type=eventType,product_code=Product,target_package_uuid=m.PackageId,event_uuid=Guid.NewGuid()},bearer,token); }
 /// <summary>
 /// The key must be non-blank, at most 80 characters long and free of control characters. The
 /// fingerprint must be exactly 64 hexadecimal digits in either case.
 /// </summary>
 private static void ValidateLicense(string key,string fp){ if(string.IsNullOrWhiteSpace(key)||key.Length>80||key.Any(char.IsControl)||fp.Length!=64||!fp.All(Uri.IsHexDigit)) throw new IOException("Clé ou empreinte invalide."); }
 /// <summary>
 /// Codes of at most 100 ASCII letters, digits or underscores pass through unchanged, so
 /// HUB_HTTP_404 is kept. Anything else, such as a message containing spaces or accented letters,
 /// becomes HUB_PROTOCOL_UNVERIFIED.
 /// </summary>
 private static string SafeCode(string code)=>code.Length<=100&&code.All(c=>char.IsAsciiLetterOrDigit(c)||c=='_')?code:"HUB_PROTOCOL_UNVERIFIED";
 /// <summary>
 /// Disposing releases the shared HttpClient, so the instance cannot make any further requests.
 /// </summary>
 public void Dispose()=>http.Dispose();
}
