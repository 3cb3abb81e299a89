/*
 * Manages one account session against a remote HTTP API. It logs in or registers, stores the
 * session encrypted through DpapiStore, refreshes short-lived access tokens, reads the balance and
 * usage logs, and creates top-up payments. Session data lives in the mutable State object. Writes
 * to State go under _gate, and one shared CookieContainer is handed to every per-call
 * HttpClientHandler, so cookies set by one response go out with later requests. Authenticated
 * calls pass through SendAuthenticatedRawAsync, which checks the token first and retries once
 * after a forced refresh on a 401. GetJsonAsync, RequestJsonAsync and SendTopupJsonAsync then
 * unwrap the JSON envelope and turn failures into InvalidOperationException messages. Network
 * results are written back only if State is still the same object they started from.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CodexLauncher
{
    /// <summary>
    /// Holds one session at a time. ClearSession replaces State with a new object, which is why the
    /// async paths compare object identity before they write results back.
    /// </summary>
    internal sealed class AccountService
    {
        /// <summary>
        /// MaxJsonLength is raised to Int32.MaxValue so that large log or top-up responses do not
        /// go over JavaScriptSerializer's default length limit, which would make deserialization
        /// throw.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
        /// <summary>
        /// This one container is given to every HttpClientHandler created below. Cookies set by the
        /// login or refresh responses therefore go out with later requests, and LoadSessionFromDisk
        /// refills it from the saved cookie header.
        /// </summary>
        private readonly CookieContainer _cookies = new CookieContainer();
        /// <summary>
        /// Guards the synchronous sections that write State and the session file. It is a Monitor
        /// lock, so SaveSessionToDisk can take it again from inside another _gate section without
        /// deadlocking.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Single-flight gate for token refresh. Concurrent callers that find the token near expiry
        /// queue here, so only one refresh request goes out at a time.
        /// </summary>
        private readonly SemaphoreSlim _authRefreshGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serializes balance refreshes so that overlapping calls do not race on State or on the
        /// staleness timestamp.
        /// </summary>
        private readonly SemaphoreSlim _balanceRefreshGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// UTC time of the last balance result that was applied. MinValue stands for "never", so
        /// any staleness check passes; login and ClearSession reset it to MinValue.
        /// </summary>
        private DateTime _balanceRefreshedUtc = DateTime.MinValue;
        /// <summary>
        /// Public and replaceable. Code that holds an older reference keeps reading that object
        /// after ClearSession swaps in a new one.
        /// </summary>
        public SessionState State = new SessionState();
        /// <summary>
        /// Quota units per one currency unit, used for every money text. With 500000, a quota of
        /// 1250000 is shown as $2.50.
        /// </summary>
        public double QuotaPerUnit = 500000.0;

        /// <summary>
        /// Restores State from the protected session file. The empty catch swallows every failure:
        /// a missing file, an unprotect error or malformed JSON. Any assignments made before a
        /// failure stay in place.
        /// </summary>
        public void LoadSessionFromDisk()
        {
            try
            {
                if (!System.IO.File.Exists(AppPaths.SessionPath)) return;
                string protectedText = System.IO.File.ReadAllText(AppPaths.SessionPath, Encoding.UTF8);
                string json = DpapiStore.Unprotect(protectedText);
                // DeserializeObject returns a Dictionary only for a JSON object. A top-level array
                // or scalar gives null here, and the load stops with State untouched.
                Dictionary<string, object> d = _json.DeserializeObject(json) as Dictionary<string, object>;
                if (d == null) return;
                // A missing key becomes false, null or 0 through the Get helpers rather than
                // throwing, so an older or partial file still loads.
                State.LoggedIn = GetBool(d, "loggedIn");
                State.BaseUrl = GetString(d, "baseUrl");
                State.Username = GetString(d, "username");
                State.DisplayName = GetString(d, "displayName");
                State.UserId = GetString(d, "userId");
                State.CookieHeader = GetString(d, "cookieHeader");
                State.AccessToken = GetString(d, "accessToken");
                State.AccessExpiresAt = GetLong(d, "accessExpiresAt");
                State.AuthSessionId = GetString(d, "authSessionId");
                State.Quota = GetLong(d, "quota");
                State.UsedQuota = GetLong(d, "usedQuota");
                // Money texts are not saved to the file. They are rebuilt from the restored quota
                // values using the current QuotaPerUnit.
                ApplyMoneyTexts();
                // The cookies are put back into the container so a restored session sends them
                // again. Without BaseUrl there is no Uri to attach them to, so the step is
                // skipped.
                if (!String.IsNullOrWhiteSpace(State.CookieHeader) && !String.IsNullOrWhiteSpace(State.BaseUrl))
                {
                    ApplyCookieHeader(State.BaseUrl, State.CookieHeader);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes a snapshot of State under _gate, protected by DpapiStore, over the session file.
        /// Exceptions from serialization, protection or file I/O reach the caller. Null strings are
        /// written as empty strings, so the file reloads them as "" rather than null.
        /// </summary>
        public void SaveSessionToDisk()
        {
            lock (_gate)
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                d["loggedIn"] = State.LoggedIn;
                d["baseUrl"] = State.BaseUrl ?? "";
                d["username"] = State.Username ?? "";
                d["displayName"] = State.DisplayName ?? "";
                d["userId"] = State.UserId ?? "";
                d["cookieHeader"] = State.CookieHeader ?? "";
                d["accessToken"] = State.AccessToken ?? "";
                d["accessExpiresAt"] = State.AccessExpiresAt;
                d["authSessionId"] = State.AuthSessionId ?? "";
                d["quota"] = State.Quota;
                d["usedQuota"] = State.UsedQuota;
                string json = _json.Serialize(d);
                string protectedText = DpapiStore.Protect(json);
                System.IO.File.WriteAllText(AppPaths.SessionPath, protectedText, Encoding.UTF8);
            }
        }

        /// <summary>
        /// State is replaced with a new object instead of having its fields cleared. In-flight
        /// refreshes that captured the old reference then see the change and drop their results. A
        /// failure to delete the file is ignored.
        /// </summary>
        public void ClearSession()
        {
            lock (_gate)
            {
                State = new SessionState();
                _balanceRefreshedUtc = DateTime.MinValue;
                try { if (System.IO.File.Exists(AppPaths.SessionPath)) System.IO.File.Delete(AppPaths.SessionPath); } catch { }
            }
        }

        /// <summary>
        /// Posts the credentials as JSON to /api/user/login and builds State from the response.
        /// That covers the user id from several key spellings, an optional access token, its expiry
        /// and session id for token auth, and the merged cookie header. The method throws a
        /// user-facing InvalidOperationException for blank credentials, an HTTP or envelope
        /// failure, an account that requires a second factor, or a missing user id. In each of
        /// those cases State is left unchanged.
        /// </summary>
        public async Task LoginAsync(string baseUrl, string username, string password)
        {
            baseUrl = NormalizeBase(baseUrl);
            if (String.IsNullOrWhiteSpace(username) || String.IsNullOrWhiteSpace(password)) throw new InvalidOperationException("请输入用户名和密码。");
            // The handler shares _cookies, so Set-Cookie headers from the login response land in
            // the common container and CaptureCookieHeader can read them back.
            HttpClientHandler handler = new HttpClientHandler();
            handler.CookieContainer = _cookies;
            handler.UseCookies = true;
            handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // No user id is passed, because the id is only known once this response arrives.
            using (handler)
            using (HttpClient http = CreateClient(handler, baseUrl, null))
            {
                string body = _json.Serialize(new Dictionary<string, object> { { "username", username }, { "password", password } });
                using (HttpResponseMessage resp = await http.PostAsync(baseUrl + "/api/user/login", new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false))
                {
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // ParseHttpEnvelope throws on a body that is not JSON, so the success check
                    // below always works on a parsed dictionary.
                    Dictionary<string, object> envelope = ParseHttpEnvelope(text, (int)resp.StatusCode, "登录失败，请检查用户名、密码和服务地址。");
                    if (!resp.IsSuccessStatusCode || !GetBool(envelope, "success"))
                    {
                        throw new InvalidOperationException(ApiFailureMessage(envelope, (int)resp.StatusCode, "登录失败，请检查用户名、密码和服务地址。"));
                    }
                    Dictionary<string, object> data = GetDictionary(envelope, "data");
                    // A second-factor requirement is rejected before any state is written.
                    if (data != null && GetBool(data, "require_2fa"))
                    {
                        throw new InvalidOperationException("该账号需要 2FA。请先在网页完成二次验证，或关闭 2FA 后再用启动器登录。");
                    }
                    Dictionary<string, object> user = GetDictionary(data, "user");
                    // Takes the first non-blank id among the data and nested user keys. For data
                    // {"user":{"id":42}}, GetString turns the number into "42".
                    string userId = FirstNonBlank(
                        GetString(data, "id"),
                        GetString(data, "user_id"),
                        GetString(data, "userId"),
                        GetString(user, "id"),
                        GetString(user, "user_id"),
                        GetString(user, "userId"));
                    // Fails if none of the six id keys holds a non-blank value.
                    if (String.IsNullOrWhiteSpace(userId)) throw new InvalidOperationException("登录响应缺少用户信息，请确认 New API 已完整更新后重试。");
                    // Because ?? only skips null, an empty access_token string is kept and the
                    // camelCase key is not consulted. An empty token makes IsModernAuthentication
                    // false.
                    string accessToken = GetString(data, "access_token") ?? GetString(data, "accessToken") ?? "";
                    // The expiry is a Unix time in seconds. The camelCase key is tried only when
                    // the snake_case value is missing or not positive.
                    long accessExpiresAt = GetLong(data, "access_expires_at");
                    if (accessExpiresAt <= 0) accessExpiresAt = GetLong(data, "accessExpiresAt");
                    Dictionary<string, object> session = GetDictionary(data, "session");
                    // Without both a token and a session id, later requests use cookies and the
                    // New-Api-User header only, and no token refresh or retry happens.
                    string authSessionId = GetString(session, "sid") ?? GetString(session, "id") ?? "";
                    // Combines the cookies already in the container with this response's
                    // Set-Cookie values, writes them back into the container and keeps the string
                    // for persistence.
                    string cookieHeader = CaptureCookieHeader(resp, baseUrl);
                    // Resetting _balanceRefreshedUtc inside the same lock makes the next
                    // stale-only balance refresh run at once for the new account.
                    lock (_gate)
                    {
                        State.LoggedIn = true;
                        State.BaseUrl = baseUrl;
                        State.Username = username;
                        State.DisplayName = FirstNonBlank(
                            GetString(user, "display_name"),
                            GetString(user, "displayName"),
                            GetString(data, "display_name"),
                            GetString(data, "displayName"),
                            username);
                        State.UserId = userId;
                        State.CookieHeader = cookieHeader;
                        State.AccessToken = accessToken;
                        State.AccessExpiresAt = accessExpiresAt;
                        State.AuthSessionId = authSessionId;
                        _balanceRefreshedUtc = DateTime.MinValue;
                    }
                    // Called after the lock is released. SaveSessionToDisk takes _gate itself.
                    SaveSessionToDisk();
                }
            }
        }

        /// <summary>
        /// Refreshes without a staleness check, but still waits behind any refresh already running.
        /// </summary>
        public async Task RefreshBalanceAsync()
        {
            await RefreshBalanceCoreAsync(0).ConfigureAwait(false);
        }

        /// <summary>
        /// Negative ages are clamped to 0, which means refresh unconditionally. With 5000, a call
        /// within 5 seconds of the last applied refresh returns without a request.
        /// </summary>
        public async Task RefreshBalanceIfStaleAsync(int minimumAgeMilliseconds)
        {
            await RefreshBalanceCoreAsync(Math.Max(0, minimumAgeMilliseconds)).ConfigureAwait(false);
        }

        /// <summary>
        /// The staleness check sits inside the gate. A caller that waited behind a running refresh
        /// therefore sees its new timestamp and returns. Failures from EnsureLoggedIn or the
        /// request reach the caller, and the gate is released in finally in every case.
        /// </summary>
        private async Task RefreshBalanceCoreAsync(int minimumAgeMilliseconds)
        {
            await _balanceRefreshGate.WaitAsync().ConfigureAwait(false);
            try
            {
                EnsureLoggedIn();
                if (minimumAgeMilliseconds > 0 &&
                    DateTime.UtcNow - _balanceRefreshedUtc < TimeSpan.FromMilliseconds(minimumAgeMilliseconds))
                {
                    return;
                }
                // The State reference and its identity are captured before the await, so they can
                // be compared once the response is back.
                SessionState observedState = State;
                string observedUserId = observedState.UserId ?? "";
                string observedBaseUrl = observedState.BaseUrl ?? "";
                // The millisecond query value makes each URL unique. Together with the no-cache
                // headers, this keeps intermediaries from serving an older balance.
                Dictionary<string, object> data = await GetJsonAsync(
                    "/api/user/self?codexlink_ts=" + UnixNowMilliseconds().ToString()).ConfigureAwait(false);
                long quota = GetLong(data, "quota");
                long usedQuota = GetLong(data, "used_quota");
                // The camelCase key is tried only when the snake_case value reads as 0.
                if (usedQuota == 0) usedQuota = GetLong(data, "usedQuota");
                // Fields the response lacks fall back to the values already in State.
                string username = GetString(data, "username") ?? State.Username;
                string displayName = GetString(data, "display_name") ?? GetString(data, "displayName") ?? username;
                string userId = GetString(data, "id") ?? GetString(data, "user_id") ?? State.UserId;
                lock (_gate)
                {
                    // A completed network refresh must not repaint or win over
                    // a different session after the user signs out/in.
                    if (!ReferenceEquals(State, observedState) ||
                        !State.LoggedIn ||
                        !String.Equals(State.UserId ?? "", observedUserId, StringComparison.Ordinal) ||
                        !String.Equals(State.BaseUrl ?? "", observedBaseUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    // Quota values are written exactly as returned, and ApplyMoneyTexts below
                    // turns them into display texts.
                    State.Quota = quota;
                    State.UsedQuota = usedQuota;
                    State.Username = username ?? State.Username;
                    State.DisplayName = displayName ?? State.DisplayName;
                    if (!String.IsNullOrWhiteSpace(userId)) State.UserId = userId;
                    // Local time in a fixed format, used for display through BalancePayload.
                    State.RefreshedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    ApplyMoneyTexts();
                    // The timestamp moves only when a result is applied. A dropped result leaves
                    // the next stale-only call free to refresh.
                    _balanceRefreshedUtc = DateTime.UtcNow;
                    SaveSessionToDisk();
                }
            }
            finally
            {
                _balanceRefreshGate.Release();
            }
        }

        /// <summary>
        /// Works out the cost and token counts of one finished request. The request dictionary may
        /// carry model, inputTokens, outputTokens, totalTokens and observedAt in Unix milliseconds.
        /// When logged out it returns a fixed placeholder. Otherwise it searches recent consumption
        /// logs around observedAt, takes the closest matching entry and refreshes the balance. It
        /// then merges the entry's quota and tokens with the reported counts, using the reported
        /// ones as fallback. Failures of the log lookup or the balance refresh are swallowed.
        /// </summary>
        public async Task<Dictionary<string, object>> ResolveUsageAsync(Dictionary<string, object> request)
        {
            string model = GetString(request, "model") ?? "";
            // A costQuota of -1 together with costReady false tells the caller that no cost is
            // known.
            if (!State.LoggedIn)
            {
                long noLoginInput = GetLong(request, "inputTokens");
                long noLoginOutput = GetLong(request, "outputTokens");
                long noLoginTotal = GetLong(request, "totalTokens");
                // The total is derived when not supplied. For example, 1200 input plus 300 output
                // gives 1500.
                if (noLoginTotal <= 0) noLoginTotal = noLoginInput + noLoginOutput;
                return new Dictionary<string, object>
                {
                    { "ok", true },
                    { "costReady", false },
                    { "costText", "需登录" },
                    { "costQuota", -1 },
                    { "balanceText", "未登录" },
                    { "usedText", "--" },
                    { "quota", 0 },
                    { "usedQuota", 0 },
                    { "username", "" },
                    { "loggedIn", false },
                    { "totalTokens", noLoginTotal }
                };
            }
            // A missing or non-positive observedAt falls back to the current time.
            long observedMillis = GetLong(request, "observedAt");
            if (observedMillis <= 0)
            {
                observedMillis = UnixNowMilliseconds();
            }
            // Search window from 180 seconds before to 30 seconds after the observation, clamped
            // at 0. For example, observedAt 1000000 ms gives 1000 s and the window 820 to 1030.
            long observedUnix = observedMillis / 1000;
            long start = Math.Max(0, observedUnix - 180);
            long end = observedUnix + 30;
            long costQuota = -1;
            long inputTokens = 0, outputTokens = 0;
            string responseModel = model, logId = "";
            try
            {
                // Uses the type=2 filter, first page, up to 50 entries inside the window.
                string url = "/api/log/self?type=2&p=1&page_size=50&start_timestamp=" + start + "&end_timestamp=" + end;
                Dictionary<string, object> r = await GetJsonAsync(url).ConfigureAwait(false);
                List<Dictionary<string, object>> items = ExtractItems(r);
                // MatchLogItem returns null when nothing qualifies within 300 seconds, and
                // costQuota then stays -1.
                Dictionary<string, object> matched = MatchLogItem(items, model, observedUnix);
                if (matched != null)
                {
                    costQuota = GetLong(matched, "quota");
                    inputTokens = ExtractLogPromptTokens(matched);
                    outputTokens = ExtractLogCompletionTokens(matched);
                    responseModel = GetString(matched, "model_name") ?? GetString(matched, "model") ?? model;
                    logId = GetString(matched, "id") ?? "";
                }
            }
            catch { costQuota = -1; }
            // The balance is refreshed every time, so the returned balanceText can reflect the new
            // charge. If the refresh fails, the previous texts are returned.
            try { await RefreshBalanceAsync().ConfigureAwait(false); } catch { }
            // Fall back to the engine's reported token counts.
            long reportedInput = GetLong(request, "inputTokens");
            long reportedOutput = GetLong(request, "outputTokens");
            long totalTokens = GetLong(request, "totalTokens");
            // Log token counts are used when positive. Otherwise the engine's reported counts are
            // used.
            long finalInput = inputTokens > 0 ? inputTokens : reportedInput;
            long finalOutput = outputTokens > 0 ? outputTokens : reportedOutput;
            if (totalTokens <= 0) totalTokens = finalInput + finalOutput;
            string costText;
            bool costReady = costQuota >= 0;
            if (costReady)
            {
                // The exact cost comes from the log quota. For example, 1250 / 500000 = 0.0025
                // gives "$0.0025".
                costText = FormatMoney(costQuota / QuotaPerUnit);
            }
            else
            {
                // Negative counts are floored to 0 so they cannot lower the estimate.
                if (finalInput < 0) finalInput = 0;
                if (finalOutput < 0) finalOutput = 0;
                // Estimate at fixed rates of 2.5 per million input tokens and 10 per million
                // output tokens. For example, 1000000 input and 100000 output gives 2.5 + 1.0 =
                // 3.5, shown with an approximation prefix as $3.50. Zero tokens give the pending
                // text.
                double approx = (finalInput / 1000000.0) * 2.5 + (finalOutput / 1000000.0) * 10.0;
                costText = approx > 0 ? "约 " + FormatMoney(approx) : "结算中…";
            }
            // State is read here without taking _gate, so these fields reflect whatever the
            // refresh above left.
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "costReady", costReady },
                { "costText", costText },
                { "costQuota", costQuota },
                { "balanceText", State.BalanceText },
                { "usedText", State.UsedText },
                { "quota", State.Quota },
                { "usedQuota", State.UsedQuota },
                { "username", State.Username },
                { "loggedIn", State.LoggedIn },
                { "inputTokens", finalInput },
                { "outputTokens", finalOutput },
                { "totalTokens", totalTokens },
                { "model", responseModel ?? "" },
                { "logId", logId ?? "" }
            };
        }

        /// <summary>
        /// Lists consumption log entries from the last max(30, secondsBack) seconds up to 5 seconds
        /// ahead, at most 20, and keeps those with positive tokens or quota. Logged-out sessions
        /// and any failure give an empty list.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> PollRecentUsageLogsAsync(int secondsBack)
        {
            List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();
            if (!State.LoggedIn) return results;
            try
            {
                long now = UnixNow();
                // For example, secondsBack 10 still searches 30 seconds back. A negative start is
                // clamped to 0.
                long start = Math.Max(0, now - Math.Max(30, secondsBack));
                string url = "/api/log/self?type=2&p=1&page_size=20&start_timestamp=" + start + "&end_timestamp=" + (now + 5);
                Dictionary<string, object> r = await GetJsonAsync(url).ConfigureAwait(false);
                List<Dictionary<string, object>> items = ExtractItems(r);
                foreach (Dictionary<string, object> item in items)
                {
                    long tin = ExtractLogPromptTokens(item);
                    long tout = ExtractLogCompletionTokens(item);
                    long quota = GetLong(item, "quota");
                    long total = tin + tout;
                    // Entries with neither tokens nor quota are left out.
                    if (total > 0 || quota > 0)
                    {
                        results.Add(new Dictionary<string, object>
                        {
                            { "id", GetString(item, "id") ?? "" },
                            { "model", GetString(item, "model_name") ?? GetString(item, "model") ?? "" },
                            { "created_at", GetLong(item, "created_at") > 0 ? GetLong(item, "created_at") : GetLong(item, "createdAt") },
                            { "inputTokens", tin },
                            { "outputTokens", tout },
                            { "totalTokens", total },
                            { "quota", quota },
                            { "costText", quota >= 0 ? FormatMoney(quota / QuotaPerUnit) : "结算中…" },
                            { "balanceText", State.BalanceText }
                        });
                    }
                }
            }
            catch { }
            return results;
        }

        /// <summary>
        /// A snapshot of State for display, tagged with type "balance". The anonymous object is
        /// read at call time, not kept up to date.
        /// </summary>
        public object BalancePayload()
        {
            return new
            {
                type = "balance",
                loggedIn = State.LoggedIn,
                username = State.Username,
                displayName = State.DisplayName,
                balanceText = State.BalanceText,
                usedText = State.UsedText,
                quota = State.Quota,
                usedQuota = State.UsedQuota,
                refreshedAt = State.RefreshedAt
            };
        }

        /// <summary>
        /// Checks the input locally, posts the registration, then logs in with the same
        /// credentials. On success this leaves a logged-in, saved session. The affCode is sent only
        /// when non-blank.
        /// </summary>
        public async Task RegisterAsync(string baseUrl, string username, string password, string email, string verificationCode, string affCode)
        {
            baseUrl = NormalizeBase(baseUrl);
            if (String.IsNullOrWhiteSpace(username) || String.IsNullOrWhiteSpace(password)) throw new InvalidOperationException("请输入用户名和密码。");
            // The length is counted in UTF-16 characters, so 8 to 20 inclusive passes.
            if (password.Length < 8 || password.Length > 20) throw new InvalidOperationException("密码长度需为 8-20 位。");
            if (String.IsNullOrWhiteSpace(email)) throw new InvalidOperationException("请填写邮箱。");
            if (String.IsNullOrWhiteSpace(verificationCode)) throw new InvalidOperationException("请填写邮箱验证码。");

            Dictionary<string, object> body = new Dictionary<string, object>
            {
                { "username", username },
                { "password", password },
                { "email", email },
                { "verification_code", verificationCode }
            };
            if (!String.IsNullOrWhiteSpace(affCode)) body["aff_code"] = affCode;

            HttpClientHandler handler = new HttpClientHandler();
            handler.CookieContainer = _cookies;
            handler.UseCookies = true;
            handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (handler)
            using (HttpClient http = CreateClient(handler, baseUrl, null))
            {
                string json = _json.Serialize(body);
                using (HttpResponseMessage resp = await http.PostAsync(baseUrl + "/api/user/register", new StringContent(json, Encoding.UTF8, "application/json")).ConfigureAwait(false))
                {
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Dictionary<string, object> envelope = ParseHttpEnvelope(text, (int)resp.StatusCode, "注册服务暂时不可用，请稍后重试。");
                    // Only the envelope's success flag is checked here, not the HTTP status. A
                    // server message is passed through as is.
                    if (!GetBool(envelope, "success"))
                    {
                        string registerMessage = GetString(envelope, "message");
                        // When the server gives no message, the error shows the status and at most
                        // 180 characters of the body.
                        if (registerMessage == null) registerMessage = "注册失败 HTTP " + (int)resp.StatusCode + ": " + Trim(text, 180);
                        throw new InvalidOperationException(registerMessage);
                    }
                }
            }
            // If this login fails after registration succeeded, its exception reaches the caller
            // even though the account now exists.
            await LoginAsync(baseUrl, username, password).ConfigureAwait(false);
        }

        /// <summary>
        /// Asks the server to email a verification code. Only the envelope's success flag decides
        /// the outcome, and the error text prefers the server message.
        /// </summary>
        public async Task SendEmailCodeAsync(string baseUrl, string email)
        {
            baseUrl = NormalizeBase(baseUrl);
            if (String.IsNullOrWhiteSpace(email)) throw new InvalidOperationException("请填写邮箱。");
            // EscapeDataString encodes characters such as '+' and '@', so the address arrives
            // intact in the query string.
            string url = baseUrl + "/api/verification?email=" + Uri.EscapeDataString(email);
            HttpClientHandler handler = new HttpClientHandler();
            handler.CookieContainer = _cookies;
            handler.UseCookies = true;
            handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (handler)
            using (HttpClient http = CreateClient(handler, baseUrl, null))
            {
                using (HttpResponseMessage resp = await http.GetAsync(url).ConfigureAwait(false))
                {
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Dictionary<string, object> envelope = ParseHttpEnvelope(text, (int)resp.StatusCode, "发送验证码失败，请稍后重试。");
                    if (!GetBool(envelope, "success")) throw new InvalidOperationException(GetString(envelope, "message") ?? "发送验证码失败: " + Trim(text, 180));
                }
            }
        }

        /// <summary>
        /// Generic authenticated call. Non-2xx statuses and an explicit success=false throw, while
        /// an envelope with no success key counts as success on 2xx. A dictionary in data is
        /// returned directly; other data, such as an array, string or number, is wrapped under
        /// "value"; with no data key the whole envelope is returned.
        /// </summary>
        public async Task<Dictionary<string, object>> RequestJsonAsync(string method, string relativePath, object body = null)
        {
            EnsureLoggedIn();
            Tuple<int, string> result = await SendAuthenticatedRawAsync(method, relativePath, body).ConfigureAwait(false);
            int statusCode = result.Item1;
            string text = result.Item2;
            Dictionary<string, object> envelope = ParseHttpEnvelope(text, statusCode, "请求失败，请稍后重试。");
            if (statusCode < 200 || statusCode >= 300 || (envelope.ContainsKey("success") && !GetBool(envelope, "success")))
            {
                throw new InvalidOperationException(ApiFailureMessage(envelope, statusCode, "请求失败，请稍后重试。"));
            }
            object dataObj = envelope.ContainsKey("data") ? envelope["data"] : envelope;
            Dictionary<string, object> data = dataObj as Dictionary<string, object>;
            return data ?? new Dictionary<string, object> { { "value", dataObj } };
        }

        /// <summary>
        /// Returns the top-up info dictionary, which CalculateAmountAsync reads its discount map
        /// from.
        /// </summary>
        public Task<Dictionary<string, object>> GetTopupInfoAsync()
        {
            return RequestJsonAsync("GET", "/api/user/topup/info");
        }

        /// <summary>
        /// Asks the server for the payable amount of an integer top-up and returns data as
        /// invariant text. For example, data 7.3 gives "7.3". A missing or blank data value throws.
        /// </summary>
        public async Task<string> CalculateTopupAmountAsync(int amount)
        {
            if (amount <= 0) throw new InvalidOperationException("请输入有效的充值金额。");
            Dictionary<string, object> result = await SendTopupJsonAsync("/api/user/amount", new
            {
                amount = amount
            }).ConfigureAwait(false);
            object data = result.ContainsKey("data") ? result["data"] : null;
            string text = data == null ? "" : Convert.ToString(data, System.Globalization.CultureInfo.InvariantCulture);
            if (String.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("未能计算待支付金额。");
            return text;
        }

        /// <summary>
        /// Creates a checkout. It expects an envelope with a top-level url and a data dictionary of
        /// form fields, and it throws unless both are present.
        /// </summary>
        public async Task<Dictionary<string, object>> CreateTopupCheckoutAsync(int amount, string paymentMethod)
        {
            if (amount <= 0) throw new InvalidOperationException("请输入有效的充值金额。");
            if (String.IsNullOrWhiteSpace(paymentMethod)) throw new InvalidOperationException("请选择付款方式。");
            Dictionary<string, object> response = await SendTopupJsonAsync("/api/user/pay", new
            {
                amount = amount,
                payment_method = paymentMethod.Trim()
            }).ConfigureAwait(false);
            string checkoutUrl = GetString(response, "url");
            Dictionary<string, object> fields = response.ContainsKey("data") ? response["data"] as Dictionary<string, object> : null;
            if (String.IsNullOrWhiteSpace(checkoutUrl) || fields == null) throw new InvalidOperationException("付款页面创建失败，请稍后重试。");
            return new Dictionary<string, object>
            {
                { "url", checkoutUrl },
                { "fields", fields }
            };
        }

        /// <summary>
        /// Truncates the amount toward zero to whole units, so 9.99 becomes 9. Amounts below 1
        /// become 0, and CalculateTopupAmountAsync rejects them. The method makes two requests: one
        /// for the payable total and one for the top-up info with its discount map, keyed by the
        /// unit count as text.
        /// </summary>
        public async Task<TopupCalculation> CalculateAmountAsync(decimal amount, string method)
        {
            int units = (int)Math.Truncate(amount);
            string text = await CalculateTopupAmountAsync(units).ConfigureAwait(false);
            // Decimal.Parse throws FormatException when the server's text is not numeric.
            // NumberStyles.Number allows a sign and group separators but no exponent.
            decimal total = Decimal.Parse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture);
            Dictionary<string, object> discounts = GetDictionary(await GetTopupInfoAsync().ConfigureAwait(false), "discount");
            string key = units.ToString(System.Globalization.CultureInfo.InvariantCulture);
            double discount = 1.0;
            if (discounts != null && discounts.ContainsKey(key))
            {
                try { discount = Convert.ToDouble(discounts[key], System.Globalization.CultureInfo.InvariantCulture); } catch { discount = 1.0; }
            }
            // A ratio outside (0, 1] falls back to 1, which also prevents the division below by
            // zero.
            if (discount <= 0 || discount > 1) discount = 1.0;
            // The original price is the total divided by the ratio. For example, total 8.00 with
            // discount 0.8 gives 10.00.
            return new TopupCalculation
            {
                method = method ?? "",
                amount = units,
                total = total,
                settlement = total,
                original = Math.Round(total / (decimal)discount, 2),
                discount = discount
            };
        }

        /// <summary>
        /// Creates a checkout for the truncated amount and folds its form fields into a GET URL.
        /// PricingCents is units × 100, so 10 gives 1000. PaymentCents comes from the fields' money
        /// value, truncated by the cast, so 72.345 gives 7234. An unparsable money value gives 0.
        /// Status starts as "UNPAID", and the QR text is the payment URL itself.
        /// </summary>
        public async Task<TopupPayment> CreatePaymentAsync(decimal amount, int channel, string method, string channelCode)
        {
            decimal units = Math.Truncate(amount);
            Dictionary<string, object> created = await CreateTopupCheckoutAsync((int)units, method).ConfigureAwait(false);
            // CreateTopupCheckoutAsync only returns after checking that fields is a dictionary, so
            // this cast matches what it stored.
            Dictionary<string, object> fields = (Dictionary<string, object>)created["fields"];
            string payUrl = BuildCheckoutUrl(Convert.ToString(created["url"]), fields);
            string money = GetString(fields, "money") ?? "";
            decimal total;
            Decimal.TryParse(money, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out total);
            return new TopupPayment
            {
                DisplayOrderNo = GetString(fields, "out_trade_no") ?? "",
                PaymentChannel = channel,
                Amount = units.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
                Total = money,
                Settlement = money,
                Status = "UNPAID",
                PricingCents = (long)(units * 100),
                PricingCurrency = "USD",
                PaymentCents = (long)(total * 100),
                PaymentCurrency = "CNY",
                TokenPaymentUrl = payUrl,
                QrCodeText = payUrl,
                PaymentParams = fields
            };
        }

        internal static string BuildCheckoutUrl(string url, Dictionary<string, object> fields)
        {
            List<string> query = new List<string>();
            foreach (KeyValuePair<string, object> field in fields)
            {
                query.Add(Uri.EscapeDataString(field.Key) + "=" + Uri.EscapeDataString(Convert.ToString(field.Value, System.Globalization.CultureInfo.InvariantCulture) ?? ""));
            }
            return url + (url.Contains("?") ? "&" : "?") + String.Join("&", query.ToArray());
        }

        /// <summary>
        /// Authenticated POST for top-up endpoints, with a stricter failure test than GetJsonAsync.
        /// Any non-2xx status, success=false, or a non-empty message other than "success" (in any
        /// case) fails. The full envelope is returned on success because callers read url and data
        /// from it.
        /// </summary>
        private async Task<Dictionary<string, object>> SendTopupJsonAsync(string relativePath, object body)
        {
            EnsureLoggedIn();
            Tuple<int, string> result = await SendAuthenticatedRawAsync("POST", relativePath, body).ConfigureAwait(false);
            int statusCode = result.Item1;
            string text = result.Item2;
            Dictionary<string, object> envelope = ParseHttpEnvelope(text, statusCode, "充值服务暂时不可用，请稍后重试。");
            if (statusCode < 200 || statusCode >= 300)
            {
                throw new InvalidOperationException(ApiFailureMessage(envelope, statusCode, "充值服务暂时不可用，请稍后重试。"));
            }
            string message = GetString(envelope, "message") ?? "";
            bool failed = (envelope.ContainsKey("success") && !GetBool(envelope, "success"))
                || (!String.IsNullOrWhiteSpace(message) && !String.Equals(message, "success", StringComparison.OrdinalIgnoreCase));
            if (failed)
            {
                // The error text prefers data when present, converted to a string, over message.
                // It then passes through PublicMessageSanitizer.ToChinese.
                string nested = envelope.ContainsKey("data") && envelope["data"] != null
                    ? Convert.ToString(envelope["data"], System.Globalization.CultureInfo.InvariantCulture)
                    : message;
                throw new InvalidOperationException(String.IsNullOrWhiteSpace(nested) ? "充值请求失败，请稍后重试。" : PublicMessageSanitizer.ToChinese(nested));
            }
            return envelope;
        }

        /// <summary>
        /// Authenticated GET. A non-dictionary data value becomes an empty dictionary, and the
        /// whole envelope is used when there is no data key.
        /// </summary>
        private async Task<Dictionary<string, object>> GetJsonAsync(string relativePath)
        {
            EnsureLoggedIn();
            Tuple<int, string> result = await SendAuthenticatedRawAsync("GET", relativePath, null).ConfigureAwait(false);
            int statusCode = result.Item1;
            string text = result.Item2;
            Dictionary<string, object> envelope = ParseHttpEnvelope(text, statusCode, "读取账户信息失败，请稍后重试。");
            if (statusCode < 200 || statusCode >= 300 || (envelope.ContainsKey("success") && !GetBool(envelope, "success")))
            {
                throw new InvalidOperationException(ApiFailureMessage(envelope, statusCode, "读取账户信息失败，请稍后重试。"));
            }
            object dataObj = envelope.ContainsKey("data") ? envelope["data"] : envelope;
            return dataObj as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Sends one request with the credentials currently in State and returns the status code
        /// and body without judging them. A 401 on the first attempt, in a token-auth session,
        /// forces a token refresh and one retry. The second attempt's result is returned whatever
        /// its status. Transport errors such as timeouts propagate.
        /// </summary>
        private async Task<Tuple<int, string>> SendAuthenticatedRawAsync(string method, string relativePath, object body)
        {
            await EnsureFreshAccessTokenAsync(false).ConfigureAwait(false);
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // A forced refresh throws AccountAuthRequiredException if the server refuses it,
                // so the retry only runs with a new token.
                if (attempt > 0) await EnsureFreshAccessTokenAsync(true).ConfigureAwait(false);
                HttpClientHandler handler = new HttpClientHandler();
                handler.CookieContainer = _cookies;
                handler.UseCookies = true;
                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (handler)
                using (HttpClient http = CreateClient(handler, State.BaseUrl, State.UserId, State.AccessToken, State.AuthSessionId))
                using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), State.BaseUrl + relativePath))
                {
                    if (String.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
                    {
                        // Balance/log readers must observe the canonical token
                        // counters immediately after settlement, not a cached copy.
                        request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache, no-store");
                        request.Headers.TryAddWithoutValidation("Pragma", "no-cache");
                    }
                    if (!String.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
                    {
                        // A non-GET request with no body still sends "{}" as JSON.
                        string json = body == null ? "{}" : _json.Serialize(body);
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    }
                    HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false);
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    int statusCode = (int)response.StatusCode;
                    // The response is disposed once its body is read, so only the status and text
                    // leave this loop.
                    response.Dispose();
                    // Cookie-only sessions have nothing to refresh, so their 401 goes straight
                    // back to the caller.
                    if (statusCode == 401 && attempt == 0 && IsModernAuthentication()) continue;
                    return Tuple.Create(statusCode, text);
                }
            }
            throw new AccountSessionExpiredException("登录会话已过期，请重新登录。");
        }

        /// <summary>
        /// Refreshes the access token when it expires within 60 seconds, or whenever force is true.
        /// It is a no-op for cookie-only sessions. A non-positive expiry counts as not expiring
        /// unless forced. For example, with now+45 a refresh is sent, and with now+120 it is
        /// skipped. The refresh posts "{}" with cookies and X-Auth-Session but no bearer token or
        /// user header. A rejection throws AccountAuthRequiredException, and a reply without a
        /// token throws InvalidOperationException.
        /// </summary>
        private async Task EnsureFreshAccessTokenAsync(bool force)
        {
            if (!IsModernAuthentication()) return;
            long now = UnixNow();
            if (!force && (State.AccessExpiresAt <= 0 || State.AccessExpiresAt > now + 60)) return;

            await _authRefreshGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Another concurrent request may have refreshed while this caller
                // waited for the single-flight gate.
                now = UnixNow();
                if (!force && State.AccessExpiresAt > now + 60) return;
                // Captured so a sign-out during the request can be detected before writing.
                SessionState observedState = State;

                HttpClientHandler handler = new HttpClientHandler();
                handler.CookieContainer = _cookies;
                handler.UseCookies = true;
                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (handler)
                using (HttpClient http = CreateClient(handler, State.BaseUrl, null, null, State.AuthSessionId))
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, State.BaseUrl + "/api/user/auth/refresh"))
                {
                    request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                    using (HttpResponseMessage resp = await http.SendAsync(request).ConfigureAwait(false))
                    {
                        string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // Non-JSON bodies throw here, before the status check below.
                        Dictionary<string, object> envelope = ParseHttpEnvelope(text, (int)resp.StatusCode, "登录会话已过期，请重新登录。");
                        if (!resp.IsSuccessStatusCode || !GetBool(envelope, "success"))
                        {
                            throw new AccountAuthRequiredException(ApiFailureMessage(envelope, (int)resp.StatusCode, "登录会话已过期，请重新登录。"));
                        }
                        Dictionary<string, object> data = GetDictionary(envelope, "data");
                        string accessToken = GetString(data, "access_token") ?? GetString(data, "accessToken");
                        if (String.IsNullOrWhiteSpace(accessToken))
                        {
                            throw new InvalidOperationException("刷新登录会话失败，请重新登录。");
                        }
                        Dictionary<string, object> user = GetDictionary(data, "user");
                        Dictionary<string, object> session = GetDictionary(data, "session");
                        string cookieHeader = CaptureCookieHeader(resp, State.BaseUrl);
                        lock (_gate)
                        {
                            // A sign-out while the refresh was in flight must not be undone.
                            if (!ReferenceEquals(State, observedState)) return;
                            State.AccessToken = accessToken;
                            // The expiry becomes 0 when the response has neither key, which makes
                            // later non-forced checks skip refreshing.
                            State.AccessExpiresAt = GetLong(data, "access_expires_at");
                            if (State.AccessExpiresAt <= 0) State.AccessExpiresAt = GetLong(data, "accessExpiresAt");
                            // The session id and user id are kept from before when the response
                            // leaves them out.
                            State.AuthSessionId = FirstNonBlank(
                                GetString(session, "sid"),
                                GetString(session, "id"),
                                State.AuthSessionId);
                            State.UserId = FirstNonBlank(
                                GetString(user, "id"),
                                GetString(user, "user_id"),
                                State.UserId);
                            // The saved cookie header is replaced with the merged set from this
                            // response, then persisted together with the new token.
                            State.CookieHeader = cookieHeader;
                            SaveSessionToDisk();
                        }
                    }
                }
            }
            finally
            {
                _authRefreshGate.Release();
            }
        }

        /// <summary>
        /// Token auth applies only when both the token and the session id are non-blank. Otherwise
        /// requests rely on cookies and the user header, with no refresh and no 401 retry.
        /// </summary>
        private bool IsModernAuthentication()
        {
            return !String.IsNullOrWhiteSpace(State.AccessToken) && !String.IsNullOrWhiteSpace(State.AuthSessionId);
        }

        /// <summary>
        /// Whole Unix seconds, with the fraction truncated. These are compared against
        /// AccessExpiresAt and used for log windows.
        /// </summary>
        private static long UnixNow()
        {
            TimeSpan ut = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return (long)ut.TotalSeconds;
        }

        private static long UnixNowMilliseconds()
        {
            TimeSpan ut = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return (long)ut.TotalMilliseconds;
        }

        private static HttpClient CreateClient(HttpClientHandler handler, string baseUrl, string userId, string accessToken = null, string authSessionId = null)
        {
            HttpClient http = new HttpClient(handler);
            http.Timeout = TimeSpan.FromSeconds(30);
            http.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
            http.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Language", "zh-CN,zh;q=0.9");
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "CodexLauncher/1.0");
            if (!String.IsNullOrWhiteSpace(userId)) http.DefaultRequestHeaders.TryAddWithoutValidation("New-Api-User", userId);
            if (!String.IsNullOrWhiteSpace(accessToken)) http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
            if (!String.IsNullOrWhiteSpace(authSessionId)) http.DefaultRequestHeaders.TryAddWithoutValidation("X-Auth-Session", authSessionId);
            try
            {
                Uri u = new Uri(baseUrl);
                http.DefaultRequestHeaders.Referrer = u;
                http.DefaultRequestHeaders.TryAddWithoutValidation("Origin", u.Scheme + "://" + u.Authority);
            }
            catch { }
            return http;
        }

        /// <summary>
        /// Precondition of every authenticated call: logged in, with a base URL and a user id.
        /// </summary>
        private void EnsureLoggedIn()
        {
            if (!State.LoggedIn || String.IsNullOrWhiteSpace(State.BaseUrl) || String.IsNullOrWhiteSpace(State.UserId)) throw new InvalidOperationException("请先登录 New API 账号。");
        }

        /// <summary>
        /// Picks the message from the envelope's message, then error, then the fallback. A 401 or
        /// 429 always replaces it with a fixed text. A 5xx uses a generic server text only when the
        /// envelope had no message, so an error field alone is still replaced. The result passes
        /// through PublicMessageSanitizer.ToChinese.
        /// </summary>
        private static string ApiFailureMessage(Dictionary<string, object> envelope, int statusCode, string fallback)
        {
            string message = GetString(envelope, "message");
            if (String.IsNullOrWhiteSpace(message)) message = GetString(envelope, "error");
            if (String.IsNullOrWhiteSpace(message)) message = fallback;
            if (statusCode == 401) message = "登录会话已过期，请重新登录。";
            else if (statusCode == 429) message = "操作过于频繁，请稍后再试。";
            else if (statusCode >= 500 && String.IsNullOrWhiteSpace(GetString(envelope, "message"))) message = "服务器暂时异常，请稍后重试。";
            return PublicMessageSanitizer.ToChinese(message);
        }

        /// <summary>
        /// Divides by QuotaPerUnit. A value of 0 would give infinity or NaN, which FormatMoney
        /// shows as "$--".
        /// </summary>
        private void ApplyMoneyTexts()
        {
            State.BalanceText = FormatMoney(State.Quota / QuotaPerUnit);
            State.UsedText = FormatMoney(State.UsedQuota / QuotaPerUnit);
        }

        /// <summary>
        /// Shows at least two and at most four decimals in the current culture. For example, 2.5
        /// gives "$2.50" and 0.123456 gives "$0.1235". Some cultures use a comma as the decimal
        /// separator.
        /// </summary>
        public string FormatMoney(double usd)
        {
            if (Double.IsNaN(usd) || Double.IsInfinity(usd)) return "$--";
            return "$" + usd.ToString("0.00##");
        }

        /// <summary>
        /// Among entries that match the model or lie within 30 seconds of observedUnix, picks the
        /// one closest in time. A model matches on a case-insensitive substring in either
        /// direction, and a blank model on either side always matches. The method returns null when
        /// no entry qualifies or the closest is over 300 seconds away. On ties the earlier entry
        /// wins. For example, with model "abc", an "abc-2" entry 100 s away loses to a "zzz" entry
        /// 20 s away.
        /// </summary>
        private static Dictionary<string, object> MatchLogItem(List<Dictionary<string, object>> items, string model, long observedUnix)
        {
            if (items == null || items.Count == 0) return null;
            Dictionary<string, object> best = null;
            long bestDelta = Int64.MaxValue;
            foreach (Dictionary<string, object> item in items)
            {
                long createdAt = GetLong(item, "created_at");
                // An entry with no creation time gets 0, so its delta is very large and the 300
                // second cap excludes it.
                if (createdAt <= 0) createdAt = GetLong(item, "createdAt");
                long delta = Math.Abs(createdAt - observedUnix);
                string itemModel = GetString(item, "model_name") ?? GetString(item, "model") ?? "";
                bool modelMatch = String.IsNullOrWhiteSpace(model)
                    || String.IsNullOrWhiteSpace(itemModel)
                    || itemModel.IndexOf(model, StringComparison.OrdinalIgnoreCase) >= 0
                    || model.IndexOf(itemModel, StringComparison.OrdinalIgnoreCase) >= 0;
                if (modelMatch || delta <= 30)
                {
                    if (delta < bestDelta)
                    {
                        bestDelta = delta;
                        best = item;
                    }
                }
            }
            if (best == null || bestDelta > 300) return null;
            return best;
        }

        /// <summary>
        /// Reduces MatchLogItem to the matched entry's quota, or -1 when nothing matched.
        /// </summary>
        private static long MatchLogQuota(List<Dictionary<string, object>> items, string model, long observedUnix)
        {
            Dictionary<string, object> candidate = MatchLogItem(items, model, observedUnix);
            if (candidate == null) return -1;
            return GetLong(candidate, "quota");
        }

        /// <summary>
        /// Extract the prompt token count from a log entry.  Alongside the direct
        /// prompt_tokens field, New API embeds "prompt_tokens: N" in the log's
        /// content/other fields, so this also tries a regex on that text.
        /// </summary>
        private static long ExtractLogPromptTokens(Dictionary<string, object> item)
        {
            if (item == null) return 0;
            // Tries four key spellings in turn. Each one is used only if the previous value is
            // missing or not positive.
            long direct = GetLong(item, "prompt_tokens");
            if (direct <= 0) direct = GetLong(item, "promptTokens");
            if (direct <= 0) direct = GetLong(item, "input_tokens");
            if (direct <= 0) direct = GetLong(item, "inputTokens");
            if (direct <= 0)
            {
                // Because ?? only skips null, an empty content string is used as is and other is
                // not consulted.
                string content = GetString(item, "content") ?? GetString(item, "other") ?? "";
                if (!String.IsNullOrEmpty(content))
                {
                    try
                    {
                        Match m = Regex.Match(content, @"prompt_tokens\s*:\s*(\d+)", RegexOptions.IgnoreCase);
                        // For text such as "prompt_tokens: 1234", this gives 1234. A digit run too
                        // long for Int64 throws inside the try, and the result stays at the
                        // non-positive direct value.
                        if (m.Success) direct = Int64.Parse(m.Groups[1].Value);
                    }
                    catch { }
                }
            }
            return direct;
        }

        /// <summary>
        /// Extract the completion token count from a log entry (see
        /// ExtractLogPromptTokens; New API embeds "completion_tokens: N").
        /// </summary>
        private static long ExtractLogCompletionTokens(Dictionary<string, object> item)
        {
            if (item == null) return 0;
            // Same fallback order as the prompt count, using the completion and output key
            // spellings.
            long direct = GetLong(item, "completion_tokens");
            if (direct <= 0) direct = GetLong(item, "completionTokens");
            if (direct <= 0) direct = GetLong(item, "output_tokens");
            if (direct <= 0) direct = GetLong(item, "outputTokens");
            if (direct <= 0)
            {
                string content = GetString(item, "content") ?? GetString(item, "other") ?? "";
                if (!String.IsNullOrEmpty(content))
                {
                    try
                    {
                        // For "completion_tokens: 56", this gives 56. Parse failures are ignored
                        // as in the prompt version.
                        Match m = Regex.Match(content, @"completion_tokens\s*:\s*(\d+)", RegexOptions.IgnoreCase);
                        if (m.Success) direct = Int64.Parse(m.Groups[1].Value);
                    }
                    catch { }
                }
            }
            return direct;
        }

        /// <summary>
        /// Reads the list from "items", or from "data" only when "items" is absent.
        /// JavaScriptSerializer gives object[] for arrays, and ArrayList is accepted too. Elements
        /// that are not dictionaries are skipped, and anything else gives an empty list.
        /// </summary>
        private static List<Dictionary<string, object>> ExtractItems(Dictionary<string, object> data)
        {
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            if (data == null) return result;
            object itemsObj = null;
            if (data.ContainsKey("items")) itemsObj = data["items"];
            else if (data.ContainsKey("data")) itemsObj = data["data"];
            object[] arr = itemsObj as object[];
            if (arr == null && itemsObj is ArrayList) arr = ((ArrayList)itemsObj).ToArray();
            if (arr != null)
            {
                foreach (object o in arr)
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    if (d != null) result.Add(d);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the parsed envelope. An unparsable body with an error status becomes a
        /// status-based message (401, 429, 5xx or the fallback); on a 2xx it becomes a format
        /// error.
        /// </summary>
        private Dictionary<string, object> ParseHttpEnvelope(string text, int statusCode, string fallback)
        {
            Dictionary<string, object> envelope;
            if (TryParseEnvelope(text, out envelope)) return envelope;
            if (statusCode < 200 || statusCode >= 300) throw new InvalidOperationException(ApiFailureMessage(new Dictionary<string, object>(), statusCode, fallback));
            throw new InvalidOperationException("服务器响应格式异常，请稍后重试。");
        }

        /// <summary>
        /// Parses a body without status context and throws the format error when the body is not a
        /// JSON object or array.
        /// </summary>
        private Dictionary<string, object> ParseEnvelope(string text)
        {
            Dictionary<string, object> envelope;
            if (TryParseEnvelope(text, out envelope)) return envelope;
            throw new InvalidOperationException("服务器响应格式异常，请稍后重试。");
        }

        /// <summary>
        /// True for a JSON object, returned as is, or for an array wrapped under "value". False for
        /// blank text, scalars or invalid JSON, since all exceptions are swallowed.
        /// </summary>
        private bool TryParseEnvelope(string text, out Dictionary<string, object> envelope)
        {
            envelope = null;
            if (String.IsNullOrWhiteSpace(text)) return false;
            try
            {
                object obj = _json.DeserializeObject(text);
                Dictionary<string, object> d = obj as Dictionary<string, object>;
                if (d != null)
                {
                    envelope = d;
                    return true;
                }
                object[] arr = obj as object[];
                if (arr != null)
                {
                    envelope = new Dictionary<string, object>();
                    envelope["value"] = arr;
                    return true;
                }
                if (obj is ArrayList)
                {
                    envelope = new Dictionary<string, object>();
                    envelope["value"] = ((ArrayList)obj).ToArray();
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Collects cookies for the base URL and a fixed set of auth paths, so cookies scoped to
        /// those paths are included too. Later paths override same-named earlier ones. When nothing
        /// is found, or the Uri cannot be built, the method returns the saved CookieHeader.
        /// </summary>
        private string BuildCookieHeader(string baseUrl)
        {
            try
            {
                string normalized = NormalizeBase(baseUrl);
                string[] paths = { "", "/api", "/api/user", "/api/user/auth", "/api/user/auth/refresh" };
                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string path in paths)
                {
                    CookieCollection cookies = _cookies.GetCookies(new Uri(normalized + path));
                    foreach (Cookie c in cookies)
                    {
                        if (c != null && !String.IsNullOrEmpty(c.Name)) values[c.Name] = c.Value;
                    }
                }
                List<string> parts = new List<string>();
                foreach (KeyValuePair<string, string> kv in values) parts.Add(kv.Key + "=" + kv.Value);
                return parts.Count == 0 ? (State.CookieHeader ?? "") : String.Join("; ", parts.ToArray());
            }
            catch
            {
                return State.CookieHeader ?? "";
            }
        }

        /// <summary>
        /// Starts from the cookies the container already holds and overlays each Set-Cookie header
        /// from the response, so new values win. The merged pairs are written back into the
        /// container and returned for saving.
        /// </summary>
        private string CaptureCookieHeader(HttpResponseMessage response, string baseUrl)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            MergeCookiePairs(values, BuildCookieHeader(baseUrl), false);
            IEnumerable<string> setCookies;
            if (response != null && response.Headers.TryGetValues("Set-Cookie", out setCookies))
            {
                foreach (string header in setCookies) MergeCookiePairs(values, header, true);
            }
            List<string> pairs = new List<string>();
            foreach (KeyValuePair<string, string> kv in values) pairs.Add(kv.Key + "=" + kv.Value);
            string merged = String.Join("; ", pairs.ToArray());
            if (!String.IsNullOrWhiteSpace(merged)) ApplyCookieHeader(baseUrl, merged);
            return merged;
        }

        /// <summary>
        /// With firstOnly, only the first segment that contains '=' is taken. For "sid=abc; Path=/;
        /// HttpOnly" that is sid=abc, so cookie attributes are ignored. Without it, every pair in a
        /// Cookie-style header is merged, and a later duplicate name overwrites an earlier one.
        /// </summary>
        private static void MergeCookiePairs(Dictionary<string, string> target, string header, bool firstOnly)
        {
            if (target == null || String.IsNullOrWhiteSpace(header)) return;
            string[] parts = header.Split(';');
            foreach (string raw in parts)
            {
                int idx = raw.IndexOf('=');
                if (idx <= 0) continue;
                string name = raw.Substring(0, idx).Trim();
                string value = raw.Substring(idx + 1).Trim();
                if (!String.IsNullOrWhiteSpace(name)) target[name] = value;
                if (firstOnly) return;
            }
        }

        /// <summary>
        /// Adds each pair as a cookie for the base Uri. An invalid Uri, name or value throws, and
        /// the catch then stops processing the remaining pairs silently.
        /// </summary>
        private void ApplyCookieHeader(string baseUrl, string header)
        {
            if (String.IsNullOrWhiteSpace(header)) return;
            try
            {
                Uri u = new Uri(baseUrl);
                foreach (string raw in header.Split(';'))
                {
                    string part = raw.Trim();
                    int idx = part.IndexOf('=');
                    if (idx <= 0) continue;
                    string name = part.Substring(0, idx).Trim();
                    string value = part.Substring(idx + 1).Trim();
                    _cookies.Add(u, new Cookie(name, value));
                }
            }
            catch { }
        }

        private static string NormalizeBase(string baseUrl)
        {
            if (String.IsNullOrWhiteSpace(baseUrl)) baseUrl = "https://api.service.example";
            baseUrl = baseUrl.Trim().TrimEnd('/');
            if (!baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                baseUrl = "https://" + baseUrl;
            }
            return baseUrl;
        }

        /// <summary>
        /// Shortens text for error messages: line breaks become spaces, and anything longer than
        /// max is cut with "..." appended.
        /// </summary>
        private static string Trim(string s, int max)
        {
            if (String.IsNullOrEmpty(s)) return "";
            s = s.Replace("\r", " ").Replace("\n", " ");
            return s.Length <= max ? s : s.Substring(0, max) + "...";
        }

        /// <summary>
        /// Returns null for a missing key or a null value. Convert.ToString uses the current
        /// culture for numbers.
        /// </summary>
        private static string GetString(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return null;
            return Convert.ToString(d[key]);
        }

        /// <summary>
        /// Returns null when the key is missing or its value is not a JSON object.
        /// </summary>
        private static Dictionary<string, object> GetDictionary(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key)) return null;
            return d[key] as Dictionary<string, object>;
        }

        /// <summary>Returns the first value that is not blank, so blank strings
        /// do not mask a later source.</summary>
        private static string FirstNonBlank(params string[] values)
        {
            if (values == null) return null;
            foreach (string value in values)
            {
                if (!String.IsNullOrWhiteSpace(value)) return value;
            }
            return null;
        }

        /// <summary>
        /// Convert.ToBoolean accepts booleans, "true"/"false" strings and numbers, where nonzero
        /// means true. Anything unconvertible reads as false.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return false;
            try { return Convert.ToBoolean(d[key]); } catch { return false; }
        }

        /// <summary>
        /// Convert.ToInt64 parses numeric strings and rounds fractional numbers to even, so 2.5
        /// gives 2. Missing, null, overflowing or non-numeric values read as 0.
        /// </summary>
        private static long GetLong(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return 0;
            try { return Convert.ToInt64(d[key]); } catch { return 0; }
        }
    }

    /// <summary>
    /// Result of CalculateAmountAsync: whole units requested, the server's payable total (also
    /// copied to settlement), the pre-discount price and a discount ratio in (0, 1].
    /// </summary>
    internal sealed class TopupCalculation
    {
        public string method = "";
        public decimal amount;
        public decimal total;
        public decimal settlement;
        public decimal original;
        public double discount = 1.0;
    }

    /// <summary>
    /// Filled by CreatePaymentAsync. ExpireTime, RefreshAfterSec, AutoPaySupported and QrCodeImage
    /// are not set there and keep their defaults.
    /// </summary>
    internal sealed class TopupPayment
    {
        public string DisplayOrderNo = "";
        public int PaymentChannel;
        public string Amount = "";
        public string Total = "";
        public string Settlement = "";
        public string Status = "";
        public string ExpireTime = "";
        public int RefreshAfterSec;
        public bool AutoPaySupported;
        public string QrCodeImage = "";
        public string QrCodeText = "";
        public string TokenPaymentUrl = "";
        public long PricingCents;
        public string PricingCurrency = "";
        public long PaymentCents;
        public string PaymentCurrency = "";
        public Dictionary<string, object> PaymentParams;
    }

    /// <summary>
    /// Its own type lets callers tell an expired session apart. A catch for
    /// InvalidOperationException still receives it.
    /// </summary>
    internal sealed class AccountSessionExpiredException : InvalidOperationException
    {
        public AccountSessionExpiredException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown by EnsureFreshAccessTokenAsync when the server rejects the token refresh, which means
    /// the user must sign in again.
    /// </summary>
    internal sealed class AccountAuthRequiredException : InvalidOperationException
    {
        public AccountAuthRequiredException(string message) : base(message) { }
    }
}
