/*
 * Drives setup of an AutoCount connection profile and its VelmeVex pairing. Validate checks the
 * draft fields. TestConnectionAsync validates and then calls the injected tester, optionally
 * filling in the stored password. PairAsync pairs and records the response on the draft.
 * ValidateForSave adds the pairing requirement, and Save copies the draft into the config, writes
 * it and stores the password. The draft is the shared state: what PairAsync writes onto it is read
 * later by ValidateForSave and Save, and the secret key "autocount-password" links Save,
 * HasStoredPassword and the stored-password test.
 */
using Synapse.Core.Config;
using Synapse.Core.Logging;
using Synapse.Core.Pairing;
using Synapse.Core.Protocol;
using Synapse.Core.Runtime;

namespace Synapse.App.Presenters;

public sealed record SetupValidation(
    bool IsValid,
    IReadOnlyList<string> Errors)
{
    public static SetupValidation Ok { get; } = new(true, Array.Empty<string>());

    public static SetupValidation Failed(params string[] errors) => new(false, errors);

    /// <summary>
    /// Joins the messages one per line, as used for the message of a failed connection test.
    /// </summary>
    public string ErrorText => string.Join(Environment.NewLine, Errors);
}

/// <summary>
/// Adapts PairingClient to IPairingService by forwarding the call unchanged, so the presenter
/// depends only on the interface.
/// </summary>
public sealed class PairingService : IPairingService
{
    private readonly PairingClient _client;
    public PairingService(PairingClient client) => _client = client ?? throw new ArgumentNullException(nameof(client));
    public Task<PairResponse> PairAsync(ConnectionString connection, CancellationToken cancellationToken = default)
        => _client.PairAsync(connection, cancellationToken);
}

public sealed class SetupPresenter
{
    private readonly IAutoCountConnectionTester _tester;
    private readonly IPairingService _pairing;
    private readonly ISecretStore _secrets;
    private readonly ISynapseLogger _logger;

    public SetupPresenter(
        IAutoCountConnectionTester tester,
        IPairingService pairing,
        ISecretStore secrets,
        ISynapseLogger? logger = null)
    {
        _tester = tester ?? throw new ArgumentNullException(nameof(tester));
        _pairing = pairing ?? throw new ArgumentNullException(nameof(pairing));
        _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
        _logger = logger ?? NullSynapseLogger.Instance;
    }

    public SetupValidation Validate(SetupDraft draft, bool requirePassword)
    {
        ArgumentNullException.ThrowIfNull(draft);

        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(draft.Server)) errors.Add("AutoCount server is required.");
        if (string.IsNullOrWhiteSpace(draft.Book)) errors.Add("AutoCount account book is required.");
        if (string.IsNullOrWhiteSpace(draft.Username)) errors.Add("AutoCount username is required.");
        // The password check uses IsNullOrEmpty, so a whitespace-only password passes, and it
        // applies only when the caller requires one.
        if (requirePassword && string.IsNullOrEmpty(draft.Password)) errors.Add("AutoCount password is required.");

        // The connection string is optional here; when present it must parse, and the parser's
        // message becomes the error.
        if (!string.IsNullOrWhiteSpace(draft.ConnectionString))
        {
            try
            {
                ConnectionString.Parse(draft.ConnectionString!);
            }
            catch (ConnectionStringException ex)
            {
                errors.Add(ex.Message);
            }
        }

        return errors.Count == 0 ? SetupValidation.Ok : new SetupValidation(false, errors);
    }

    /// <summary>
    /// Validates a draft that is about to be saved. Unlike <see cref="Validate"/> this requires the VelmeVex pairing handshake
    /// to have completed, either in this session or previously (an existing connector id plus a stored device token).
    /// </summary>
    public SetupValidation ValidateForSave(SetupDraft draft, bool hasStoredPassword, string? existingConnectorId, bool hasStoredDeviceToken)
    {
        // A password is required only when none is stored yet. Field errors return before pairing
        // is considered, so the pairing message never mixes with them.
        var errors = Validate(draft, requirePassword: !hasStoredPassword);
        if (!errors.IsValid) return errors;

        // Paired means either this session's PairAsync set draft.Pairing, or an earlier connector
        // id is known and its device token is stored; an id without a token fails.
        var paired = draft.Pairing is not null
                     || (!string.IsNullOrWhiteSpace(existingConnectorId) && hasStoredDeviceToken);

        return paired ? SetupValidation.Ok : SetupValidation.Failed("Pair with VelmeVex before saving this profile.");
    }

    /// <summary>Tests the AutoCount connection, optionally using the stored password when none has been entered.</summary>
    public Task<AutoCountTestResult> TestConnectionAsync(SetupDraft draft, bool useStoredPassword, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // The stored password is used only when none was typed, the caller allows it, and the
        // store returns a non-empty value; otherwise the draft goes on unchanged and a missing
        // password fails validation.
        if (string.IsNullOrEmpty(draft.Password) && useStoredPassword && _secrets.TryGet("autocount-password", out var storedPassword) && !string.IsNullOrEmpty(storedPassword))
        {
            // A copy carries the stored password so the caller's draft never receives it.
            var withStored = new SetupDraft
            {
                Server = draft.Server,
                Book = draft.Book,
                Username = draft.Username,
                Password = storedPassword,
                ConnectionString = draft.ConnectionString,
                AllowWrites = draft.AllowWrites,
                StartAtLogin = draft.StartAtLogin
            };
            return TestConnectionAsync(withStored, cancellationToken);
        }

        return TestConnectionAsync(draft, cancellationToken);
    }

    public async Task<AutoCountTestResult> TestConnectionAsync(SetupDraft draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // Invalid drafts come back as a failed result holding the joined messages instead of an
        // exception.
        var validation = Validate(draft, requirePassword: true);
        if (!validation.IsValid) return AutoCountTestResult.Failed(validation.ErrorText);

        // Only book and server are logged. Server, book and username are trimmed for the tester,
        // while the password is passed as typed and never logged.
        _logger.Info($"Testing AutoCount connection to '{draft.Book}' on '{draft.Server}'.");
        var result = await _tester.TestAsync(new AutoCountConnectionSettings(draft.Server.Trim(), draft.Book.Trim(), draft.Username.Trim(), draft.Password), cancellationToken).ConfigureAwait(false);
        _logger.Info(result.Success ? $"AutoCount connection test succeeded for '{result.AccountBook}'." : $"AutoCount connection test failed: {result.Error}");
        return result;
    }

    /// <summary>Pairs with VelmeVex using the connection string on the draft and records the result on the draft for a later save.</summary>
    public async Task<PairResponse> PairAsync(SetupDraft draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);

        var connection = ConnectionString.Parse(draft.ConnectionString!);
        var response = await _pairing.PairAsync(connection, cancellationToken).ConfigureAwait(false);
        // Writing the response onto the draft is what lets ValidateForSave accept it and Save copy
        // its ids into the config.
        draft.Pairing = response;
        draft.PairingBaseUrl = connection.PairingBaseUrl;
        _logger.Info($"Paired connector '{response.ConnectorId}' with tenant '{response.TenantId}'.");
        return response;
    }

    /// <summary>Writes the config file and stores the password in the secret store.</summary>
    public void Save(SetupDraft draft, SynapseConfig config, string configPath)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(config);
        ArgumentException.ThrowIfNullOrWhiteSpace(configPath);

        config.AutoCountServer = draft.Server.Trim();
        config.AutoCountBook = draft.Book.Trim();
        config.AutoCountUsername = draft.Username.Trim();
        config.StartAtLogin = draft.StartAtLogin;
        config.AllowWrites = draft.AllowWrites;
        config.ReadOnly = !draft.AllowWrites;

        // Connector and tenant ids change only after a pairing in this session; otherwise the
        // config keeps its current values. The base URL is replaced only when one was recorded.
        if (draft.Pairing is not null)
        {
            config.ConnectorId = draft.Pairing.ConnectorId;
            config.TenantId = draft.Pairing.TenantId;
            if (!string.IsNullOrWhiteSpace(draft.PairingBaseUrl)) config.VelmeVexBaseUrl = draft.PairingBaseUrl;
        }

        config.Validate();
        config.Save(configPath);

        // The secret is stored only after the config was validated and saved, and only when a
        // password was typed; an empty field leaves any stored password in place.
        if (!string.IsNullOrEmpty(draft.Password)) _secrets.Save("autocount-password", draft.Password);

        _logger.Info($"Saved Synapse profile configuration to '{configPath}'.");
    }

    public bool HasStoredPassword => _secrets.Contains("autocount-password");

    /// <summary>
    /// A blank connector id gives false without querying the store; otherwise the token key is
    /// derived from the id.
    /// </summary>
    public bool HasStoredDeviceToken(string? connectorId)
        => !string.IsNullOrWhiteSpace(connectorId) && _secrets.Contains(SynapseSecrets.DeviceToken(connectorId));
}
