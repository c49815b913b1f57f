using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using Torlatro.Ingestion.Core.Authentication;
using Torlatro.Ingestion.Core.Crypto;
using Torlatro.Ingestion.Core.ExternalClient;
using Torlatro.Ingestion.Core.Infrastructure;
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Core.Model.Token;
using Torlatro.Ingestion.Core.Repositories;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Communication.Events.Publisher;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Exceptions;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Security;
using Torlatro.Ingestion.Shared.Services;
using Microsoft.Extensions.Logging;
using EnrollmentTokenEntity = Torlatro.Ingestion.Core.Model.Meta.EnrollmentToken;

namespace Torlatro.Ingestion.Core.Registration;

public sealed class TenantConfigurationService : ITenantConfigurationService
{
    /// <summary>Default lifetime of an unconsumed invite minted by an operator.</summary>
    private const int DefaultInviteTtlMinutes = 60;
    /// <summary>Allowed TTL range for a minted invite; the upper bound is exactly one day.</summary>
    private const int MinEnrollmentTtlMinutes = 1;
    private const int MaxEnrollmentTtlMinutes = 1440;

    /// <summary>Lifetime of a tenant's bearer token issued by enrollment or rotation.</summary>
    private static readonly TimeSpan TenantTokenLifetime = TimeSpan.FromDays(30);

    /// <summary>
    /// Idempotent-retry window for a consumed enrollment token: a crashed agent may re-present the token within 24 h and receive a rotated token.
    /// </summary>
    private static readonly TimeSpan EnrollmentRetryWindow = TimeSpan.FromHours(24);

    /// <summary>
    /// How long a rotated-out bearer token keeps working after <see cref="RotateToken"/>: the agent picks the new token up on its next response.
    /// </summary>
    private static readonly TimeSpan RotateTokenGraceWindow = TimeSpan.FromHours(48);

    /// <summary>Cap on an invite's description.</summary>
    private const int MaxInviteDescriptionLength = 200;
    /// <summary>Cap on an invite's expected tenant name.</summary>
    private const int MaxInviteExpectedNameLength = 256;

    /// <summary>
    /// Recommended minimum length of an enrollment's one-time <c>nonce</c>: a nonce below 128 bits weakens the idempotent-retry replay protection,
    /// so it is accepted but flagged.
    /// </summary>
    private const int MinNonceBytes = 16;

    private readonly ILogger<TenantConfigurationService> _logger;
    private readonly ITenantRepository _tenantRepository;
    private readonly IApplicationVersionRepository _applicationVersionRepository;
    private readonly IApiTokenRepository _apiTokenRepository;
    private readonly IEnrollmentTokenRepository _enrollmentTokenRepository;
    private readonly IIngestionEventPublisher _ingestionEventPublisher;
    private readonly IWebhookClient _webhookClient;
    private readonly IDbContextTransactionProvider _transactionProvider;
    private readonly ITenantCache _tenantCache;
    private readonly IWebhookTokenProtector _webhookTokenProtector;
    private readonly ITimeService _timeService;
    private readonly ITenantContext _tenantContext;
    private readonly ICloudTokenSigner _cloudTokenSigner;

    public TenantConfigurationService(ILogger<TenantConfigurationService> logger, ITenantRepository tenantRepository, IApiTokenRepository apiTokenRepository,
        IEnrollmentTokenRepository enrollmentTokenRepository,
        IWebhookClient webhookClient, IWebhookTokenProtector webhookTokenProtector, IIngestionEventPublisher ingestionEventPublisher,
        IDbContextTransactionProvider transactionProvider, IApplicationVersionRepository applicationVersionRepository,
        ITenantCache tenantCache, ITimeService timeService, ITenantContext tenantContext, ICloudTokenSigner cloudTokenSigner)
    {
        _logger = logger;
        _tenantRepository = tenantRepository;
        _apiTokenRepository = apiTokenRepository;
        _enrollmentTokenRepository = enrollmentTokenRepository;
        _transactionProvider = transactionProvider;
        _applicationVersionRepository = applicationVersionRepository;
        _tenantCache = tenantCache;
        _ingestionEventPublisher = ingestionEventPublisher;
        _webhookClient = webhookClient;
        _webhookTokenProtector = webhookTokenProtector;
        _timeService = timeService;
        _tenantContext = tenantContext;
        _cloudTokenSigner = cloudTokenSigner;
    }

    /// <summary>
    /// A tenant name is used in control messages, log lines, on-disk paths and interpolated metadata IDs, so the client-supplied register path must not accept a name the sync-message parser would later reject.
    /// </summary>
    private static void EnsureValidTenantName(string name)
    {
        // The same predicate the sync-message parser relies on guards registration, so no
        // registered name is later unparseable.
        if (!MetadataIdentifier.IsTenantName(name))
        {
            throw new BadRequestException(
                $"Tenant name '{name}' is not valid. Allowed characters: letters, digits, underscore and dash.", null);
        }
    }

    /// <summary>
    /// Creates a new tenant, or replaces an existing one of the same name when overriding is requested. The tenant records the webhook endpoint deliveries may reach and the credential they present.
    /// </summary>
    public async Task<ResultVm<string>> Register(TenantIM input)
    {
        EnsureValidTenantName(input.Name);
        EnsureWebhookCredential(input.WebhookToken, input.JwkSet);

        // Signed-only enrollment has no bearer credential to probe the endpoint with, so the probe is skipped for it.
        if (input.JwkSet == null)
        {
            // Probing happens before the transaction, so an unreachable endpoint leaves no tenant
            // or token behind.
            ResultVm webhookVerificationResult = await _webhookClient.TryProbe(input.WebhookUrl, input.WebhookToken);
            if (!webhookVerificationResult.IsSuccess)
            {
                return new ResultVm<string>(webhookVerificationResult.Status, "Webhook '" + input.WebhookUrl + "' verification failed: " + webhookVerificationResult.Message);
            }
        }

        string apiToken = await _transactionProvider.WithTransaction(async () =>
        {
            Tenant? tenantExists = await _tenantRepository.GetByName(input.Name, false);
            if (tenantExists != null)
            {
                if (!input.Override)
                {
                    throw new ConflictException("Tenant with same Name already exists");
                }

                // Invalidate the existing tenant so the user may override it
                await _tenantRepository.Invalidate(tenantExists.TenantId);
                await _apiTokenRepository.InvalidateAll(tenantExists.TenantId);

                // Remove from the cache so the overridden tenant can never resolve under its old — now inactive — identity.
                _tenantCache.Remove(tenantExists.Uuid);
                await _ingestionEventPublisher.PublishTenantDeleted(new TenantId(tenantExists.Uuid, tenantExists.Identifier));
            }

            Guid uuid = Guid.NewGuid();
            // A signed-only tenant has no bearer token, so an empty string is protected in its
            // place. The tenant uuid is passed so the protected value is bound to this tenant.
            Tenant tenant = await _tenantRepository.Add(uuid, input.Name, input.WebhookUrl, _webhookTokenProtector.Protect(input.WebhookToken ?? string.Empty, uuid), input.VersionId, input.JwkSet);
            // Unlike enrollment and rotation, this token is added without the 30-day lifetime
            // argument.
            ApiToken token = await _apiTokenRepository.Add(tenant.TenantId, "tenant", input.Name + " tenant token");
            return token.Token;
        });
        return new ResultVm<string>(apiToken);
    }

    /// <summary>
    /// Mints a one-time enrollment token bound to no tenant (or an optional expected name), storing only its hash, with a short TTL.
    /// </summary>
    public async Task<ResultVm<InviteResultVm>> CreateInvite(InviteIM input)
    {
        if (input.Description != null && input.Description.Length > MaxInviteDescriptionLength)
        {
            return new ResultVm<InviteResultVm>(
                HttpStatusCode.BadRequest,
                $"Description cannot exceed {MaxInviteDescriptionLength} characters.");
        }

        if (input.ExpectedName != null && input.ExpectedName.Length > MaxInviteExpectedNameLength)
        {
            return new ResultVm<InviteResultVm>(
                HttpStatusCode.BadRequest,
                $"ExpectedName cannot exceed {MaxInviteExpectedNameLength} characters.");
        }

        // Both bounds are inclusive. 1 and 1440 are accepted; 0 and 1441 are rejected. A null TTL
        // skips the check and takes the default.
        if (input.TtlMinutes is { } ttl && (ttl < MinEnrollmentTtlMinutes || ttl > MaxEnrollmentTtlMinutes))
        {
            return new ResultVm<InviteResultVm>(
                HttpStatusCode.BadRequest,
                $"TtlMinutes must be between {MinEnrollmentTtlMinutes} and {MaxEnrollmentTtlMinutes}.");
        }

        DateTime now = _timeService.GetUtcNow();
        // With no TTL given, an invite minted at 09:00 expires at 10:00.
        TimeSpan lifetime = TimeSpan.FromMinutes(input.TtlMinutes ?? DefaultInviteTtlMinutes);
        DateTime expiresAt = now + lifetime;

        string token = EnrollmentTokenHasher.Generate();
        // Only the hash is persisted. The plain token leaves this method once, in the result, and
        // cannot be recovered later.
        await _enrollmentTokenRepository.Add(EnrollmentTokenHasher.Hash(token), now, expiresAt, input.ExpectedName, input.Description);

        // The token itself is deliberately left out of the log line.
        _logger.LogInformation("Enrollment invite created (expectedName '{ExpectedName}', expires {ExpiresAt})", input.ExpectedName, expiresAt);

        return new ResultVm<InviteResultVm>(new InviteResultVm(token, expiresAt));
    }

    /// <summary>
    /// Creates the named tenant by consuming a one-time enrollment token.
    /// The enrollment token is single-use and atomically consumed; the returned API token is shown exactly once and persisted by the agent.
    /// </summary>
    public async Task<ResultVm<SelfRegisterResultVm>> SelfRegister(SelfRegisterIM input)
    {
        EnsureValidTenantName(input.Name);
        EnsureWebhookCredential(input.WebhookToken, input.JwkSet);

        // A nonce shorter than 128 bits (16 bytes) works but weakens the idempotent-retry replay protection for a crashed agent.
        // Accept it, but flag it for operators to see.
        if (Encoding.UTF8.GetByteCount(input.Nonce) < MinNonceBytes)
        {
            _logger.LogWarning(
                "Self-register for '{Name}' supplied a nonce shorter than the recommended {MinNonceBytes} bytes; idempotent-retry replay protection is weakened for this instance",
                input.Name,
                MinNonceBytes);
        }

        string tokenHash = EnrollmentTokenHasher.Hash(input.EnrollmentToken);
        DateTime now = _timeService.GetUtcNow();

        EnrollmentTokenEntity? candidate = await _enrollmentTokenRepository.GetByHash(tokenHash);

        // Every reason a token cannot be used collapses to one indistinguishable response.
        if (candidate == null)
        {
            throw new AuthenticationException("Enrollment token cannot be used.");
        }

        // Reject the new-enrollment path for a token that is expired or was minted for a different name up front so we never
        // perform the external webhook probe for a request that cannot succeed. Consumed tokens fall through to the atomic
        // UPDATE below, which distinguishes the idempotent-retry window from an outright reject.
        if (candidate.Consumed == null)
        {
            // The check is <=, so a token whose expiry equals the current instant is already
            // unusable.
            if (candidate.Expires <= now)
            {
                throw new AuthenticationException("Enrollment token cannot be used.");
            }

            // This is checked before the probe only to avoid an outbound request for a doomed
            // enrollment. The check is repeated inside the transaction after the consume.
            if (candidate.ExpectedName != null && candidate.ExpectedName != input.Name)
            {
                throw new ConflictException("Tenant name does not match the invite.");
            }

            // Verify the webhook is reachable before a tenant and token come into existence.
            // Signed-only enrollment has no bearer credential to probe the endpoint with, so the probe is skipped for it.
            if (input.JwkSet == null)
            {
                ResultVm webhookVerificationResult = await _webhookClient.TryProbe(input.WebhookUrl, input.WebhookToken);
                if (!webhookVerificationResult.IsSuccess)
                {
                    // The probe's own status and message are not passed back, so an enrolling
                    // caller learns nothing about why the endpoint failed.
                    return new ResultVm<SelfRegisterResultVm>(HttpStatusCode.BadRequest, "Enrollment failed.");
                }
            }
        }

        SelfRegisterResultVm result = await _transactionProvider.WithTransaction(async () =>
        {
            // The consume time is read again inside the transaction. The window and consume stamp
            // use this value, not the earlier one taken before the probe.
            DateTime consumeNow = _timeService.GetUtcNow();

            // Single-use enforcement lives in one database statement: whoever flips Consumed from NULL wins. A concurrent
            // second use sees Consumed already set, and either wins the idempotent-retry path below or is rejected.
            if (await _enrollmentTokenRepository.TryConsume(tokenHash, consumeNow) == 0)
            {
                // Re-read after the failed consume, because the first lookup may predate the
                // competing consume and lack its tenant and nonce.
                EnrollmentTokenEntity? consumed = await _enrollmentTokenRepository.GetByHash(tokenHash);

                // Idempotent re-create for crashed-mid-run agents: the same token is accepted again within 24 h, but only
                // from a request that still carries the nonce of the original consume, and only if the tenant it created still exists.
                if (consumed is { Consumed: not null, CreatedTenantUuid: not null, NonceHash: not null }
                    && consumed.Consumed.Value + EnrollmentRetryWindow >= consumeNow)
                {
                    // The retry must carry the same nonce as the original consume. The compare is
                    // fixed-time, and a mismatch is rejected even inside the retry window, so
                    // holding only the enrollment token is not enough to re-enroll.
                    if (!EnrollmentTokenHasher.FixedTimeEquals(consumed.NonceHash, EnrollmentTokenHasher.Hash(input.Nonce)))
                    {
                        _logger.LogWarning(
                            "Self-register retry for tenant {TenantUuid} rejected: nonce did not match the consumed enrollment token (possible replay attempt)",
                            consumed.CreatedTenantUuid.Value);
                        throw new AuthenticationException("Enrollment token cannot be used.");
                    }

                    TenantInfo? info = await _tenantRepository.GetInfoByGuid(consumed.CreatedTenantUuid.Value);
                    if (info == null)
                    {
                        throw new AuthenticationException("Enrollment token cannot be used.");
                    }

                    // Every token of the tenant, including the one returned to the crashed run, is
                    // invalidated before the replacement is issued. After a retry only the newest
                    // token works.
                    await _apiTokenRepository.InvalidateAll(info.Id);
                    ApiToken rotated = await _apiTokenRepository.Add(info.Id, "tenant", info.Ident + " tenant token", TenantTokenLifetime);

                    _logger.LogWarning(
                        "Self-register retry rotated the API token for tenant {TenantUuid} (idempotent re-enrollment within the {RetryWindowHours}h window)",
                        consumed.CreatedTenantUuid.Value,
                        EnrollmentRetryWindow.TotalHours);

                    // The retry answers with the same shape as a first enrollment, so the agent
                    // cannot tell the two apart and needs no separate handling.
                    return new SelfRegisterResultVm(rotated.Token, consumed.CreatedTenantUuid.Value, rotated.Expiration, _cloudTokenSigner.GetIssuer());
                }

                // Outside the retry window, or with no recorded tenant or nonce, a consumed token
                // gets the same reply as an unknown one.
                throw new AuthenticationException("Enrollment token cannot be used.");
            }

            // Winning the consume decides the single race: a second self-register carrying the same token fell through to the retry
            // branch above. Re-checked with the bound name below so the transaction stays self-contained.
            EnrollmentTokenEntity enrollment = (await _enrollmentTokenRepository.GetByHash(tokenHash))!;
            if (enrollment.ExpectedName != null && enrollment.ExpectedName != input.Name)
            {
                throw new ConflictException("Tenant name does not match the invite.");
            }

            if (await _tenantRepository.GetByName(input.Name, false) != null)
            {
                throw new ConflictException("Tenant with same Name already exists");
            }

            Guid uuid = Guid.NewGuid();
            Tenant tenant = await _tenantRepository.Add(uuid, input.Name, input.WebhookUrl, _webhookTokenProtector.Protect(input.WebhookToken ?? string.Empty, uuid), null, input.JwkSet);
            ApiToken token = await _apiTokenRepository.Add(tenant.TenantId, "tenant", input.Name + " tenant token", TenantTokenLifetime);
            // Recording the created tenant and the nonce hash is what later lets the retry branch
            // accept this token. Without it every retry is rejected.
            await _enrollmentTokenRepository.WriteConsumeResult(
                enrollment.EnrollmentTokenId,
                tenant.Uuid,
                EnrollmentTokenHasher.Hash(input.Nonce));

            _logger.LogInformation("Tenant '{Name}' self-registered ({TenantUuid}) via enrollment token", input.Name, tenant.Uuid);

            return new SelfRegisterResultVm(token.Token, tenant.Uuid, token.Expiration, _cloudTokenSigner.GetIssuer());
        });

        return new ResultVm<SelfRegisterResultVm>(result);
    }

    /// <summary>
    /// Issues a fresh bearer token for the calling tenant and keeps every existing one alive for a short grace window so the agent can pick up the new value on its next response.
    /// </summary>
    public async Task<ResultVm<RotateTokenResultVm>> RotateToken()
    {
        // The tenant comes from the caller's context, so a tenant can only rotate its own tokens.
        int tenantId = _tenantContext.Current.Id;

        RotateTokenResultVm result = await _transactionProvider.WithTransaction(async () =>
        {
            // The grace is measured from now. Rotating at 12:00 leaves every older token valid
            // until 12:00 two days later, while the new one lasts 30 days.
            DateTime shortenedExpiry = _timeService.GetUtcNow().Add(RotateTokenGraceWindow);
            // Shortening runs before the new token is added, so the fresh token is not itself cut
            // to the grace window.
            await _apiTokenRepository.ShortenTenantTokenExpiryToGrace(tenantId, shortenedExpiry);

            ApiToken issued = await _apiTokenRepository.Add(tenantId, "tenant", "rotated tenant token", TenantTokenLifetime);
            return new RotateTokenResultVm(issued.Token, issued.Expiration);
        });

        return new ResultVm<RotateTokenResultVm>(result);
    }

    public async Task<ResultVm> Update(string tenantName, TenantUpdateIM input)
    {
        Tenant? tenant = await _tenantRepository.GetByName(tenantName, true);
        return await Update(tenant, input);
    }


    public async Task<ResultVm> Update(int tenantId, TenantUpdateIM input)
    {
        Tenant? tenant = await _tenantRepository.GetById(tenantId);
        return await Update(tenant, input);
    }

    /// <summary>
    /// Moves a tenant to another metadata version. The tenant's webhook is unchanged.
    /// </summary>
    public async Task<ResultVm> UpdateVersion(TenantInfo tenant, (int Major, int Minor) version)
    {
        ApplicationVersion? versionEntity = await _applicationVersionRepository.Get(version, true);
        await _transactionProvider.WithTransaction(async () =>
        {
            await _tenantRepository.Update(tenant.Id, null, null, versionEntity.ApplicationVersionId, null);
        });

        // The tenant model referenced a version; drop it so a stale version is not served.
        _tenantCache.Remove(tenant.Guid);

        return ResultVm.Ok;
    }

    /// <summary>
    /// Removes a tenant by name: invalidates the tenant and its API tokens and publishes its deletion. A name that resolves to no tenant changes nothing.
    /// </summary>
    public async Task<ResultVm> SetInactive(string tenantName)
    {
        // A name that resolves to no tenant still answers Ok, so repeating a removal is harmless.
        try
        {
            await _transactionProvider.WithTransaction(async () =>
            {
                Tenant? tenant = await _tenantRepository.GetByName(tenantName, false);
                if (tenant != null)
                {
                    await _tenantRepository.Invalidate(tenant.TenantId);
                    await _apiTokenRepository.InvalidateAll(tenant.TenantId);

                    // Drop the cached Tenant so it cannot serve its old identity past deletion.
                    _tenantCache.Remove(tenant.Uuid);
                    await _ingestionEventPublisher.PublishTenantDeleted(new TenantId(tenant.Uuid, tenant.Identifier));
                }
            });
            return ResultVm.Ok;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while setting tenant inactive");
            return new ResultVm(HttpStatusCode.InternalServerError, ex.Message);
        }
    }

    /// <summary>
    /// Moves an <see cref="TenantStateEnum.Active"/> tenant to <see cref="TenantStateEnum.Inactive"/> without deleting anything and publishes its deactivation.
    /// </summary>
    public Task<ResultVm> Deactivate(string tenantName) => SetActivation(
        tenantName,
        TenantStateEnum.Active,
        tenant => _tenantRepository.Deactivate(tenant.TenantId),
        tenant => _ingestionEventPublisher.PublishTenantDeactivated(tenant),
        "Error while deactivating tenant");

    /// <summary>
    /// Returns an <see cref="TenantStateEnum.Inactive"/> tenant to <see cref="TenantStateEnum.Active"/> and publishes its reactivation.
    /// </summary>
    public Task<ResultVm> Reactivate(string tenantName) => SetActivation(
        tenantName,
        TenantStateEnum.Inactive,
        tenant => _tenantRepository.Reactivate(tenant.TenantId),
        tenant => _ingestionEventPublisher.PublishTenantReactivated(tenant),
        "Error while reactivating tenant");

    /// <summary>
    /// Flips a tenant between the two activation states inside one transaction, and publishes the change only when the guarded write actually performed the transition.
    /// </summary>
    private async Task<ResultVm> SetActivation(
        string tenantName,
        TenantStateEnum expected,
        Func<Tenant, Task<int>> apply,
        Func<TenantId, Task> publish,
        string failureMessage)
    {
        try
        {
            return await _transactionProvider.WithTransaction(async () =>
            {
                // GetLiveByName is used here, unlike SetInactive's GetByName, so activation only
                // finds tenants it can act on.
                Tenant? tenant = await _tenantRepository.GetLiveByName(tenantName);
                if (tenant == null)
                {
                    return new ResultVm(HttpStatusCode.NotFound, $"Tenant '{tenantName}' was not found");
                }

                // The state is checked first to give a clear Conflict. The guarded write below
                // still decides, because the state may change between read and write.
                if (tenant.TenantStateId != expected.Value)
                {
                    return new ResultVm(HttpStatusCode.Conflict, $"Tenant '{tenantName}' is not {expected.Name}");
                }

                // The apply delegate returns the number of rows changed. Zero means nothing was
                // written, so neither the cache nor subscribers are told of a change.
                if (await apply(tenant) == 0)
                {
                    // Only a concurrent change can leave the guarded write with nothing to do.
                    return new ResultVm(HttpStatusCode.Conflict, $"Tenant '{tenantName}' is not {expected.Name}");
                }

                // The cached Tenant carries its state, so it must not serve the stale one past the change.
                _tenantCache.Remove(tenant.Uuid);
                await publish(new TenantId(tenant.Uuid, tenant.Identifier));

                return ResultVm.Ok;
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{FailureMessage}", failureMessage);
            return new ResultVm(HttpStatusCode.InternalServerError, ex.Message);
        }
    }

    private async Task<ResultVm> Update(Tenant? tenant, TenantUpdateIM input)
    {
        // Parse (not merely validate) the key set once, so a malformed set is rejected here and the proof below reads one already-parsed set.
        if (input.JwkSet != null)
        {
            JwkSetValidator.Parse(input.JwkSet);
        }

        if (tenant == null)
        {
            return new ResultVm(HttpStatusCode.NotFound, "Tenant was not found");
        }

        string webhookUrl = input.WebhookUrl ?? tenant.WebhookUrl;
        // RefreshToken wins over WebhookToken. With neither given, the stored credential is
        // unprotected and reused only for probing.
        string? providedToken = input.RefreshToken ?? input.WebhookToken;
        string? legacyToken = providedToken
            ?? (string.IsNullOrWhiteSpace(tenant.WebhookToken)
                ? null
                : _webhookTokenProtector.Unprotect(tenant.WebhookToken, tenant.Uuid));

        // Enrolling signed-only strips the bearer credential, so it must first prove its endpoint really verifies signed deliveries.
        bool enrolling = input.JwkSet != null;
        WebhookVerification verification = await VerifyWebhook(tenant, webhookUrl, legacyToken, enrolling);
        // A failed probe blocks the update unless a key set is being enrolled. In that case the
        // update proceeds and the failure is reported afterwards.
        if (!verification.Probe.IsSuccess && !enrolling)
        {
            return new ResultVm(verification.Probe.Status, "Webhook '" + webhookUrl + "' verification failed: " + verification.Probe.Message);
        }

        // Absent means keep the stored credential; a provided one replaces it with its protected form.
        string? storedToken = providedToken == null
            ? null
            : _webhookTokenProtector.Protect(providedToken, tenant.Uuid);

        await _transactionProvider.WithTransaction(async () =>
        {
            await _tenantRepository.Update(tenant.TenantId, input.WebhookUrl, storedToken, input.VersionId, input.JwkSet);
        });

        // Drop the cached tenant so the updated configuration is served.
        _tenantCache.Remove(tenant.Uuid);

        // Only a signed probe accepted by the endpoint promotes the tenant to signed-only delivery.
        if (verification.SignedAccepted)
        {
            await _tenantRepository.MarkJwkSetVerified(tenant.TenantId, _timeService.GetUtcNow());
        }

        if (!verification.Probe.IsSuccess)
        {
            // The update is honoured — the stored credential is the agent's recovery path — but the endpoint is failing right now, which the operator must see.
            _logger.LogWarning(
                "Tenant '{Tenant}' published a key set while its webhook '{Url}' is failing ({Status}); the key is stored unverified and deliveries keep using the stored credential until a signed probe is accepted.",
                tenant.Identifier,
                LogSafeUri.Describe(webhookUrl),
                verification.Probe.Status);

            return new ResultVm(verification.Probe.Status, "Webhook '" + webhookUrl + "' verification failed: " + verification.Probe.Message);
        }

        if (input.JwkSet != null)
        {
            _logger.LogInformation("Tenant '{Tenant}' enrolled onto signed webhook deliveries; the signed path was {Proof} by this call's probe.",
                tenant.Identifier, verification.SignedAccepted ? "proven" : "not accepted, so deliveries keep using the stored credential");
        }

        return ResultVm.Ok;
    }

    /// <summary>
    /// The outcome of probing a tenant's webhook. <c>SignedAccepted</c> is true only when the endpoint has accepted a signed token.
    /// </summary>
    private sealed record WebhookVerification(ResultVm Probe, bool SignedAccepted);

    /// <summary>
    /// Probes with a signed token when enrolling, when the tenant already has a key set, or when there is no stored credential.
    /// A failed signed probe falls back to the stored credential when one exists; that fallback never counts as a signed acceptance.
    /// </summary>
    private async Task<WebhookVerification> VerifyWebhook(Tenant tenant, string url, string? legacyToken, bool enrolling)
    {
        // A signed probe is tried when enrolling, when a key set is already stored, or when there
        // is no bearer credential to fall back on.
        if (enrolling || tenant.JwkSet != null || legacyToken == null)
        {
            string signedToken = await _cloudTokenSigner.MintWebhookToken(tenant.Uuid, tenant.Identifier, enrolling || tenant.JwkSet != null);
            ResultVm signed = await _webhookClient.TryProbe(url, signedToken);
            // With no stored credential there is nothing to fall back to, so the signed result
            // stands, success or failure.
            if (signed.IsSuccess || legacyToken == null)
            {
                return new WebhookVerification(signed, signed.IsSuccess);
            }

            // Metadata only: neither credential is logged.
            _logger.LogInformation(
                "Tenant '{Tenant}' did not accept a signed webhook probe ({Status}); falling back to its stored credential to verify this update.",
                tenant.Identifier,
                signed.Status);
        }

        // This is reached only with a non-null legacy token: either the signed branch was skipped,
        // which requires one, or it fell through, which also requires one.
        return new WebhookVerification(await _webhookClient.TryProbe(url, legacyToken), SignedAccepted: false);
    }

    /// <summary>
    /// Requires either a legacy bearer webhook token or a signed-only JWK set.
    /// </summary>
    private static void EnsureWebhookCredential(string? webhookToken, string? jwkSet)
    {
        // A key set takes precedence. When one is present, the webhook token is neither required
        // nor checked.
        if (jwkSet != null)
        {
            // Parse up front so a malformed key set is a bad request, not a persisted tenant that every delivery later trips over.
            JwkSetValidator.Parse(jwkSet);
            return;
        }

        // An empty token counts as missing, so a tenant can never be registered with neither
        // credential.
        if (string.IsNullOrEmpty(webhookToken))
        {
            throw new BadRequestException("Either WebhookToken or JwkSet must be provided");
        }
    }
}
