/*
 * Decides whether the add-in may run on this machine. It combines a signed token from a license
 * server with a per-user encrypted cache on disk. CheckStartup, Activate, Validate, StartTrial and
 * Deactivate post small JSON bodies to the server through PostJson, check any returned token with
 * VerifyToken against an embedded public key and the machine fingerprint, and write the key, token
 * and trial expiry to the cache. Outcomes are turned into a LicenseStatus and passed through Store
 * into one static field that Current and CanUseNow read. JSON is built by string concatenation and
 * read with plain substring searches rather than a parser.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using BcBase64 = Org.BouncyCastle.Utilities.Encoders.Base64;

namespace RenvaRix.Licensing
{
    /// <summary>
    /// Plain data holder describing one licensing outcome; LicenseManager fills it with object
    /// initializers and never changes it after handing it to Store.
    /// </summary>
    public class LicenseStatus
    {
        private LicenseState state;

        private bool isGracePeriod;

        private string licenseType = string.Empty;

        private string licensedTo = string.Empty;

        private string licenseKey = string.Empty;

        private string token = string.Empty;

        private DateTime expiryUtc;

        /// <summary>
        /// Defaults to one seat, matching the fallback that JsonNumInt applies when a token carries
        /// no usable seat count.
        /// </summary>
        private int seatsAllowed = 1;

        private string message = string.Empty;

        public LicenseState State
        {
            get
            {
                return state;
            }
            set
            {
                state = value;
            }
        }

        /// <summary>
        /// Only the Licensed and Trial states permit use; every other state, including Unknown when
        /// the server could not be reached, blocks it.
        /// </summary>
        public bool CanUse
        {
            get
            {
                return State == LicenseState.Licensed || State == LicenseState.Trial;
            }
        }

        /// <summary>
        /// True when the server was unreachable and this status was derived from locally cached data
        /// rather than a fresh server answer.
        /// </summary>
        public bool IsGracePeriod
        {
            get
            {
                return isGracePeriod;
            }
            set
            {
                isGracePeriod = value;
            }
        }

        public string LicenseType
        {
            get
            {
                return licenseType;
            }
            set
            {
                licenseType = value;
            }
        }

        public string LicensedTo
        {
            get
            {
                return licensedTo;
            }
            set
            {
                licensedTo = value;
            }
        }

        public string LicenseKey
        {
            get
            {
                return licenseKey;
            }
            set
            {
                licenseKey = value;
            }
        }

        public string Token
        {
            get
            {
                return token;
            }
            set
            {
                token = value;
            }
        }

        public DateTime ExpiryUtc
        {
            get
            {
                return expiryUtc;
            }
            set
            {
                expiryUtc = value;
            }
        }

        public int SeatsAllowed
        {
            get
            {
                return seatsAllowed;
            }
            set
            {
                seatsAllowed = value;
            }
        }

        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
            }
        }

        public int DaysRemaining
        {
            get
            {
                // Rounds partial days up, so an expiry 36 hours away gives TotalDays 1.5 and
                // returns 2, while one 12 hours past gives -0.5 and returns 0; negative values
                // appear only once more than a full day has passed. An unset ExpiryUtc is
                // DateTime.MinValue, which yields a large negative number.
                return (int)Math.Ceiling((ExpiryUtc - DateTime.UtcNow).TotalDays);
            }
        }
    }

    /// <summary>
    /// Singleton that owns the licensing flow: it talks to the server, verifies tokens, keeps the
    /// on-disk cache and publishes the latest LicenseStatus.
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// Lazy gives thread-safe creation of the single instance on first access to Instance.
        /// </summary>
        private static readonly Lazy<LicenseManager> instance = new Lazy<LicenseManager>(() => new LicenseManager());

        /// <summary>
        /// Shared latest status; it is static and volatile, so a status stored on one thread is
        /// visible to readers of Current on others without locking.
        /// </summary>
        private static volatile LicenseStatus status;

        private const string LicenseServerUrl = "https://license.vendor.example";

        private const string ProductId = "renvarix";

        private const int GraceDays = 7;

        private const string CacheFileName = "renvarix_license.cache";

        private const int ServerTimeoutMs = 10000;

        /// <summary>
        /// Seven days in seconds (7 × 86400 = 604800), the window past token expiry during which
        /// CheckStartup can still fall back to a cached license.
        /// </summary>
        private static readonly long GraceSeconds = GraceDays * 24L * 60 * 60;

        /// <summary>
        /// Cached result of GetFingerprint, computed once per instance.
        /// </summary>
        private string fingerprint;

        private const string PublicKeyPem = @"-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAoIIoDy9OAVyxemfGX7pp
5fZiJAkGMvLePeQ0C7F9pfSeQAkEh0gHqJFCuCjMyJj4vcgZt97TbBSbojjB0kv+
CA+9XwPrd6Q1Fu5HdhEmQVK/cZvQXYE409a4LiLwCYcU+0LYjFLDztCwBPZMhmUe
zymUMSS0Ct030CrHN9X/JbtoAkpiF7i1qr0TI4nFS0zyiHUVijQ2Cqi1/NDwvOOk
a8lpqzGgmkOeJwLmhgBEQUXLVmfHbLhaPogUZMNnbq6AqjScZ5/IGK0Pk93dBMrC
uO0IpHW6t4IhMXZ8pzSRgiYlFWAUj0Y6SJlsDDrwwsZIHyKF/9O72yIOJAk5vcR8
2wIDAQAB
-----END PUBLIC KEY-----";

        /// <summary>
        /// Parsed form of PublicKeyPem, filled on first use by the PublicKey property.
        /// </summary>
        private static AsymmetricKeyParameter publicKey;

        public static LicenseManager Instance
        {
            get
            {
                return instance.Value;
            }
        }

        public LicenseStatus Current
        {
            get
            {
                return status;
            }
        }

        public bool CanUseNow
        {
            get
            {
                // Null before any check has run, so the add-in is treated as unusable until
                // CheckStartup or another call has stored a status.
                return status != null && status.CanUse;
            }
        }

        /// <summary>
        /// Central write point for the shared status; returning the argument lets callers store and
        /// return in one expression.
        /// </summary>
        private static LicenseStatus Store(LicenseStatus s)
        {
            status = s;
            return s;
        }

        // Hardware fingerprint: a stable per-machine id with no extra dependencies.
        public string GetFingerprint()
        {
            if (fingerprint != null)
            {
                return fingerprint;
            }

            // Registry.GetValue returns the given default when the value is missing and null when
            // the key itself is missing, so the machine name is used in both cases; the fixed
            // suffix is appended before hashing.
            string raw = (Registry.GetValue(
                    "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography",
                    "MachineGuid", Environment.MachineName) ?? Environment.MachineName) + "|desktop-1";
            using (SHA256 sha = SHA256.Create())
            {
                // SHA-256 gives 32 bytes, whose Base64 form is 44 characters; only the first 16
                // are kept, which is the fingerprint sent to the server and compared against the
                // one inside tokens.
                fingerprint = Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(raw)))
                    .Substring(0, 16);
            }
            return fingerprint;
        }

        private string CacheFilePath
        {
            get
            {
                // The cache lives under the current user's local application data folder, matching
                // the CurrentUser scope used to protect it.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZaldedorSuite",
                    "RenvaRix",
                    CacheFileName);
            }
        }

        // Startup gate. A cached, verified token bound to this machine is used without a network call while
        // it is unexpired; once expired it is re-verified online. Otherwise a stored key is checked online,
        // or the trial path is taken.
        public LicenseStatus CheckStartup()
        {
            string cachedKey;
            string cachedToken;
            long cachedGrace;
            // The third cached value is 0 after Activate or Validate and a trial expiry after
            // StartTrial.
            LoadCache(out cachedKey, out cachedToken, out cachedGrace);

            long expiry;
            string reason, fp, type, licensedTo;
            int seatsAllowed;
            if (!string.IsNullOrEmpty(cachedToken) && VerifyToken(cachedToken, out expiry, out reason, out fp, out type, out licensedTo, out seatsAllowed))
            {
                // A token issued for another machine is skipped here and handled below as a stored
                // key with no usable token.
                if (fp == GetFingerprint())
                {
                    long now = NowUnix();
                    if (now < expiry)
                    {
                        return Store(BuildLicensed(cachedKey, cachedToken, expiry, type, licensedTo, seatsAllowed, false));
                    }
                    // Example: if now is three days past expiry, now is still below expiry +
                    // 604800, so this branch runs; at eight days past it falls through to the
                    // grace-over path.
                    if (now < expiry + GraceSeconds)
                    {
                        // Expired entitlement but still inside the grace window: one quick server check
                        // refreshes it; if the server is unreachable the cached license stays usable.
                        LicenseStatus onlineCheck = Validate();
                        if (onlineCheck != null)
                        {
                            return onlineCheck;
                        }
                        return Store(BuildLicensed(cachedKey, cachedToken, expiry, type, licensedTo, seatsAllowed, true));
                    }
                    // Grace over: re-verify online before giving up.
                    LicenseStatus expired = Validate();
                    // A null from Validate means the server was unreachable or answered with a
                    // non-200 code; either way the expired license is reported as Invalid.
                    return Store(expired ?? new LicenseStatus { State = LicenseState.Invalid, Message = "License expired." });
                }
            }
            if (!string.IsNullOrEmpty(cachedKey))
            {
                // A key is stored but its cached token is unusable, so verify it online before reporting.
                LicenseStatus serverStatus = Validate();
                return Store(serverStatus ?? new LicenseStatus { State = LicenseState.Invalid,
                    Message = "Stored license could not be confirmed — please activate again." });
            }
            // Reached only when no key is cached, so a machine that has never activated starts or
            // resumes a trial.
            return StartTrial(null);
        }

        // Bind a purchased key to this machine. Online-only (a fresh purchase can't have a cached token).
        public LicenseStatus Activate(string licenseKey)
        {
            // Null is treated as empty and surrounding spaces from pasting are removed before the
            // emptiness check.
            licenseKey = (licenseKey ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(licenseKey))
            {
                return Fail("Please enter a license key.");
            }
            string fp = GetFingerprint();
            // Values are passed through JsonEscape so quotes or backslashes in the key or machine
            // name do not break the hand-built JSON.
            string body = "{\"productId\":\"" + ProductId + "\",\"licenseKey\":\"" + JsonEscape(licenseKey) + "\",\"fingerprint\":\"" + JsonEscape(fp) + "\",\"machineName\":\"" + JsonEscape(Environment.MachineName) + "\"}";
            string resp;
            int http;
            try
            {
                resp = PostJson(LicenseServerUrl + "/v1/activate", body, out http);
            }
            catch
            {
                return Fail("Couldn't reach the Zaldedor license server. Check your internet connection and try again.");
            }
            // Any non-200 reply or a missing or false "ok" fails activation, showing the server's
            // reason when it sent one.
            if (http != 200 || !JsonBool(resp, "ok")) { return Fail(JsonStr(resp, "reason") ?? "Activation failed."); }
            string token = JsonStr(resp, "token");
            long expiry;
            string reason, fp2, type, licensedTo;
            int seatsAllowed;
            // The token must both carry a valid signature and name this machine's fingerprint;
            // otherwise nothing is cached.
            if (!VerifyToken(token, out expiry, out reason, out fp2, out type, out licensedTo, out seatsAllowed) || fp2 != fp) { return Fail("Received an invalid license. Please contact support@vendor.example."); }
            // Overwrites any earlier cache, including a trial expiry, with the new key and token
            // and a zero third field.
            SaveCache(licenseKey, token, 0);
            return BuildLicensed(licenseKey, token, expiry, type, licensedTo, seatsAllowed, false);
        }

        // Re-verify the stored key with the server (applies fresh entitlement
        // changes: suspend, refund or extension). Returns null on network failure
        // so the caller falls back to the cached state.
        public LicenseStatus Validate()
        {
            string key;
            string token;
            long grace;
            LoadCache(out key, out token, out grace);
            // Without a stored key there is nothing to re-verify, so this returns NotActivated
            // instead of null and never contacts the server.
            if (string.IsNullOrEmpty(key)) { return Store(new LicenseStatus { State = LicenseState.NotActivated, Message = "No license key is stored for this machine." }); }
            string fp = GetFingerprint();
            string body = "{\"productId\":\"" + ProductId + "\",\"licenseKey\":\"" + JsonEscape(key) + "\",\"fingerprint\":\"" + JsonEscape(fp) + "\"}";
            string resp;
            int http;
            try
            {
                resp = PostJson(LicenseServerUrl + "/v1/validate", body, out http);
            }
            catch
            {
                return null;
            }
            // A non-200 reply is handled like a network failure, so a server error does not revoke
            // a cached license.
            if (http != 200)
            {
                return null;
            }
            if (!JsonBool(resp, "ok"))
            {
                // A definite "not ok" from the server deletes the cache, so the next CheckStartup
                // finds no key and takes the trial path.
                ClearCache();
                return Store(new LicenseStatus { State = LicenseState.Invalid, Message = JsonStr(resp, "reason") ?? "License is no longer valid." });
            }
            token = JsonStr(resp, "token");
            long expiry;
            string reason, fp2, type, licensedTo;
            int seatsAllowed;
            if (VerifyToken(token, out expiry, out reason, out fp2, out type, out licensedTo, out seatsAllowed) && fp2 == fp)
            {
                // The fresh token replaces the cached one, which moves the expiry forward for
                // later offline starts.
                SaveCache(key, token, 0);
                return BuildLicensed(key, token, expiry, type, licensedTo, seatsAllowed, false);
            }
            // The cache is left as it was here, unlike the explicit rejection above.
            return Store(new LicenseStatus { State = LicenseState.Invalid, Message = "Received an invalid license. Please contact support@vendor.example." });
        }

        // Start or resume the trial for this machine on the server. If the server is unreachable, a
        // previously cached trial expiry is used while it has not passed.
        public LicenseStatus StartTrial(string email = null)
        {
            string fp = GetFingerprint();
            // The email field is included only when one was given; a null or empty email leaves
            // the body with just product and fingerprint.
            string body = "{\"productId\":\"" + ProductId + "\",\"fingerprint\":\"" + JsonEscape(fp) + "\"" + (string.IsNullOrEmpty(email) ? "" : ",\"email\":\"" + JsonEscape(email) + "\"") + "}";
            string resp;
            try
            {
                int tHttp;
                resp = PostJson(LicenseServerUrl + "/v1/trial", body, out tHttp);
            }
            catch
            {
                string cachedKey;
                string cachedToken;
                long cachedGrace;
                LoadCache(out cachedKey, out cachedToken, out cachedGrace);
                // A positive third cache value marks a cached trial expiry; zero, as written after
                // activation, skips the offline trial fallback.
                if (cachedGrace > 0 && NowUnix() <= cachedGrace)
                {
                    return Store(BuildTrial(cachedGrace, true));
                }
                return Store(new LicenseStatus { State = LicenseState.Unknown, Message = "Unable to contact the license server. Check your internet connection and try again." });
            }
            string status = JsonStr(resp, "status");
            long expiry = JsonNum(resp, "expiryUtc");
            // Clears any stored key and token and records the server's expiry so a later offline
            // StartTrial can reuse it.
            SaveCache(string.Empty, string.Empty, expiry);
            // Only the exact status string "trial" grants use; any other value, including a
            // missing field, leads to TrialExpired.
            if (status == "trial")
            {
                return Store(BuildTrial(expiry, false));
            }
            return Store(new LicenseStatus { State = LicenseState.TrialExpired, ExpiryUtc = FromUnix(expiry), Message = "Your trial has ended. Please enter a license key to continue using the add-in." });
        }

        // Unbind this machine from the license seat (server-side via /v1/deactivate), then clear the
        // local cached token so the machine no longer holds a seat. Best-effort: always clears local
        // state and returns true, even if the server call fails.
        public bool Deactivate()
        {
            string key;
            string token;
            long graceUntil;
            LoadCache(out key, out token, out graceUntil);
            // With no stored key the server is not contacted and only local state is cleared.
            if (!string.IsNullOrEmpty(key))
            {
                string fp = GetFingerprint();
                string body = "{\"productId\":\"" + ProductId + "\",\"licenseKey\":\"" + JsonEscape(key) + "\",\"fingerprint\":\"" + JsonEscape(fp) + "\"}";
                try
                {
                    int hDeactHttp;
                    // The response and status code are ignored, and the surrounding catch discards
                    // network errors, so local clearing below always follows.
                    PostJson(LicenseServerUrl + "/v1/deactivate", body, out hDeactHttp);
                }
                catch
                {
                }
            }
            ClearCache();
            Store(new LicenseStatus { State = LicenseState.NotActivated, Message = "License deactivated. You can activate a license on another device." });
            return true;
        }

        // Verify an Ed25519 ("EdDSA") compact token: three base64url segments "<headerB64>.<payloadB64>.<sigB64>", payload being JSON.
        private bool VerifyToken(string t, out long expiry, out string reason, out string tokenFingerprint, out string type, out string licensedTo, out int seatsAllowed)
        {
            // Every out value is set first so callers get defaults whenever the method returns
            // false, including from the catch block.
            expiry = 0;
            reason = string.Empty;
            tokenFingerprint = string.Empty;
            type = string.Empty;
            licensedTo = string.Empty;
            seatsAllowed = 1;
            try
            {
                if (string.IsNullOrEmpty(t))
                {
                    return false;
                }
                // Exactly three dot-separated segments are required; extra or missing dots reject
                // the token before any decoding.
                string[] parts = t.Split('.');
                if (parts.Length != 3)
                {
                    return false;
                }
                // The signature covers the header and payload segments as the ASCII text sent,
                // including the dot, not their decoded bytes.
                byte[] signedData = System.Text.Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                byte[] signature = Base64UrlDecode(parts[2]);
                ISigner verifier = SignerUtilities.GetSigner("Ed25519");
                verifier.Init(false, PublicKey);
                verifier.BlockUpdate(signedData, 0, signedData.Length);
                // The payload is decoded only after the signature checks out, so unsigned content
                // never reaches the field extraction below.
                if (!verifier.VerifySignature(signature))
                {
                    return false;
                }
                string pj = System.Text.Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
                // The payload must name the expected format version; a token with a valid
                // signature but another version is rejected.
                if (JsonStr(pj, "v") != "zaldedor-license/1")
                {
                    return false;
                }
                expiry = JsonNum(pj, "exp");
                reason = JsonStr(pj, "reason") ?? string.Empty;
                tokenFingerprint = JsonStr(pj, "fingerprint") ?? string.Empty;
                type = JsonStr(pj, "type") ?? string.Empty;
                licensedTo = JsonStr(pj, "licensedTo") ?? string.Empty;
                // A missing or zero seat count becomes 1 through JsonNumInt.
                seatsAllowed = JsonNumInt(pj, "seatsAllowed");
                return true;
            }
            catch
            {
                // Malformed Base64, a bad key or any other exception during verification counts as
                // an invalid token rather than propagating.
                return false;
            }
        }

        // Lazy parse of the embedded public key.
        private static AsymmetricKeyParameter PublicKey
        {
            get
            {
                // The PEM text is parsed by BouncyCastle's PemReader on first use and kept for
                // later calls.
                if (publicKey == null)
                {
                    using (StringReader sr = new StringReader(PublicKeyPem))
                    {
                        publicKey = (AsymmetricKeyParameter)new PemReader(sr).ReadObject();
                    }
                }
                return publicKey;
            }
        }

        // Base64url ("-","_", padding optional) -> raw bytes.
        private static byte[] Base64UrlDecode(string s)
        {
            // Maps the URL-safe alphabet back to standard Base64 before restoring padding.
            string b = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url drops: a length of 22 (22 % 4 = 2) gets "==" to
            // reach 24, a length of 23 gets "=", and a remainder of 1 is left for FromBase64String
            // to reject.
            switch (b.Length % 4)
            {
                case 2:
                b += "==";
                    break;
                case 3:
                b += "=";
                    break;
            }
            return Convert.FromBase64String(b);
        }

        // POST JSON. Returns the response body; throws on network/timeout errors.
        private string PostJson(string url, string body, out int status)
        {
            status = 0;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json";
            // The timeout is 10000 ms and applies to obtaining the request stream and the
            // response.
            req.Timeout = ServerTimeoutMs;
            byte[] data = System.Text.Encoding.UTF8.GetBytes(body);
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream())
            {
                s.Write(data, 0, data.Length);
            }
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    status = (int)resp.StatusCode;
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
            catch (WebException ex)
            {
                // HttpWebRequest throws for 4xx and 5xx replies; when a response exists its status
                // and body are returned as normal so callers can read the server's "reason".
                HttpWebResponse wr = ex.Response as HttpWebResponse;
                if (wr != null)
                {
                    status = (int)wr.StatusCode;
                    using (StreamReader sr = new StreamReader(wr.GetResponseStream()))
                    {
                        return sr.ReadToEnd();
                    }
                }
                // Only failures with no HTTP response, such as timeouts or DNS errors, reach
                // callers as exceptions.
                throw;
            }
        }

        private static long NowUnix()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        private static DateTime FromUnix(long secs)
        {
            return DateTimeOffset.FromUnixTimeSeconds(secs).UtcDateTime;
        }

        // --- on-disk cache (DPAPI-protected) -----------------------------------
        private void SaveCache(string key, string token, long grace)
        {
            EnsureDir();
            // The three fields are joined by newlines, relying on the key and token containing no
            // line breaks.
            string raw = (key ?? string.Empty) + "\n" + (token ?? string.Empty) + "\n" + grace.ToString();
            // DPAPI with CurrentUser scope ties the file to this Windows user, so another account
            // or machine cannot decrypt it and LoadCache then yields empty values.
            File.WriteAllBytes(CacheFilePath, ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(raw), null, DataProtectionScope.CurrentUser));
        }

        private void LoadCache(out string key, out string token, out long grace)
        {
            key = string.Empty;
            token = string.Empty;
            grace = 0;
            if (!File.Exists(CacheFilePath))
            {
                return;
            }
            try
            {
                // Decryption or read errors fall into the empty catch, leaving the defaults set
                // above, so a corrupt cache looks like no cache.
                string[] parts = System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath), null, DataProtectionScope.CurrentUser)).Split('\n');
                if (parts.Length >= 1)
                {
                    key = parts[0];
                }
                if (parts.Length >= 2)
                {
                    token = parts[1];
                }
                if (parts.Length >= 3)
                {
                    // A non-numeric third field leaves grace at 0 because TryParse writes 0 on
                    // failure.
                    long.TryParse(parts[2], out grace);
                }
            }
            catch
            {
            }
        }

        private void ClearCache()
        {
            // Errors while deleting are swallowed so deactivation and revocation still complete.
            try
            {
                if (File.Exists(CacheFilePath))
                {
                    File.Delete(CacheFilePath);
                }
            }
            catch
            {
            }
        }

        private void EnsureDir()
        {
            // CreateDirectory does nothing when the folder already exists, so it can run before
            // every save.
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFilePath));
        }

        private static LicenseStatus BuildLicensed(string key, string token, long expiry, string type, string licensedTo, int seatsAllowed, bool grace)
        {
            // Also stores the status; the message is set only for the offline grace case.
            return Store(new LicenseStatus { State = LicenseState.Licensed, LicenseKey = key, Token = token, LicenseType = type, LicensedTo = licensedTo, SeatsAllowed = seatsAllowed, ExpiryUtc = FromUnix(expiry), IsGracePeriod = grace, Message = grace ? "Offline — using cached license (grace period)." : string.Empty });
        }

        private static LicenseStatus BuildTrial(long expiry, bool grace)
        {
            // Trial status stores no key or token; expiry comes from the server or, offline, from
            // the cache.
            return Store(new LicenseStatus { State = LicenseState.Trial, LicenseType = "trial", ExpiryUtc = FromUnix(expiry), IsGracePeriod = grace });
        }

        private static LicenseStatus Fail(string message)
        {
            // Stores an Invalid status, replacing whatever Current held before.
            return Store(new LicenseStatus { State = LicenseState.Invalid, Message = message });
        }

        // --- tiny dependency-free JSON helpers ---------------------------------
        private static string JsonEscape(string s)
        {
            // Escapes only backslashes and double quotes, which is enough for these single-line
            // values to stay inside their JSON string.
            return (s ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static string JsonStr(string j, string key)
        {
            if (j == null)
            {
                return null;
            }
            // The needle requires no space between the key and the colon, so keys must be written
            // in that compact form.
            string needle = "\"" + key + "\":";
            int i = j.IndexOf(needle, StringComparison.Ordinal);
            if (i < 0) { return null; }
            i += needle.Length;
            while (i < j.Length && char.IsWhiteSpace(j[i]))
            {
                i++;
            }
            // Returns null when the value is not a string, such as a number or nested object.
            if (i >= j.Length || j[i] != '"') { return null; }
            i++;
            // The value ends at the next double quote; escape sequences are not decoded.
            int end = j.IndexOf('"', i);
            return (end >= 0) ? j.Substring(i, end - i) : null;
        }

        private static bool JsonBool(string j, string key)
        {
            if (j == null)
            {
                return false;
            }
            string needle = "\"" + key + "\":";
            int i = j.IndexOf(needle, StringComparison.Ordinal);
            if (i < 0)
            {
                return false;
            }
            // Anything after the colon that starts with "true", ignoring case and leading
            // whitespace, counts as true; a missing key is false.
            return j.Substring(i + needle.Length).TrimStart().StartsWith("true", StringComparison.OrdinalIgnoreCase);
        }

        private static int JsonNumInt(string j, string key)
        {
            long v = JsonNum(j, key);
            // Zero, a missing key or an unparsable value all map to 1, so seat counts are never
            // reported as 0.
            return (v != 0) ? (int)v : 1;
        }

        private static long JsonNum(string j, string key)
        {
            if (j == null)
            {
                return 0;
            }
            string needle = "\"" + key + "\":";
            int i = j.IndexOf(needle, StringComparison.Ordinal);
            if (i < 0) { return 0; }
            string rest = j.Substring(i + needle.Length).TrimStart();
            int n = 0;
            // Collects an optional leading minus and then digits: "-12," gives -12, "5}" gives 5,
            // and a lone "-" fails to parse and gives 0.
            while (n < rest.Length && (char.IsDigit(rest[n]) || (n == 0 && rest[n] == '-')))
            {
                n++;
            }
            long v;
            return (n > 0 && long.TryParse(rest.Substring(0, n), out v)) ? v : 0;
        }
    }
}
