using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MIRARIO.Calc.App.Licensing.Native;
using MIRARIO.Calc.App.Services;

namespace MIRARIO.Calc.App.Licensing;

/// <summary>This machine's code: a hash of its firmware or OS identifiers; shown in groups of four.</summary>
public sealed record LicenseHardware(string MachineCode)
{
    public string DisplayCode => string.Join("-", Enumerable.Range(0, MachineCode.Length / 4).Select(i => MachineCode.Substring(i * 4, 4)));
}

/// <summary>
/// The install's device key (P-256): Thumbprint is the install id; X and Y (base64url) are the
/// public key the licence server binds a licence to.
/// </summary>
public sealed record LicenseDevice(string Thumbprint, string? X, string? Y);

/// <summary>
/// Reads, checks and keeps the licence of this machine (<c>%APPDATA%/MIRARIO.Calc/v5</c>), talks
/// to the licence server through <see cref="ActivationClient"/>, and tells listeners when the
/// state changes.
/// </summary>
public sealed class LicenseService
{
    private const string LicensePurpose = "license";
    private const string DevicePurpose = "device";
    private static readonly Lazy<LicenseService> LazyInstance = new(() => new LicenseService());
    private readonly object _gate = new();
    private LicenseHardware? _hardware;
    private LicenseDevice? _device;
    private ECDsa? _deviceKey;

    private LicenseService()
    {
        State = LicenseState.NotActivated;
    }

    public static LicenseService Instance => LazyInstance.Value;

    /// <summary>Licence server root (settings ServerBaseUrl).</summary>
    public string ServerBaseUrl { get; set; } = "https://api.example";

    public LicenseState State { get; private set; }

    /// <summary>The stored code and licence id; null when nothing was ever accepted.</summary>
    public LicenseCachePayload? Cache { get; private set; }

    public event EventHandler<LicenseState>? StateChanged;

    public LicenseHardware Hardware => _hardware ??= new LicenseHardware(ComputeMachineCode());

    public LicenseDevice Device
    {
        get
        {
            lock (_gate)
            {
                if (_device is null)
                {
                    _deviceKey = LoadOrCreateDeviceKey();
                    var p = _deviceKey.ExportParameters(false);
                    var pub = p.Q.X!.Concat(p.Q.Y!).ToArray();
                    _device = new LicenseDevice(
                        Convert.ToHexString(SHA256.HashData(pub)).Substring(0, 32).ToLowerInvariant(),
                        Base64Url(p.Q.X!),
                        Base64Url(p.Q.Y!));
                }

                return _device;
            }
        }
    }

    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRARIO.Calc", "v5");

    private static string LicenseFile => Path.Combine(Folder, "license.dat");

    private static string DeviceKeyFile => Path.Combine(Folder, "device.key");

    /// <summary>A new session id for the activation QR code (the server keeps it 24 h).</summary>
    public static string CreateSessionId() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>Rereads and rechecks the stored licence; raises StateChanged when the status changed.</summary>
    public LicenseState Refresh()
    {
        var (state, cache) = ReadStored();
        LicenseState previous;
        lock (_gate)
        {
            previous = State;
            State = state;
            Cache = cache;
        }

        if (previous.Status != state.Status || !Equals(previous.Payload, state.Payload))
        {
            StateChanged?.Invoke(this, state);
        }

        return state;
    }

    /// <summary>
    /// Checks a code against this machine and keeps it when it verifies. The message says what
    /// happened either way.
    /// </summary>
    public bool TryActivate(string code, out string message, string? licenseId)
    {
        var normalized = CrockfordBase32.Normalize(code);
        if (!OfflineLicenseCode.TryReadPayload(normalized, out var payload))
        {
            message = "授权码格式不正确，请核对后再试。";
            return false;
        }

        if (!OfflineLicenseCode.Verify(normalized, Hardware.MachineCode))
        {
            message = "授权码校验未通过：该码不属于本机或无效，未激活。";
            return false;
        }

        if (payload.ExpireAt is { } expire && expire < DateTime.Today)
        {
            message = $"该授权码已于 {expire:yyyy-MM-dd} 到期，未激活。";
            return false;
        }

        var cache = new LicenseCachePayload { Code = normalized, LicenseId = licenseId };
        var json = JsonSerializer.SerializeToUtf8Bytes(cache, AppJsonContext.Default.LicenseCachePayload);
        var blob = SecretProtector.Protect(json, LicensePurpose);
        if (blob is null)
        {
            message = "授权保存失败，请重试。";
            return false;
        }

        Directory.CreateDirectory(Folder);
        File.WriteAllBytes(LicenseFile, blob);
        var state = Refresh();
        message = state.Status == LicenseStatus.Active
            ? $"激活成功：{payload.DisplayText}。"
            : $"激活失败：{state.StatusText}。";
        return state.Status == LicenseStatus.Active;
    }

    /// <summary>Removes the stored licence of this machine (case data stays).</summary>
    public void Deactivate()
    {
        try
        {
            File.Delete(LicenseFile);
        }
        catch (IOException)
        {
        }

        Refresh();
    }

    /// <summary>
    /// Asks the licence server once for a licence bound to this machine (e.g. a trial claimed in
    /// the mini program) and activates what it returns. Failures leave the state as it is.
    /// </summary>
    public async Task TryFetchLicenseAsync()
    {
        var device = Device;
        var result = await new ActivationClient(ServerBaseUrl)
            .PollAsync(string.Empty, Hardware.MachineCode, device.Thumbprint, device.X, device.Y)
            .ConfigureAwait(false);
        if (result.Ok && result.Code is not null)
        {
            TryActivate(result.Code, out _, result.LicenseId);
        }
    }

    /// <summary>Sends a signed renewal heartbeat for the stored licence; true when the server confirms it.</summary>
    public async Task<bool> TryHeartbeatAsync()
    {
        var licenseId = Cache?.LicenseId;
        if (string.IsNullOrWhiteSpace(licenseId))
        {
            return false;
        }

        var device = Device;
        var request = new HeartbeatRequest
        {
            Mchid = Hardware.MachineCode,
            LicenseId = licenseId,
            InstallId = device.Thumbprint,
            Ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant(),
        };
        var signed = Encoding.UTF8.GetBytes($"{request.Mchid}|{request.LicenseId}|{request.InstallId}|{request.Ts}|{request.Nonce}");
        lock (_gate)
        {
            request.Sig = Base64Url(_deviceKey!.SignData(signed, HashAlgorithmName.SHA256));
        }

        return await new ActivationClient(ServerBaseUrl).SendHeartbeatAsync(request).ConfigureAwait(false);
    }

    private (LicenseState State, LicenseCachePayload? Cache) ReadStored()
    {
        byte[] blob;
        try
        {
            if (!File.Exists(LicenseFile))
            {
                return (LicenseState.NotActivated, null);
            }

            blob = File.ReadAllBytes(LicenseFile);
        }
        catch (IOException)
        {
            return (LicenseState.NotActivated, null);
        }

        LicenseCachePayload? cache = null;
        try
        {
            var plain = SecretProtector.Unprotect(blob, LicensePurpose);
            cache = plain is null ? null : JsonSerializer.Deserialize(plain, AppJsonContext.Default.LicenseCachePayload);
        }
        catch (JsonException)
        {
        }

        if (cache is null)
        {
            return (new LicenseState(LicenseStatus.Tampered, null, "本机授权文件无法读取，请清除后重新激活。"), null);
        }

        if (!OfflineLicenseCode.TryReadPayload(cache.Code, out var payload))
        {
            return (new LicenseState(LicenseStatus.InvalidCode, null, "保存的授权码无效，请重新激活。"), cache);
        }

        if (!OfflineLicenseCode.Verify(cache.Code, Hardware.MachineCode))
        {
            return (new LicenseState(LicenseStatus.MachineMismatch, null, "保存的授权码不属于本机，请重新激活。"), cache);
        }

        if (payload.ExpireAt is { } expire && expire < DateTime.Today)
        {
            return (new LicenseState(LicenseStatus.Expired, payload, $"授权已于 {expire:yyyy-MM-dd} 到期。"), cache);
        }

        var detail = payload.ExpireAt is { } until ? $"有效期至 {until:yyyy-MM-dd}。" : "永久有效。";
        return (new LicenseState(LicenseStatus.Active, payload, detail), cache);
    }

    private static string ComputeMachineCode()
    {
        string raw;
        if (OperatingSystem.IsWindows())
        {
            var s = SmbiosReader.Read();
            raw = $"{s.SystemUuid}|{s.BoardSerial}|{s.ProcessorId}";
        }
        else
        {
            var u = UnixFingerprint.Read();
            raw = $"{u.MachineId}|{u.VolumeSerial}|{u.SystemUuid}|{u.ProcessorId}|{u.BoardSerial}";
        }

        if (raw.Replace("|", string.Empty).Length == 0)
        {
            raw = Environment.MachineName;
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 20);
    }

    private static ECDsa LoadOrCreateDeviceKey()
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            if (File.Exists(DeviceKeyFile))
            {
                var plain = SecretProtector.Unprotect(File.ReadAllBytes(DeviceKeyFile), DevicePurpose);
                if (plain is not null)
                {
                    key.ImportPkcs8PrivateKey(plain, out _);
                    return key;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or CryptographicException)
        {
        }

        var blob = SecretProtector.Protect(key.ExportPkcs8PrivateKey(), DevicePurpose);
        if (blob is not null)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllBytes(DeviceKeyFile, blob);
            }
            catch (IOException)
            {
            }
        }

        return key;
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
