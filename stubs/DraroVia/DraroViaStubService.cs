// Stand-in for the DraroVia filter service: every rpc of DraroViaGRPC, worked out from how the
// control panel and the tray call it, over state kept in memory. Profiles and file types come from
// data.json, journal records from the file named by the JournalFile setting.
using System.Globalization;
using Google.Protobuf;
using Grpc.Core;
using MelbeTix;
using Empty = MelbeTix.Empty;

namespace DraroVia.Stub;

public sealed class DraroViaStubService : DraroViaGRPC.DraroViaGRPCBase
{
    private const int StatusActive = 1;
    private const int StatusPause = 3;
    private const int UpdateNone = 0;
    private const int UpdateConfirmation = 1;
    private const int UpdateDownloading = 2;
    private const int UpdateDownloaded = 3;

    private static readonly Task<Empty> Done = Task.FromResult(new Empty());

    private readonly object _lock = new();
    private readonly List<Profile> _profiles;
    private readonly FileTypesReply _fileTypes;
    private readonly Dictionary<string, HashSet<int>> _blockedExtensions = new();
    private readonly Dictionary<string, List<ListURL>> _urls = new();
    private readonly Dictionary<string, string> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<JournalRecord> _journal;
    private string _defaultGuid;
    private string _savedLogin = string.Empty;
    private int _status = StatusActive;
    private double _period;
    private DateTime? _pausedUntilUtc;
    private string _version;
    private string _updateVersion;
    private int _updateState = UpdateNone;
    private int _progress = -1;

    public DraroViaStubService(IConfiguration configuration)
    {
        var text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json"));
        var parser = new JsonParser(JsonParser.Settings.Default.WithIgnoreUnknownFields(true));
        _profiles = parser.Parse<ListProfiles>(text).Profiles.ToList();
        _fileTypes = parser.Parse<FileTypesReply>(text);
        _defaultGuid = _profiles.FirstOrDefault(p => p.Data.IsStandart)?.Data.GuidProfile ?? string.Empty;
        _version = configuration["Version"] is { Length: > 0 } version ? version : "1.0.0";
        _updateVersion = configuration["UpdateVersion"] ?? string.Empty;
        _journal = ReadJournal(configuration["JournalFile"]);
    }

    // ---- Status: 0 off, 1 active, 2 stopped, 3 paused; a positive pause period is minutes.

    public override Task<StatusReply> GetStatus(Empty request, ServerCallContext context)
    {
        lock (_lock)
        {
            if (_status == StatusPause && _pausedUntilUtc is { } until)
            {
                _period = (until - DateTime.UtcNow).TotalMinutes;
                if (_period <= 0)
                {
                    _status = StatusActive;
                    _period = 0;
                    _pausedUntilUtc = null;
                }
            }

            return Task.FromResult(new StatusReply
            {
                Status = _status,
                Period = _period,
                StealthMode = Find(_defaultGuid)?.Data.StealthMode ?? false
            });
        }
    }

    public override Task<Empty> SetStatus(StatusRequest request, ServerCallContext context)
    {
        if (request.Status is < 0 or > StatusPause)
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Неизвестный статус фильтра."));
        }

        lock (_lock)
        {
            _status = request.Status;
            _period = request.Status == StatusPause ? request.Period : 0;
            _pausedUntilUtc = _period > 0 ? DateTime.UtcNow.AddMinutes(_period) : null;
        }

        return Done;
    }

    // ---- Profiles

    public override Task<ListProfiles> GetProfiles(Empty request, ServerCallContext context)
    {
        lock (_lock)
        {
            var reply = new ListProfiles();
            reply.Profiles.Add(_profiles.Select(p => p.Clone()));
            return Task.FromResult(reply);
        }
    }

    public override Task<Empty> SaveProfile(ProfileData request, ServerCallContext context)
    {
        lock (_lock)
        {
            var profile = Require(request.GuidProfile);
            if (profile.Data.IsStandart)
            {
                throw new RpcException(new Status(StatusCode.FailedPrecondition, "Стандартный профиль нельзя изменять."));
            }

            var data = request.Clone();
            data.IdProfile = profile.Data.IdProfile;
            data.IsStandart = false;
            profile.Name = data.Name;
            profile.Data = data;
        }

        return Done;
    }

    public override Task<Empty> CreateNewProfile(ProfileDefault request, ServerCallContext context)
    {
        lock (_lock)
        {
            var source = Require(request.GuidProfile);
            var data = source.Data.Clone();
            data.IdProfile = _profiles.Max(p => p.Data.IdProfile) + 1;
            data.GuidProfile = Guid.NewGuid().ToString();
            data.IsStandart = false;
            data.Name = source.Name + " (копия)";
            _profiles.Add(new Profile { Name = data.Name, Data = data });
            _blockedExtensions[data.GuidProfile] = new HashSet<int>(BlockedOf(source.Data.GuidProfile));
        }

        return Done;
    }

    public override Task<Empty> RemovePolicy(ProfileDefault request, ServerCallContext context)
    {
        lock (_lock)
        {
            var profile = Require(request.GuidProfile);
            if (profile.Data.IsStandart || profile.Data.GuidProfile == _defaultGuid)
            {
                throw new RpcException(new Status(StatusCode.FailedPrecondition, "Стандартный профиль и профиль по умолчанию нельзя удалить."));
            }

            _profiles.Remove(profile);
            _blockedExtensions.Remove(request.GuidProfile);
            _urls.Remove(request.GuidProfile);
        }

        return Done;
    }

    public override Task<ProfileDefault> GetProfileDefault(Empty request, ServerCallContext context)
    {
        lock (_lock)
        {
            return Task.FromResult(new ProfileDefault { GuidProfile = _defaultGuid });
        }
    }

    public override Task<Empty> SetProfileDefault(ProfileDefault request, ServerCallContext context)
    {
        lock (_lock)
        {
            _defaultGuid = Require(request.GuidProfile).Data.GuidProfile;
        }

        return Done;
    }

    public override Task<Empty> SynchronizePolicy(Empty request, ServerCallContext context)
    {
        // No policy server stands behind the stand-in, so there is nothing to synchronize with.
        return Done;
    }

    public override Task<FileTypesReply> GetFileTypesAndExtensions(Empty request, ServerCallContext context)
        => Task.FromResult(_fileTypes.Clone());

    public override Task<BlockedExtensionsReply> GetPolicyBlockedExtensions(ProfileDefault request, ServerCallContext context)
    {
        lock (_lock)
        {
            var reply = new BlockedExtensionsReply();
            reply.ExtensionIds.Add(BlockedOf(Require(request.GuidProfile).Data.GuidProfile).Order());
            return Task.FromResult(reply);
        }
    }

    public override Task<Empty> SavePolicyBlockedExtensions(SaveBlockedExtensionsRequest request, ServerCallContext context)
    {
        lock (_lock)
        {
            _blockedExtensions[Require(request.GuidProfile).Data.GuidProfile] = new HashSet<int>(request.ExtensionIds);
        }

        return Done;
    }

    // ---- My resources: per profile, an address is either on the black or on the white list.

    public override Task<ListUrlResponse> GetListURLs(ListUrlProfile request, ServerCallContext context)
    {
        lock (_lock)
        {
            var urls = UrlsOf(Require(request.GuidProfile).Data.GuidProfile);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            urls.RemoveAll(u => u.StopTime > 0 && u.StopTime <= now);
            var reply = new ListUrlResponse();
            reply.ListUrls.Add(urls.Select(u => u.Clone()));
            return Task.FromResult(reply);
        }
    }

    public override Task<Empty> AddURLToList(ListUrlAdd request, ServerCallContext context)
    {
        if (string.IsNullOrWhiteSpace(request.UrlData?.Url))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Не указан адрес."));
        }

        lock (_lock)
        {
            var urls = UrlsOf(Require(request.Profile?.GuidProfile).Data.GuidProfile);
            var url = request.UrlData.Clone();
            url.Url = url.Url.Trim();
            urls.RemoveAll(u => string.Equals(u.Url, url.Url, StringComparison.OrdinalIgnoreCase));
            urls.Add(url);
        }

        return Done;
    }

    public override Task<Empty> RemoveURLFromList(ListUrlRemove request, ServerCallContext context)
    {
        lock (_lock)
        {
            UrlsOf(Require(request.Profile?.GuidProfile).Data.GuidProfile)
                .RemoveAll(u => string.Equals(u.Url, request.Url, StringComparison.OrdinalIgnoreCase));
        }

        return Done;
    }

    // ---- Accounts: a plain sign-in stand-in.

    public override Task<RegisterResult> Register(RegisterData request, ServerCallContext context)
    {
        lock (_lock)
        {
            if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrEmpty(request.Password))
            {
                return Task.FromResult(new RegisterResult { Code = 1, Message = "Не указаны Email или пароль." });
            }

            if (!_accounts.TryAdd(request.Email, request.Password))
            {
                return Task.FromResult(new RegisterResult { Code = 1, Message = "Пользователь с таким Email уже зарегистрирован." });
            }

            _savedLogin = request.Email;
            return Task.FromResult(new RegisterResult { Code = 0 });
        }
    }

    public override Task<LoginResult> Login(LoginData request, ServerCallContext context)
    {
        lock (_lock)
        {
            // The tray and uninstall windows send only a password: it is checked for the saved login.
            var login = string.IsNullOrEmpty(request.Login) ? _savedLogin : request.Login;
            if (_accounts.TryGetValue(login, out var password) && password == request.Password)
            {
                _savedLogin = login;
                return Task.FromResult(new LoginResult { Code = 0 });
            }

            return Task.FromResult(new LoginResult { Code = 2, Message = "Неверный логин или пароль." });
        }
    }

    public override Task<SavedLoginReply> GetSavedLogin(Empty request, ServerCallContext context)
    {
        lock (_lock)
        {
            return Task.FromResult(new SavedLoginReply { Login = _savedLogin });
        }
    }

    // ---- Licences: a licence-server stand-in that always refuses.

    public override Task<LicenseInfo> GetLicenseInfo(Empty request, ServerCallContext context)
        => Task.FromResult(new LicenseInfo { Result = EnumExpirationDateResult.NoLicense });

    public override Task<ListLicenses> GetListLicenses(Empty request, ServerCallContext context)
        => Task.FromResult(new ListLicenses());

    public override Task<Empty> SetLicense(LicenseID request, ServerCallContext context)
        => throw new RpcException(new Status(StatusCode.PermissionDenied, "Сервер лицензий отказал в активации лицензии."));

    // ---- Journal

    public override Task<JournalReply> GetJournal(JournalRequest request, ServerCallContext context)
    {
        var from = request.From?.ToDateTime() ?? DateTime.MinValue;
        var to = request.To?.ToDateTime() ?? DateTime.MaxValue;
        lock (_lock)
        {
            var records = _journal
                .Where(r => r.Time.ToDateTime() >= from && r.Time.ToDateTime() < to)
                .OrderByDescending(r => r.Time.ToDateTime());
            var reply = new JournalReply();
            reply.Records.Add((request.MaxCount > 0 ? records.Take(request.MaxCount) : records).Select(r => r.Clone()));
            return Task.FromResult(reply);
        }
    }

    public override Task<Empty> ClearJournal(Empty request, ServerCallContext context)
    {
        lock (_lock)
        {
            _journal.Clear();
        }

        return Done;
    }

    // ---- Version, unblock requests and updates

    public override Task<VersionDraroVia> GetVersionDraroVia(Empty request, ServerCallContext context)
    {
        lock (_lock)
        {
            return Task.FromResult(new VersionDraroVia { Version = _version });
        }
    }

    public override Task<PendingUnblockReply> GetPendingUnblockDomain(Empty request, ServerCallContext context)
        => Task.FromResult(new PendingUnblockReply()); // the stand-in blocks nothing

    public override Task<UpdateStatusReply> GetUpdateStatus(Empty request, ServerCallContext context)
    {
        lock (_lock)
        {
            if (_updateState == UpdateDownloading)
            {
                _progress = Math.Min(100, _progress + 25);
                if (_progress == 100)
                {
                    _updateState = UpdateDownloaded;
                }
            }
            else if (_updateState == UpdateDownloaded)
            {
                // The downloaded version is installed and now runs.
                _version = _updateVersion;
                _updateVersion = string.Empty;
                _updateState = UpdateNone;
                _progress = -1;
            }

            return Task.FromResult(UpdateReply());
        }
    }

    public override Task<UpdateStatusReply> CheckForUpdates(Empty request, ServerCallContext context)
    {
        lock (_lock)
        {
            if (_updateState is not (UpdateDownloading or UpdateDownloaded))
            {
                _updateState = _updateVersion.Length > 0 ? UpdateConfirmation : UpdateNone;
            }

            return Task.FromResult(UpdateReply());
        }
    }

    public override Task<Empty> ConfirmUpdate(UpdateConfirmRequest request, ServerCallContext context)
    {
        lock (_lock)
        {
            if (!request.Accept)
            {
                _updateState = UpdateNone;
            }
            else if (_updateState == UpdateConfirmation)
            {
                _updateState = UpdateDownloading;
                _progress = 0;
            }
            else
            {
                throw new RpcException(new Status(StatusCode.FailedPrecondition, "Нет обновления для установки."));
            }
        }

        return Done;
    }

    private UpdateStatusReply UpdateReply() => new()
    {
        Supported = true,
        State = _updateState,
        Version = _updateState == UpdateNone ? _version : _updateVersion,
        Found = _updateVersion.Length > 0,
        Progress = _updateState == UpdateDownloading ? _progress : -1
    };

    private Profile? Find(string? guid) => _profiles.FirstOrDefault(p => p.Data.GuidProfile == guid);

    private Profile Require(string? guid)
        => Find(guid) ?? throw new RpcException(new Status(StatusCode.NotFound, "Профиль не найден."));

    private HashSet<int> BlockedOf(string guid)
        => _blockedExtensions.TryGetValue(guid, out var ids) ? ids : _blockedExtensions[guid] = new HashSet<int>();

    private List<ListURL> UrlsOf(string guid)
        => _urls.TryGetValue(guid, out var urls) ? urls : _urls[guid] = new List<ListURL>();

    /// <summary>
    /// One record a line: time;user;host;page;allowed;categories. Blank lines and lines starting
    /// with '#' are skipped.
    /// </summary>
    private static List<JournalRecord> ReadJournal(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return new List<JournalRecord>();
        }

        return File.ReadLines(path)
            .Where(line => line.Trim().Length > 0 && !line.TrimStart().StartsWith('#'))
            .Select(line => line.Split(';', 6))
            .Select(parts => new JournalRecord
            {
                Time = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTimeOffset(
                    DateTimeOffset.Parse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal)),
                User = parts[1],
                Host = parts[2],
                Page = parts[3],
                Allowed = parts[4].Trim() is "1" or "true" or "True",
                CategoryNames = parts.Length > 5 ? parts[5] : string.Empty
            })
            .ToList();
    }
}
