/*
 * Talks to a license server over HTTP by posting activation, key-validation, run-check and trial
 * requests as JSON, then turning each reply into a result object that callers can branch on.
 * RunLicenseGuard builds a run-check request from the stored token, local hardware hashes and
 * Windows account details. It sends the request through LicenseApi.ValidateRunAsync and keeps a
 * valid outcome in a static flag, so later calls in the same process skip the network. Every
 * LicenseApi method follows the same sequence: build the body, POST it, read the raw text, parse
 * it with SafeDeserialize, and pass status, reason phrase, raw text and parsed body to a
 * FromHttp-style factory. The exception types each method catches come back as NetworkFail or
 * Unavailable results instead of being thrown.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace OBLELIX.Helpers
{
	/// <summary>
	/// Shape of the run-validate reply. FromHttp reads Ok, IsValid, Reason, IncidentId,
	/// IsExistingIncident and Message, and a boolean missing from the JSON deserializes to false.
	/// </summary>
	public sealed class RunLicenseValidationApiResponse
	{
		[JsonPropertyName("ok")]
		public bool Ok { get; set; }

		[JsonPropertyName("isValid")]
		public bool IsValid { get; set; }

		[JsonPropertyName("reason")]
		public string Reason { get; set; }

		[JsonPropertyName("incidentId")]
		public string IncidentId { get; set; }

		/// <summary>
		/// Nullable so an absent field can be told apart; FromHttp treats null as false through the
		/// == true comparison.
		/// </summary>
		[JsonPropertyName("isExistingIncident")]
		public bool? IsExistingIncident { get; set; }

		[JsonPropertyName("message")]
		public string Message { get; set; }

		[JsonPropertyName("serverTimeUtc")]
		public DateTime? ServerTimeUtc { get; set; }
	}

	/// <summary>
	/// Body posted to run-validate. RunLicenseGuard fills every hash field, substituting "" for a
	/// missing hash, and copies the account fields as the collector returns them.
	/// </summary>
	public sealed class RunLicenseValidationRequest
	{
		[JsonPropertyName("validationPurpose")]
		public string ValidationPurpose { get; set; }

		[JsonPropertyName("appVersion")]
		public string AppVersion { get; set; }

		[JsonPropertyName("buildId")]
		public string BuildId { get; set; }

		[JsonPropertyName("licenseType")]
		public string LicenseType { get; set; }

		[JsonPropertyName("activationToken")]
		public string ActivationToken { get; set; }

		[JsonPropertyName("trialToken")]
		public string TrialToken { get; set; }

		/// <summary>
		/// These are hashes, unlike ActivateAsync and StartTrialAsync, which send raw identifier
		/// values.
		/// </summary>
		[JsonPropertyName("machineGuidHash")]
		public string MachineGuidHash { get; set; }

		[JsonPropertyName("windowsSidHash")]
		public string WindowsSidHash { get; set; }

		[JsonPropertyName("systemUuidHash")]
		public string SystemUuidHash { get; set; }

		[JsonPropertyName("baseBoardSerialHash")]
		public string BaseBoardSerialHash { get; set; }

		[JsonPropertyName("biosSerialHash")]
		public string BiosSerialHash { get; set; }

		[JsonPropertyName("tpmEkHash")]
		public string TpmEkHash { get; set; }

		[JsonPropertyName("machineName")]
		public string MachineName { get; set; }

		[JsonPropertyName("windowsAccountName")]
		public string WindowsAccountName { get; set; }

		[JsonPropertyName("windowsUserName")]
		public string WindowsUserName { get; set; }

		[JsonPropertyName("windowsDisplayName")]
		public string WindowsDisplayName { get; set; }

		[JsonPropertyName("windowsAccountUpn")]
		public string WindowsAccountUpn { get; set; }

		[JsonPropertyName("windowsAccountEmail")]
		public string WindowsAccountEmail { get; set; }
	}

	/// <summary>
	/// Outcome of a run check. Success, IsInvalid and IsUnavailable are all derived from State, so
	/// at most one of them is true.
	/// </summary>
	public sealed class RunLicenseValidationResult
	{
		public bool Success => State == RunLicenseValidationState.Valid;
		public bool IsInvalid => State == RunLicenseValidationState.Invalid;
		public bool IsUnavailable => State == RunLicenseValidationState.Unavailable;

		public RunLicenseValidationState State { get; set; }
		public int? HttpStatus { get; set; }
		public string Reason { get; set; }
		public string IncidentId { get; set; }
		public bool IsExistingIncident { get; set; }
		public string Message { get; set; }
		/// <summary>
		/// Keeps the unparsed response text, so a caller can inspect a reply that could not be
		/// mapped.
		/// </summary>
		public string RawBody { get; set; }

		/// <summary>
		/// Carries only State. The cached path in RunLicenseGuard also returns this, so a cached
		/// success has no HttpStatus or Message.
		/// </summary>
		public static RunLicenseValidationResult Valid()
		{
			return new RunLicenseValidationResult
			{
				State = RunLicenseValidationState.Valid
			};
		}

		public static RunLicenseValidationResult Invalid(
			string reason,
			string incidentId,
			bool isExistingIncident,
			int? httpStatus,
			string message,
			string rawBody)
		{
			return new RunLicenseValidationResult
			{
				State = RunLicenseValidationState.Invalid,
				Reason = reason,
				IncidentId = incidentId,
				IsExistingIncident = isExistingIncident,
				HttpStatus = httpStatus,
				Message = message,
				RawBody = rawBody
			};
		}

		/// <summary>
		/// Used when validity could not be decided. HttpStatus and RawBody stay null when no
		/// response was received at all.
		/// </summary>
		public static RunLicenseValidationResult Unavailable(
			string message,
			int? httpStatus = null,
			string rawBody = null)
		{
			return new RunLicenseValidationResult
			{
				State = RunLicenseValidationState.Unavailable,
				Message = message,
				HttpStatus = httpStatus,
				RawBody = rawBody
			};
		}

		/// <summary>
		/// Order matters: throttling and server errors are checked before the body, so a 500 reply
		/// saying isValid=false is Unavailable, not Invalid. Examples: 503 with message
		/// "maintenance" gives Unavailable("maintenance", 503); 200 with ok and isValid true gives
		/// Valid; 403 with isValid=false and reason "revoked" gives Invalid with HttpStatus 403.
		/// </summary>
		public static RunLicenseValidationResult FromHttp(
			bool httpOk,
			int status,
			string reasonPhrase,
			string raw,
			RunLicenseValidationApiResponse body)
		{
			// Status 429 and every 5xx status count as temporary, so any parsed Message is
			// preferred over the status text.
			if (status == 429 || status >= 500)
			{
				return Unavailable(body?.Message ?? $"HTTP {status} {reasonPhrase}", status, raw);
			}

			// Body is null when SafeDeserialize failed, for example on an HTML error page, or when
			// the text was the JSON literal null.
			if (body == null)
			{
				return Unavailable(
					$"The license server returned an invalid response. HTTP {status} {reasonPhrase}",
					status,
					raw);
			}

			// All three must hold; a reply with ok and isValid true but HTTP 400 falls through to
			// the later checks.
			if (httpOk && body.Ok && body.IsValid)
			{
				return Valid();
			}

			// Invalid needs a non-blank reason. A reply with isValid=false and an empty reason, or
			// with isValid=true but ok=false, ends as Unavailable.
			if (!body.IsValid && !string.IsNullOrWhiteSpace(body.Reason))
			{
				return Invalid(
					body.Reason,
					body.IncidentId,
					body.IsExistingIncident == true,
					status,
					body.Message,
					raw);
			}

			return Unavailable(
				body.Message ?? $"License validation was not completed. HTTP {status} {reasonPhrase}",
				status,
				raw);
		}
	}

	/// <summary>
	/// Process-wide gate that runs the server check once per session and reports its result.
	/// </summary>
	public static class RunLicenseGuard
	{
		/// <summary>
		/// Set only after a successful check, and nothing shown resets it.
		/// </summary>
		private static bool _isValidatedForCurrentSession;

		public static bool IsValidatedForCurrentSession => _isValidatedForCurrentSession;

		/// <summary>
		/// Reads the saved token, splits it into a trial or paid token, gathers fingerprints and
		/// account data, and asks the server. Only a Valid outcome is cached.
		/// </summary>
		public static async Task<RunLicenseValidationResult> EnsureValidatedAsync()
		{
			if (_isValidatedForCurrentSession)
				return RunLicenseValidationResult.Valid();

			var saved = LicenseStore.Load();
			// A missing store entry or token becomes "", which later yields the UNKNOWN license
			// type.
			var rawToken = saved?.ActivationToken?.Trim() ?? "";

			// Prefix match is case-insensitive. Example: a stored " trial| abc " trims to "trial|
			// abc", so trialToken is "abc" and activationToken is "".
			var isTrial = rawToken.StartsWith("TRIAL|", StringComparison.OrdinalIgnoreCase);
			var activationToken = isTrial ? "" : rawToken;
			var trialToken = isTrial
				? rawToken.Substring("TRIAL|".Length).Trim()
				: "";

			// An empty token still produces a request, tagged UNKNOWN, with both token fields
			// empty.
			var licenseType = isTrial
				? "TRIAL"
				: string.IsNullOrWhiteSpace(rawToken)
					? "UNKNOWN"
					: "PAID";

			var (mg, sid, uuid, baseBoard, bios, tpm) = App.GetLocalLicenseFingerprintHashes();
			var accountInformation = WindowsAccountCollector.Collect();

			// The version literals repeat LicenseApi.AppVersion, so a version change must be made
			// in both places.
			var request = new RunLicenseValidationRequest
			{
				ValidationPurpose = "RUN",
				AppVersion = "2.1.0",
				BuildId = "2.1.0",
				LicenseType = licenseType,

				ActivationToken = activationToken,
				TrialToken = trialToken,

				MachineGuidHash = mg ?? "",
				WindowsSidHash = sid ?? "",
				SystemUuidHash = uuid ?? "",
				BaseBoardSerialHash = baseBoard ?? "",
				BiosSerialHash = bios ?? "",
				TpmEkHash = tpm ?? "",

				MachineName = accountInformation.MachineName,
				WindowsAccountName = accountInformation.WindowsAccountName,
				WindowsUserName = accountInformation.WindowsUserName,
				WindowsDisplayName = accountInformation.WindowsDisplayName,
				WindowsAccountUpn = accountInformation.WindowsAccountUpn,
				WindowsAccountEmail = accountInformation.WindowsAccountEmail
			};

			// ValidateRunAsync turns every exception it catches into Unavailable, so this await
			// yields a result in those cases instead of throwing.
			var result = await App.CreateLicenseApi().ValidateRunAsync(request);

			// Invalid and Unavailable leave the flag false, so the next call contacts the server
			// again.
			if (result.Success)
				_isValidatedForCurrentSession = true;

			return result;
		}
	}


	/// <summary>
	/// All paths are relative, so the injected HttpClient needs a BaseAddress for PostAsJsonAsync
	/// to resolve them.
	/// </summary>
	public sealed class LicenseApi : ILicenseApi
	{
		private readonly HttpClient _http;
		public LicenseApi(HttpClient http) => _http = http;
		private static string AppVersion => "2.1.0";

		/// <summary>
		/// Sends the key with raw identifier values and the app version. forceDeviceChange is
		/// passed through unchanged. Only transport failures and cancellations are caught here;
		/// other exceptions propagate to the caller.
		/// </summary>
		public async Task<ActivationResult> ActivateAsync(
			  string licenseKey,
			  string mgRaw, string sidRaw, string uuidRaw,
			  string bbRaw, string biosRaw, string tpmRaw,
			  bool forceDeviceChange = false)
		{
			var req = new
			{
				licenseKey,
				machineGuidRaw = mgRaw,
				windowsSidRaw = sidRaw,
				systemUuidRaw = uuidRaw,
				baseBoardSerialRaw = bbRaw,
				biosSerialRaw = biosRaw,
				tpmEkRaw = tpmRaw,
				appVersion = AppVersion,
				forceDeviceChange
			};

			try
			{
				// The body is read inside the using block, before the response is disposed.
				using (var res = await _http.PostAsJsonAsync("/api/license/activate", req))
				{
					var raw = await res.Content.ReadAsStringAsync();
					// Null when the text is not valid JSON for this type; FromHttp handles that
					// case.
					var body = SafeDeserialize<ActivationApiResponse>(raw);

					return ActivationResult.FromHttp(
						httpOk: res.IsSuccessStatusCode,
						status: (int)res.StatusCode,
						reason: res.ReasonPhrase,
						raw: raw,
						body: body);
				}
			}
			catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
			{
				// 전송 실패, 타임아웃, 네트워크 단절
				return ActivationResult.NetworkFail(ex.Message);
			}
		}

		/// <summary>
		/// Each token and hash is null-coalesced to "" and trimmed, so the server never receives
		/// null or padded values. This body carries no appVersion.
		/// </summary>
		public async Task<ActivationResult> VerifyAsync(
			  string activationToken,
			  string machineGuidHash,
			  string windowsSidHash,
			  string systemUuidHash,
			  string baseBoardSerialHash,
			  string biosSerialHash,
			  string tpmEkHash)
		{
			var req = new
			{
				activationToken = (activationToken ?? "").Trim(),
				machineGuidHash = (machineGuidHash ?? "").Trim(),
				windowsSidHash = (windowsSidHash ?? "").Trim(),
				systemUuidHash = (systemUuidHash ?? "").Trim(),
				baseBoardSerialHash = (baseBoardSerialHash ?? "").Trim(),
				biosSerialHash = (biosSerialHash ?? "").Trim(),
				tpmEkHash = (tpmEkHash ?? "").Trim()
			};

			try
			{
				using (var res = await _http.PostAsJsonAsync("/api/license/validate", req))
				{
					var raw = await res.Content.ReadAsStringAsync();
					var body = SafeDeserialize<ValidateApiResponse>(raw);

					// Validation replies have their own mapper because they report isValid and
					// reason instead of action and error.
					return ActivationResult.FromValidateHttp(
						httpOk: res.IsSuccessStatusCode,
						status: (int)res.StatusCode,
						reasonPhrase: res.ReasonPhrase,
						raw: raw,
						body: body);
				}
			}
			catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
			{
				return ActivationResult.NetworkFail(ex.Message);
			}
		}

		/// <summary>
		/// Unlike the other methods, this one catches every exception, so it returns a result in
		/// all cases, with a timeout that also covers reading the body.
		/// </summary>
		public async Task<RunLicenseValidationResult> ValidateRunAsync(RunLicenseValidationRequest request)
		{
			try
			{
				// The 15-second limit covers both sending and reading; HttpClient's own Timeout
				// still applies independently.
				using (var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15)))
				{
					using (var res = await _http.PostAsJsonAsync("/api/license/run-validate", request, timeoutCts.Token))
					{
						var raw = await res.Content.ReadAsStringAsync(timeoutCts.Token);
						var body = SafeDeserialize<RunLicenseValidationApiResponse>(raw);

						return RunLicenseValidationResult.FromHttp(
							httpOk: res.IsSuccessStatusCode,
							status: (int)res.StatusCode,
							reasonPhrase: res.ReasonPhrase,
							raw: raw,
							body: body);
					}
				}
			}
			catch (OperationCanceledException)
			{
				// TaskCanceledException derives from OperationCanceledException, so both this
				// token's expiry and an HttpClient timeout land here.
				return RunLicenseValidationResult.Unavailable(
					"The license server did not respond within the allowed time.");
			}
			catch (HttpRequestException ex)
			{
				// Connection and DNS failures arrive here, and their exception text becomes the
				// message.
				return RunLicenseValidationResult.Unavailable(ex.Message);
			}
			catch (Exception)
			{
				// Any other failure is reported as Unavailable rather than propagated.
				return RunLicenseValidationResult.Unavailable(
					"Run license validation failed due to an unexpected error.");
			}
		}

		/// <summary>
		/// Requests a new trial using raw identifiers. The reply is mapped by the same
		/// TrialResult.FromHttp used for trial validation.
		/// </summary>
		public async Task<TrialResult> StartTrialAsync(
			string mgRaw,
			string sidRaw,
			string uuidRaw,
			string bbRaw,
			string biosRaw,
			string tpmRaw)
		{
			var req = new
			{
				machineGuidRaw = mgRaw,
				windowsSidRaw = sidRaw,
				systemUuidRaw = uuidRaw,
				baseBoardSerialRaw = bbRaw,
				biosSerialRaw = biosRaw,
				tpmEkRaw = tpmRaw,
				appVersion = AppVersion
			};

			try
			{
				using (var res = await _http.PostAsJsonAsync("/api/trial/start", req))
				{
					var raw = await res.Content.ReadAsStringAsync();
					var body = SafeDeserialize<TrialApiResponse>(raw);

					return TrialResult.FromHttp(
						httpOk: res.IsSuccessStatusCode,
						status: (int)res.StatusCode,
						reasonPhrase: res.ReasonPhrase,
						raw: raw,
						body: body);
				}
			}
			catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
			{
				return TrialResult.NetworkFail(ex.Message);
			}
		}

		/// <summary>
		/// Normalizes inputs like VerifyAsync but also sends appVersion. The validate reply fills
		/// IsValid where the start reply fills IsAllowed.
		/// </summary>
		public async Task<TrialResult> ValidateTrialAsync(
			string trialToken,
			string machineGuidHash,
			string windowsSidHash,
			string systemUuidHash,
			string baseBoardSerialHash,
			string biosSerialHash,
			string tpmEkHash)
		{
			var req = new
			{
				trialToken = (trialToken ?? "").Trim(),
				machineGuidHash = (machineGuidHash ?? "").Trim(),
				windowsSidHash = (windowsSidHash ?? "").Trim(),
				systemUuidHash = (systemUuidHash ?? "").Trim(),
				baseBoardSerialHash = (baseBoardSerialHash ?? "").Trim(),
				biosSerialHash = (biosSerialHash ?? "").Trim(),
				tpmEkHash = (tpmEkHash ?? "").Trim(),
				appVersion = AppVersion
			};

			try
			{
				using (var res = await _http.PostAsJsonAsync("/api/trial/validate", req))
				{
					var raw = await res.Content.ReadAsStringAsync();
					var body = SafeDeserialize<TrialApiResponse>(raw);

					return TrialResult.FromHttp(
						httpOk: res.IsSuccessStatusCode,
						status: (int)res.StatusCode,
						reasonPhrase: res.ReasonPhrase,
						raw: raw,
						body: body);
				}
			}
			catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
			{
				return TrialResult.NetworkFail(ex.Message);
			}
		}

		/// <summary>
		/// Matches property names case-insensitively and returns default, null for these reference
		/// types, on any exception, including null input or malformed JSON.
		/// </summary>
		private static T SafeDeserialize<T>(string raw)
		{
			try
			{
				return JsonSerializer.Deserialize<T>(raw, new JsonSerializerOptions
				{
					PropertyNameCaseInsensitive = true
				});
			}
			catch
			{
				return default;
			}
		}
	}

	/// <summary>
	/// Reply to the key-validation call, read only by ActivationResult.FromValidateHttp.
	/// </summary>
	public sealed class ValidateApiResponse
	{
		[JsonPropertyName("ok")]
		public bool Ok { get; set; }

		[JsonPropertyName("isValid")]
		public bool IsValid { get; set; }

		[JsonPropertyName("reason")]
		public string Reason { get; set; }

		[JsonPropertyName("maskedKey")]
		public string MaskedKey { get; set; }

		[JsonPropertyName("expiresAtUtc")]
		public DateTime? ExpiresAtUtc { get; set; }

		[JsonPropertyName("serverTimeUtc")]
		public DateTime? ServerTimeUtc { get; set; }

		// Optional: server may include nextCheckDueUtc
		[JsonPropertyName("nextCheckDueUtc")]
		public DateTime? NextCheckDueUtc { get; set; }

		[JsonPropertyName("trace")]
		public string Trace { get; set; }
	}
	/// <summary>
	/// Reply to the activate call, copied field by field into ActivationResult.
	/// </summary>
	public sealed class ActivationApiResponse
	{
		[JsonPropertyName("ok")]
		public bool Ok { get; set; }
		[JsonPropertyName("action")]
		public string Action { get; set; }
		[JsonPropertyName("error")]
		public string Error { get; set; }
		[JsonPropertyName("message")]
		public string Message { get; set; }
		[JsonPropertyName("maskedKey")]
		public string MaskedKey { get; set; }
		[JsonPropertyName("customerEmail")]
		public string CustomerEmail { get; set; }
		[JsonPropertyName("activationToken")]
		public string ActivationToken { get; set; }
		[JsonPropertyName("expiresAtUtc")]
		public DateTime? ExpiresAtUtc { get; set; }    // license end
		[JsonPropertyName("serverTimeUtc")]
		public DateTime? ServerTimeUtc { get; set; }
		[JsonPropertyName("nextCheckDueUtc")]
		public DateTime? NextCheckDueUtc { get; set; }
		[JsonPropertyName("lastDeviceChangeAtUtc")]
		public DateTime? LastDeviceChangeAtUtc { get; set; }
		[JsonPropertyName("nextDeviceChangeAllowedAtUtc")]
		public DateTime? NextDeviceChangeAllowedAtUtc { get; set; }
		[JsonPropertyName("trace")]
		public string Trace { get; set; }
	}
	/// <summary>
	/// Shared result for activation and key validation; the validation mapping leaves Error,
	/// CustomerEmail, ActivationToken and the device-change fields null.
	/// </summary>
	public sealed class ActivationResult
	{
		public bool Success { get; set; }
		public bool IsNetworkFailure { get; set; }   // 통신 자체 실패 여부

		public int? HttpStatus { get; set; }         // 200/400/401/403/423/429/500...
		public string Action { get; set; }
		public string Error { get; set; }
		public string Message { get; set; }
		public string MaskedKey { get; set; }
		public string CustomerEmail { get; set; }
		public string ActivationToken { get; set; }
		public DateTime? ExpiresAtUtc { get; set; }
		public DateTime? ServerTimeUtc { get; set; }
		public DateTime? NextCheckDueUtc { get; set; }
		public DateTime? LastDeviceChangeAtUtc { get; set; }
		public DateTime? NextDeviceChangeAllowedAtUtc { get; set; }
		public string Trace { get; set; }

		public string RawBody { get; set; }

		/// <summary>
		/// HttpStatus and RawBody stay null because no response was received.
		/// </summary>
		public static ActivationResult NetworkFail(string msg)
			=> new ActivationResult { Success = false, IsNetworkFailure = true, Message = msg };

		/// <summary>
		/// Unparsable replies fold status, reason phrase and the raw text into Message. Otherwise
		/// Success needs both an HTTP success code and ok=true, and a status fallback fills Message
		/// only on a non-success code without a server message.
		/// </summary>
		public static ActivationResult FromHttp(bool httpOk, int status, string reason, string raw, ActivationApiResponse body)
		{
			if (body == null)
			{
				// JSON 파싱 실패(에러 페이지/HTML일 수 있음)
				return new ActivationResult
				{
					Success = false,
					HttpStatus = status,
					Message = $"HTTP {status} {reason}\n{raw}",
					RawBody = raw
				};
			}

			return new ActivationResult
			{
				Success = httpOk && body.Ok,
				HttpStatus = status,
				Action = body.Action,
				Error = body.Error,
				Message = body.Message ?? (httpOk ? null : $"HTTP {status} {reason}"),

				MaskedKey = body.MaskedKey,
				CustomerEmail = body.CustomerEmail,
				ActivationToken = body.ActivationToken,
				ExpiresAtUtc = body.ExpiresAtUtc,
				ServerTimeUtc = body.ServerTimeUtc,
				NextCheckDueUtc = body.NextCheckDueUtc,
				LastDeviceChangeAtUtc = body.LastDeviceChangeAtUtc,
				NextDeviceChangeAllowedAtUtc = body.NextDeviceChangeAllowedAtUtc,
				Trace = body.Trace,
				RawBody = raw
			};
		}

		/// <summary>
		/// Action and Message are derived here rather than read. Example: 200 with ok=true,
		/// isValid=false and no reason gives Success false, Action "invalid" and Message "invalid".
		/// </summary>
		public static ActivationResult FromValidateHttp(bool httpOk, int status, string reasonPhrase, string raw, ValidateApiResponse body)
		{
			if (body == null)
			{
				return new ActivationResult
				{
					Success = false,
					HttpStatus = status,
					Message = $"HTTP {status} {reasonPhrase}\n{raw}",
					RawBody = raw
				};
			}

			var mapped = new ActivationResult
			{
				Success = httpOk && body.Ok && body.IsValid,
				HttpStatus = status,
				Action = body.IsValid ? "valid" : "invalid",
				Message = body.IsValid ? "OK" : (body.Reason ?? "invalid"),

				MaskedKey = body.MaskedKey,
				ExpiresAtUtc = body.ExpiresAtUtc,
				ServerTimeUtc = body.ServerTimeUtc,
				NextCheckDueUtc = body.NextCheckDueUtc,
				Trace = body.Trace,
				RawBody = raw
			};

			return mapped;
		}

	}

	/// <summary>
	/// One shape for both trial endpoints; both flags are nullable so an absent one stays null.
	/// </summary>
	public sealed class TrialApiResponse
	{
		[JsonPropertyName("ok")]
		public bool Ok { get; set; }

		// start 응답은 isAllowed, validate 응답은 isValid 입니다.
		[JsonPropertyName("isAllowed")]
		public bool? IsAllowed { get; set; }

		[JsonPropertyName("isValid")]
		public bool? IsValid { get; set; }

		[JsonPropertyName("action")]
		public string Action { get; set; }

		[JsonPropertyName("reason")]
		public string Reason { get; set; }

		[JsonPropertyName("trialToken")]
		public string TrialToken { get; set; }

		[JsonPropertyName("expiresAtUtc")]
		public DateTime? ExpiresAtUtc { get; set; }

		[JsonPropertyName("serverTimeUtc")]
		public DateTime? ServerTimeUtc { get; set; }

		[JsonPropertyName("nextCheckDueUtc")]
		public DateTime? NextCheckDueUtc { get; set; }

		[JsonPropertyName("launchCount")]
		public int? LaunchCount { get; set; }

		[JsonPropertyName("maxLaunchCount")]
		public int? MaxLaunchCount { get; set; }

		[JsonPropertyName("trace")]
		public string Trace { get; set; }
	}

	/// <summary>
	/// Shared result for starting and validating trials. Reason carries network errors as well as
	/// server reasons.
	/// </summary>
	public sealed class TrialResult
	{
		public bool Success { get; set; }
		public bool IsNetworkFailure { get; set; }

		public int? HttpStatus { get; set; }
		public string Action { get; set; }
		public string Reason { get; set; }

		public string TrialToken { get; set; }
		public DateTime? ExpiresAtUtc { get; set; }
		public DateTime? ServerTimeUtc { get; set; }
		public DateTime? NextCheckDueUtc { get; set; }
		public int? LaunchCount { get; set; }
		public int? MaxLaunchCount { get; set; }

		public string Trace { get; set; }
		public string RawBody { get; set; }

		/// <summary>
		/// TrialResult has no Message field, so the exception text goes into Reason.
		/// </summary>
		public static TrialResult NetworkFail(string msg)
			=> new TrialResult { Success = false, IsNetworkFailure = true, Reason = msg };

		/// <summary>
		/// An unparsable reply puts status, reason phrase and raw text into Reason with Success
		/// false.
		/// </summary>
		public static TrialResult FromHttp(bool httpOk, int status, string reasonPhrase, string raw, TrialApiResponse body)
		{
			if (body == null)
			{
				return new TrialResult
				{
					Success = false,
					HttpStatus = status,
					Reason = $"HTTP {status} {reasonPhrase}\n{raw}",
					RawBody = raw
				};
			}

			// Either flag grants success, and null counts as not granted. Example: ok=true and
			// isAllowed=true with isValid absent succeeds only if the HTTP status was a success
			// code.
			bool success = httpOk && body.Ok && (body.IsAllowed == true || body.IsValid == true);

			return new TrialResult
			{
				Success = success,
				HttpStatus = status,
				Action = body.Action,
				Reason = body.Reason,
				TrialToken = body.TrialToken,
				ExpiresAtUtc = body.ExpiresAtUtc,
				ServerTimeUtc = body.ServerTimeUtc,
				NextCheckDueUtc = body.NextCheckDueUtc,
				LaunchCount = body.LaunchCount,
				MaxLaunchCount = body.MaxLaunchCount,
				Trace = body.Trace,
				RawBody = raw
			};
		}
	}
}
