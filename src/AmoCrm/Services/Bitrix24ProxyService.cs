/*
 * Calls a proxy over HTTP for an access token and for a lock with acquire, status and release
 * endpoints, sending the connection token as a Bearer header on each request. GetAccessTokenAsync,
 * AcquireLockAsync and GetLockStatusAsync throw on failure and wrap every error in an outer
 * Exception with a prefixed message. The Safe methods catch everything instead and report the
 * outcome through a result object. Each call builds its own request, so the methods need no
 * particular order between them.
 */
using Newtonsoft.Json;
using PriteNix.bitrix24.Models;
using System.Net;

namespace PriteNix.amocrm.Services
{
    public class Bitrix24ProxyService
    {
        /// <summary>
        /// The client comes from the caller and is never disposed here, so its lifetime and
        /// settings such as timeout belong to whoever created it.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _proxyUrl;
        private readonly string _connectionToken;
        private TokenResponse? _cachedToken;
        private DateTime _tokenCacheTime = DateTime.MinValue;
        private readonly TimeSpan _cacheValidDuration = TimeSpan.FromMinutes(5);

        public Bitrix24ProxyService(HttpClient httpClient, string proxyUrl, string connectionToken)
        {
            _httpClient = httpClient;
            // Trailing slashes are trimmed so each path joins with exactly one slash: a base
            // ending in "proxy/" becomes "proxy", and the token call goes to "proxy/auth/token".
            _proxyUrl = proxyUrl.TrimEnd('/');
            _connectionToken = connectionToken;
        }

        public async Task<TokenResponse> GetAccessTokenAsync()
        {
            try
            {
                // Only 429 responses, and 400 responses whose body mentions the bearer token, are
                // retried. Every other failure throws on the first response.
                var maxRetries = 3;
                var retryCount = 0;

                while (retryCount < maxRetries)
                {
                    // A new request message is built on each pass because HttpClient will not send
                    // the same HttpRequestMessage instance twice.
                    var request = new HttpRequestMessage(HttpMethod.Post, $"{_proxyUrl}/auth/token");
                    request.Headers.Add("Authorization", $"Bearer {_connectionToken}");

                    var response = await _httpClient.SendAsync(request);

                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        var tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(content);
                        // A body that is the JSON literal null deserializes to null, so it is
                        // turned into an exception here rather than returned.
                        if (tokenResponse == null)
                        {
                            throw new Exception("Failed to deserialize token response");
                        }
                        return tokenResponse;
                    }

                    // The error body is read once and placed in each exception message below, so
                    // the proxy's explanation reaches the caller.
                    var responseContent = await response.Content.ReadAsStringAsync();

                    // Handle different error codes with specific actions
                    if (response.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        // Rate limit exceeded, wait and retry
                        retryCount++;
                        if (retryCount >= maxRetries)
                        {
                            throw new Exception($"Failed to get access token: TooManyRequests after {maxRetries} retries. Response: {responseContent}");
                        }
                        // The backoff doubles with each retry. The first 429 waits 2 seconds, the
                        // second waits 4, and the third throws, so there are at most three
                        // requests and six seconds of waiting.
                        var waitTime = (int)Math.Pow(2, retryCount);
                        await Task.Delay(TimeSpan.FromSeconds(waitTime));
                        continue;
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new Exception($"Invalid or revoked connection token. Response: {responseContent}");
                    }
                    else if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        // Retry only when the response mentions the bearer token
                        if (responseContent.Contains("bearer"))
                        {
                            // This branch shares retryCount with the 429 branch. A mix of rate
                            // limits and bearer-related 400s therefore counts toward the same
                            // three-request cap and follows the same 2 s and 4 s waits.
                            retryCount++;
                            if (retryCount >= maxRetries)
                            {
                                throw new Exception($"Failed to get access token: BadRequest after {maxRetries} retries. Response: {responseContent}");
                            }
                            var waitTime = (int)Math.Pow(2, retryCount);
                            await Task.Delay(TimeSpan.FromSeconds(waitTime));
                            continue;
                        }
                        else
                        {
                            throw new Exception($"BadRequest from proxy. Response: {responseContent}");
                        }
                    }
                    else
                    {
                        // Any other status, such as 500 or 404, throws without a retry.
                        throw new Exception($"Failed to get access token: {response.StatusCode}. Response: {responseContent}");
                    }
                }

                throw new Exception("Failed to get access token: max retries exceeded");
            }
            catch (Exception ex)
            {
                // Every failure is rewrapped with this prefix, both the exceptions thrown above
                // and HttpClient errors such as timeouts. The original exception is kept as
                // InnerException.
                throw new Exception($"Error getting access token from proxy: {ex.Message}", ex);
            }
        }

        public async Task<LockAcquireResponse> AcquireLockAsync()
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"{_proxyUrl}/lock/acquire");
                request.Headers.Add("Authorization", $"Bearer {_connectionToken}");

                var response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    // A 409 is reported as a status of "locked" rather than as an error. The body
                    // is not read, so the other response fields stay at their defaults.
                    if (response.StatusCode == HttpStatusCode.Conflict)
                    {
                        return new LockAcquireResponse { status = "locked" };
                    }
                    throw new Exception($"Failed to acquire lock: {response.StatusCode}");
                }

                var content = await response.Content.ReadAsStringAsync();
                var lockResponse = JsonConvert.DeserializeObject<LockAcquireResponse>(content);
                // The null-forgiving operator only silences the compiler: a body of JSON null
                // comes back to the caller as null.
                return lockResponse!;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error acquiring lock: {ex.Message}", ex);
            }
        }

        public async Task<LockStatusResponse> GetLockStatusAsync()
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, $"{_proxyUrl}/lock/status");
                request.Headers.Add("Authorization", $"Bearer {_connectionToken}");

                var response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    // Unlike the Safe variant, every non-2xx status here throws, including 401 and
                    // 409, and the catch below prefixes the message again.
                    throw new Exception($"Failed to get lock status: {response.StatusCode}");
                }

                var content = await response.Content.ReadAsStringAsync();
                var status = JsonConvert.DeserializeObject<LockStatusResponse>(content);
                return status!;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error getting lock status: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Both 2xx and 409 bodies are read as a lock response. A status of "locked" maps to
        /// Locked, and any other value, a missing field or a JSON null body maps to Acquired.
        /// Malformed JSON is caught and becomes Error.
        /// </summary>
        public async Task<LockOperationResult> AcquireLockSafeAsync()
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"{_proxyUrl}/lock/acquire");
                request.Headers.Add("Authorization", $"Bearer {_connectionToken}");

                var response = await _httpClient.SendAsync(request);
                // The body is read before the status is checked, so the Unauthorized and Error
                // results below can carry the proxy's text.
                var content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Conflict)
                {
                    var lockResponse = JsonConvert.DeserializeObject<LockAcquireResponse>(content);
                    return new LockOperationResult
                    {
                        Status = lockResponse?.status == "locked" ? LockFlowStatus.Locked : LockFlowStatus.Acquired,
                        InstanceId = lockResponse?.instance_id,
                        Timestamp = lockResponse?.timestamp,
                        Extended = lockResponse?.extended ?? false
                    };
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return new LockOperationResult { Status = LockFlowStatus.Unauthorized, Error = content };
                }

                // Any other status becomes Error with the numeric code, for example "HTTP 500: "
                // followed by the body.
                return new LockOperationResult { Status = LockFlowStatus.Error, Error = $"HTTP {(int)response.StatusCode}: {content}" };
            }
            catch (Exception ex)
            {
                // Network failures, timeouts and JSON parse errors all land here, so failures are
                // reported through the result instead of thrown.
                return new LockOperationResult { Status = LockFlowStatus.Error, Error = ex.Message };
            }
        }

        /// <summary>
        /// Returns Success false with Error "unauthorized" for a 401, and "HTTP code: body" for any
        /// other non-2xx status. Unlike acquire and release, a 409 counts as a failure here.
        /// </summary>
        public async Task<LockStatusResult> GetLockStatusSafeAsync()
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, $"{_proxyUrl}/lock/status");
                request.Headers.Add("Authorization", $"Bearer {_connectionToken}");

                var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    return new LockStatusResult
                    {
                        Success = false,
                        Error = response.StatusCode == HttpStatusCode.Unauthorized ? "unauthorized" : $"HTTP {(int)response.StatusCode}: {content}"
                    };
                }

                var status = JsonConvert.DeserializeObject<LockStatusResponse>(content);
                return new LockStatusResult
                {
                    Success = true,
                    Locked = status?.locked ?? false,
                    InstanceId = status?.instance_id,
                    Timestamp = status?.timestamp
                };
            }
            catch (Exception ex)
            {
                // Transport and parse failures become Success false with the exception message
                // instead of propagating.
                return new LockStatusResult { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Release reads 2xx and 409 bodies the same way. "locked" maps to Locked, and anything
        /// else, including a missing status, maps to Released.
        /// </summary>
        public async Task<LockOperationResult> ReleaseLockSafeAsync()
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"{_proxyUrl}/lock/release");
                request.Headers.Add("Authorization", $"Bearer {_connectionToken}");

                var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Conflict)
                {
                    var releaseResponse = JsonConvert.DeserializeObject<LockReleaseResponse>(content);
                    return new LockOperationResult
                    {
                        Status = releaseResponse?.status == "locked" ? LockFlowStatus.Locked : LockFlowStatus.Released,
                        InstanceId = releaseResponse?.instance_id,
                        Timestamp = releaseResponse?.timestamp
                    };
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // For a 401 the raw response body becomes Error, whereas
                    // GetLockStatusSafeAsync reports the fixed text "unauthorized".
                    return new LockOperationResult { Status = LockFlowStatus.Unauthorized, Error = content };
                }

                return new LockOperationResult { Status = LockFlowStatus.Error, Error = $"HTTP {(int)response.StatusCode}: {content}" };
            }
            catch (Exception ex)
            {
                // As with acquiring, exceptions from sending, reading or parsing become an Error
                // result.
                return new LockOperationResult { Status = LockFlowStatus.Error, Error = ex.Message };
            }
        }
    }
}
