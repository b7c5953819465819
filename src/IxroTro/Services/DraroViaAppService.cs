using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Google.Protobuf.WellKnownTypes;
using IxroTro.Models;
using MelbeTix;
using System.Security.Claims;
using Empty = MelbeTix.Empty;

namespace IxroTro.Services;

/// <summary>
/// This class wraps every call to the DraroVia gRPC service behind OperationResult. RpcException
/// becomes a connection-error message and any other exception becomes a generic one, so callers
/// never see exceptions from these methods. Most methods also refresh the cached shell in AppState.
/// </summary>
public sealed class DraroViaAppService
{
    private readonly DraroViaGrpcClientFactory _clientFactory;
    private readonly AppState _appState;
    private readonly AppAuthState _authState;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<DraroViaAppService> _logger;
    private readonly PendingLoginStore _pendingLoginStore;

    public DraroViaAppService(
        DraroViaGrpcClientFactory clientFactory,
        AppState appState,
        AppAuthState authState,
        IHttpContextAccessor httpContextAccessor,
        ILogger<DraroViaAppService> logger,
        PendingLoginStore pendingLoginStore)
    {
        _clientFactory = clientFactory;
        _appState = appState;
        _authState = authState;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
        _pendingLoginStore = pendingLoginStore;
    }

    /// <summary>
    /// On success the result carries a pending-login token for the signed-in email. On failure it
    /// carries a user-facing message.
    /// </summary>
    public async Task<OperationResult<string>> LoginAsync(LoginFormModel model)
    {
        try
        {
            var client = _clientFactory.CreateClient();
            var result = await client.LoginAsync(new LoginData
            {
                Login = model.Email,
                Password = model.Password
            });

            // Code 0 means success. Code 2 gets a fixed wrong-credentials text, and every other
            // code shows the service's own message.
            if (result.Code == 0)
            {
                // Local auth state and the shell are updated before the token is created, so the
                // shell already holds the user name when the caller redeems the token.
                _authState.SignIn(model.Email);
                await RefreshShellAsync(model.Email);
                var ticket = _pendingLoginStore.CreateToken(model.Email);
                return OperationResult<string>.Success(ticket);
            }

            return OperationResult<string>.Fail(result.Code == 2
                ? "Некорректные логин и(или) пароль"
                : result.Message);
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[Login] Error RPC.");
            return OperationResult<string>.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Login] Error.");
            return OperationResult<string>.Fail("Непредвиденная ошибка!");
        }
    }

    /// <summary>
    /// This follows the same success path as LoginAsync: sign in locally, refresh the shell, then
    /// return a pending-login token.
    /// </summary>
    public async Task<OperationResult<string>> RegisterAsync(RegisterFormModel model)
    {
        try
        {
            var client = _clientFactory.CreateClient();
            var result = await client.RegisterAsync(new RegisterData
            {
                Nick = model.Nick,
                Name = model.Name,
                LastName = model.LastName,
                Email = model.Email,
                Password = model.Password
            });

            if (result.Code == 0)
            {
                _authState.SignIn(model.Email);
                await RefreshShellAsync(model.Email);
                var ticket = _pendingLoginStore.CreateToken(model.Email);
                return OperationResult<string>.Success(ticket);
            }

            // A blank service message is replaced with the generic error text so the user never
            // sees an empty failure.
            return OperationResult<string>.Fail(string.IsNullOrWhiteSpace(result.Message)
                ? "Непредвиденная ошибка!"
                : result.Message);
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[Register] Error RPC.");
            return OperationResult<string>.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Register] Error.");
            return OperationResult<string>.Fail("Непредвиденная ошибка!");
        }
    }

    public async Task LogoutAsync()
    {
        // HttpContext is absent outside a live HTTP request, so the cookie sign-out is skipped
        // then. The local auth and app state are cleared in every case.
        if (_httpContextAccessor.HttpContext is not null)
        {
            await _httpContextAccessor.HttpContext.SignOutAsync("Cookies");
        }

        _authState.SignOut();
        _appState.Clear();
    }

    private async Task SignInAsync(string userName)
    {
        if (_httpContextAccessor.HttpContext is null)
        {
            return;
        }

        var claims = new List<Claim>
        {
            new(ClaimTypes.Name, userName)
        };

        var identity = new ClaimsIdentity(claims, "Cookies", ClaimTypes.Name, ClaimTypes.Role);
        await _httpContextAccessor.HttpContext.SignInAsync("Cookies", new ClaimsPrincipal(identity));
    }

    /// <summary>
    /// This reads license, version and status and turns them into display text. The result is
    /// stored in AppState on both the success and failure paths.
    /// </summary>
    public async Task<ShellInfoModel> GetShellInfoAsync(string userName, bool isAuthenticated)
    {
        try
        {
            var client = _clientFactory.CreateClient();
            // The license number returned through out is discarded here, and only the text is
            // used.
            var licenseInfo = GetLicenseInfo(client, out _);
            var version = client.GetVersionDraroVia(new Empty());
            var status = client.GetStatus(new Empty());

            var statusFilter = (StatusFilter)status.Status;
            var period = status.Period;

            string statusText;
            if (statusFilter == StatusFilter.Active)
            {
                statusText = "Включен";
            }
            else if (statusFilter == StatusFilter.Pause)
            {
                // Period is minutes and is rounded up for display, so 2.1 shows as "3 мин". The
                // value -1, compared with a tolerance because it is a double, is shown as "until
                // reboot". Zero and any other negative value get the bare paused text.
                if (period > 0)
                {
                    statusText = $"Приостановлен ({(int)Math.Ceiling(period)} мин)";
                }
                else if (Math.Abs(period - (-1)) < 0.0001)
                {
                    statusText = "Приостановлен (до перезагрузки)";
                }
                else
                {
                    statusText = "Приостановлен";
                }
            }
            else
            {
                statusText = "Отключен";
            }

            var actionText = statusFilter == StatusFilter.Active ? "Выключить" : "Включить";

            var shell = new ShellInfoModel
            {
                LicenseInfo = licenseInfo,
                VersionInfo = version.Version,
                StatusActionText = actionText,
                StatusText = statusText,
                StatusCode = status.Status,
                Period = period,
                IsAuthenticated = isAuthenticated,
                UserName = userName ?? string.Empty
            };

            _appState.SetShell(shell);
            // The tray icon is asked to refresh only on success. The fallback path below updates
            // AppState without requesting it.
#if WINDOWS
            WindowsTrayIconService.RequestUpdate();
#endif
            return shell;
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[GetShellInfo] Error RPC.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[GetShellInfo] Error.");
        }

        // On any failure the shell is replaced with empty license and version text and an "enable"
        // action. This means a lost connection looks like a stopped filter rather than leaving
        // stale data.
        var fallback = new ShellInfoModel
        {
            LicenseInfo = string.Empty,
            VersionInfo = string.Empty,
            StatusActionText = "Включить",
            IsAuthenticated = isAuthenticated,
            UserName = userName ?? string.Empty
        };

        _appState.SetShell(fallback);
        return fallback;
    }

    /// <summary>
    /// Pass idProfile to choose the profile to show. Without it, or when the id is not found, the
    /// default profile is shown.
    /// </summary>
    public async Task<OperationResult<ProfileSettingsModel>> GetProfileSettingsAsync(int? idProfile = null)
    {
        try
        {
            var client = _clientFactory.CreateClient();
            // Refreshing the shell here also keeps the status bar current every time profiles are
            // loaded. Reusing the stored user name assumes a session is already set up.
            var shell = await GetShellInfoAsync(_appState.Shell.UserName, true);
            var defaultProfileGuid = client.GetProfileDefault(new Empty()).GuidProfile;
            var profilesReply = client.GetProfiles(new Empty()).Profiles;
            if (profilesReply.Count == 0)
            {
                return OperationResult<ProfileSettingsModel>.Fail("Профили не найдены.");
            }

            // Selection falls back in three steps: the requested id, then the profile whose guid
            // matches the service default, then the first profile returned. The earlier check for
            // an empty list is what makes the [0] index safe.
            var selectedProfile = profilesReply.FirstOrDefault(p => idProfile.HasValue && p.Data.IdProfile == idProfile.Value)
                ?? profilesReply.FirstOrDefault(p => p.Data.GuidProfile == defaultProfileGuid)
                ?? profilesReply[0];

            var model = new ProfileSettingsModel
            {
                Profiles = profilesReply.Select(p => new ProfileSelectionItem
                {
                    Id = p.Data.IdProfile,
                    Name = p.Name,
                    IsDefault = p.Data.GuidProfile == defaultProfileGuid,
                    IsStandard = p.Data.IsStandart
                }).OrderBy(p => p.Id).ToList(),
                SelectedProfileId = selectedProfile.Data.IdProfile,
                DefaultProfileName = profilesReply.FirstOrDefault(p => p.Data.GuidProfile == defaultProfileGuid)?.Name ?? "[не определен]",
                NameCurrentProfile = selectedProfile.Name,
                RosReestr = selectedProfile.Data.RosReestr,
                Federal = selectedProfile.Data.Federal,
                Uncategory = selectedProfile.Data.Uncategory,
                Dynamic = selectedProfile.Data.Dynamic,
                SafeSearch = selectedProfile.Data.SafeSearch,
                StealthMode = selectedProfile.Data.StealthMode,
                IsStandard = selectedProfile.Data.IsStandart,
                GuidProfile = selectedProfile.Data.GuidProfile,
                IllegalCategories = MapCategories(selectedProfile.Data.Illegal?.Categories),
                SocialCategories = MapCategories(selectedProfile.Data.Social?.Categories),
                NonEducationalCategories = MapCategories(selectedProfile.Data.NonEducational?.Categories),
                OtherCategories = MapCategories(selectedProfile.Data.Other?.Categories)
            };

            // Подгружаем файловые расширения и запрещённые расширения для текущего профиля
            try
            {
                var filesReply = client.GetFileTypesAndExtensions(new Empty());
                var blockedReply = client.GetPolicyBlockedExtensions(new ProfileDefault { GuidProfile = selectedProfile.Data.GuidProfile });
                var blockedSet = new HashSet<int>(blockedReply.ExtensionIds);
                model.FileTypes = filesReply.FileTypes.Select(ft => new FileTypeItemModel
                {
                    Id = ft.Id,
                    Name = ft.Name,
                    Extensions = ft.Extensions.Select(ext => new FileExtensionItemModel
                    {
                        Id = ext.Id,
                        FileTypeId = ext.FileTypeId,
                        Name = ext.Name,
                        Description = ext.Description,
                        Blocked = blockedSet.Contains(ext.Id)
                    }).ToList()
                }).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[GetFileTypesAndExtensions] Error.");
            }

            // SetShell is repeated with the same object GetShellInfoAsync already stored, so shell
            // and profile settings are written together at the end.
            _appState.SetShell(shell);
            _appState.SetProfileSettings(model);
            return OperationResult<ProfileSettingsModel>.Success(model);
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[GetProfiles] Error RPC.");
            return OperationResult<ProfileSettingsModel>.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[GetProfiles] Error.");
            return OperationResult<ProfileSettingsModel>.Fail("Непредвиденная ошибка!");
        }
    }

    public async Task<OperationResult> SaveProfileAsync(ProfileSettingsModel model)
    {
        try
        {
            // Standard profiles are refused before any client is created, so nothing is sent to
            // the service for them.
            if (model.IsStandard)
            {
                return OperationResult.Fail("Стандартный профиль нельзя изменять!");
            }

            var client = _clientFactory.CreateClient();
            var request = new ProfileData
            {
                IdProfile = model.SelectedProfileId,
                GuidProfile = model.GuidProfile,
                Name = model.NameCurrentProfile,
                RosReestr = model.RosReestr,
                Federal = model.Federal,
                Uncategory = model.Uncategory,
                Dynamic = model.Dynamic,
                SafeSearch = model.SafeSearch,
                StealthMode = model.StealthMode,
                Illegal = new IllegalData(),
                Social = new SocialData(),
                NonEducational = new NonEducationalData(),
                Other = new OtherData()
            };

            request.Illegal.Categories.AddRange(MapCategories(model.IllegalCategories));
            request.Social.Categories.AddRange(MapCategories(model.SocialCategories));
            request.NonEducational.Categories.AddRange(MapCategories(model.NonEducationalCategories));
            request.Other.Categories.AddRange(MapCategories(model.OtherCategories));

            client.SaveProfile(request);

            // Сохраняем запрещённые расширения по профилю
            try
            {
                // The request carries every extension currently marked Blocked across all file
                // types, not just the ones that changed. An empty list is still sent.
                var ext = new SaveBlockedExtensionsRequest { GuidProfile = model.GuidProfile };
                foreach (var ft in model.FileTypes)
                {
                    foreach (var e in ft.Extensions)
                    {
                        if (e.Blocked)
                        {
                            ext.ExtensionIds.Add(e.Id);
                        }
                    }
                }
                client.SavePolicyBlockedExtensions(ext);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SavePolicyBlockedExtensions] Error.");
                // Handed on to the outer handlers, so the save reports the failure.
                throw;
            }

            // The profile is reloaded from the service after saving, so AppState holds the stored
            // values rather than the edited model.
            await GetProfileSettingsAsync(model.SelectedProfileId);
            return OperationResult.Success();
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[SaveProfile] Error RPC.");
            return OperationResult.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SaveProfile] Error.");
            return OperationResult.Fail("Непредвиденная ошибка!");
        }
    }

    /// <summary>
    /// The profile is resolved from the cache when possible. The service is then asked to make it
    /// the default, and the settings are reloaded with it selected.
    /// </summary>
    public async Task<OperationResult> SetDefaultProfileAsync(int idProfile)
    {
        try
        {
            var current = _appState.ProfileSettings;
            var selectedProfile = current?.Profiles.FirstOrDefault(p => p.Id == idProfile);

            // The cache can be missing or can lack this id, for example after profiles changed
            // elsewhere. In that case the settings are reloaded once before giving up.
            if (current is null || selectedProfile is null)
            {
                var loaded = await GetProfileSettingsAsync(idProfile);
                selectedProfile = loaded.Value?.Profiles.FirstOrDefault(p => p.Id == idProfile);
                current = loaded.Value;
            }

            if (current is null || selectedProfile is null)
            {
                return OperationResult.Fail("Профиль не найден.");
            }

            var guid = current.GuidProfile;
            // The cached settings hold a guid only for the profile that was selected last. When a
            // different id is asked for, the settings are reloaded for that id to get its guid,
            // and that reload also changes the selection in AppState.
            if (current.SelectedProfileId != idProfile)
            {
                var resolved = await GetProfileSettingsAsync(idProfile);
                guid = resolved.Value?.GuidProfile ?? string.Empty;
            }
            if (string.IsNullOrWhiteSpace(guid))
            {
                return OperationResult.Fail("Профиль не найден.");
            }

            var client = _clientFactory.CreateClient();
            client.SetProfileDefault(new ProfileDefault { GuidProfile = guid });
            await GetProfileSettingsAsync(idProfile);
            return OperationResult.Success();
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[SetProfileDefault] Error RPC.");
            return OperationResult.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SetProfileDefault] Error.");
            return OperationResult.Fail("Непредвиденная ошибка!");
        }
    }

    public async Task<OperationResult> CreateNewProfileAsync(int idProfile)
    {
        try
        {
            var current = _appState.ProfileSettings;
            if (current is null || current.SelectedProfileId != idProfile)
            {
                var resolved = await GetProfileSettingsAsync(idProfile);
                current = resolved.Value;
            }

            if (current is null)
            {
                return OperationResult.Fail("Профиль не найден.");
            }

            var client = _clientFactory.CreateClient();
            // The new profile is created from the guid of profile idProfile. The reload afterwards
            // selects idProfile again, not the newly created profile.
            client.CreateNewProfile(new ProfileDefault { GuidProfile = current.GuidProfile });
            await GetProfileSettingsAsync(idProfile);
            return OperationResult.Success();
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[CreateNewProfile] Error RPC.");
            return OperationResult.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[CreateNewProfile] Error.");
            return OperationResult.Fail("Непредвиденная ошибка!");
        }
    }

    public async Task<OperationResult> RemoveProfileAsync(int idProfile)
    {
        try
        {
            // Loading by id also makes this profile the selected one in AppState. The standard and
            // default checks below run on that freshly loaded data.
            var resolved = await GetProfileSettingsAsync(idProfile);
            var current = resolved.Value;
            if (current is null)
            {
                return OperationResult.Fail(resolved.ErrorMessage ?? "Профиль не найден.");
            }

            var client = _clientFactory.CreateClient();
            // The default guid is fetched live rather than taken from the cache, so the check
            // below sees the service's current default.
            var defaultProfileGuid = client.GetProfileDefault(new Empty()).GuidProfile;

            // Standard and default profiles cannot be deleted. Both checks run before RemovePolicy
            // is sent.
            if (current.IsStandard)
            {
                return OperationResult.Fail("Стандартный профиль нельзя удалить!");
            }

            // Guids are compared ordinally, so a difference in case counts as a different profile.
            if (string.Equals(defaultProfileGuid, current.GuidProfile, StringComparison.Ordinal))
            {
                return OperationResult.Fail("Профиль по умолчанию нельзя удалить!");
            }

            client.RemovePolicy(new ProfileDefault { GuidProfile = current.GuidProfile });
            // The reload passes no id, so selection falls back to the default profile because the
            // removed one is gone.
            await GetProfileSettingsAsync();
            return OperationResult.Success();
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[RemoveProfile] Error RPC.");
            return OperationResult.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[RemoveProfile] Error.");
            return OperationResult.Fail("Непредвиденная ошибка!");
        }
    }

    public async Task<OperationResult> SynchronizePoliciesAsync()
    {
        try
        {
            var client = _clientFactory.CreateClient();
            client.SynchronizePolicy(new Empty());
            // The reload keeps the current selection when one exists. Otherwise it falls back to
            // the default profile.
            await GetProfileSettingsAsync(_appState.ProfileSettings?.SelectedProfileId);
            return OperationResult.Success();
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[SynchronizePolicy] Error RPC.");
            return OperationResult.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SynchronizePolicy] Error.");
            return OperationResult.Fail("Непредвиденная ошибка!");
        }
    }

    public async Task<OperationResult> ToggleStatusAsync()
    {
        try
        {
            var client = _clientFactory.CreateClient();
            var statusReply = client.GetStatus(new Empty());
            var currentStatus = (StatusFilter)statusReply.Status;
            // Any status other than Active, including Pause and Disable, toggles to Active. Active
            // toggles to Stop. Period is sent as 0 because only the pause state uses it.
            var newStatus = currentStatus == StatusFilter.Active ? StatusFilter.Stop : StatusFilter.Active;

            client.SetStatus(new StatusRequest { Status = (int)newStatus, Period = 0 });
            await RefreshShellAsync(_appState.Shell.UserName);
#if WINDOWS
            WindowsTrayIconService.RequestUpdate();
#endif
            return OperationResult.Success();
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[ToggleStatus] Error RPC.");
            return OperationResult.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ToggleStatus] Error.");
            return OperationResult.Fail("Непредвиденная ошибка!");
        }
    }

    public async Task<OperationResult> PauseFilterAsync(double period)
    {
        try
        {
            var client = _clientFactory.CreateClient();
            // Period is passed through unchanged. GetShellInfoAsync treats positive values as
            // minutes and -1 as "until reboot".
            client.SetStatus(new StatusRequest { Status = (int)StatusFilter.Pause, Period = period });
            await RefreshShellAsync(_appState.Shell.UserName);
#if WINDOWS
            WindowsTrayIconService.RequestUpdate();
#endif
            return OperationResult.Success();
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[PauseFilter] Error RPC.");
            return OperationResult.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PauseFilter] Error.");
            return OperationResult.Fail("Непредвиденная ошибка!");
        }
    }

    public async Task<OperationResult> StopFilterAsync()
    {
        try
        {
            var client = _clientFactory.CreateClient();
            client.SetStatus(new StatusRequest { Status = (int)StatusFilter.Stop, Period = 0 });
            await RefreshShellAsync(_appState.Shell.UserName);
#if WINDOWS
            WindowsTrayIconService.RequestUpdate();
#endif
            return OperationResult.Success();
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[StopFilter] Error RPC.");
            return OperationResult.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[StopFilter] Error.");
            return OperationResult.Fail("Непредвиденная ошибка!");
        }
    }

    public async Task<OperationResult> ResumeFilterAsync()
    {
        try
        {
            var client = _clientFactory.CreateClient();
            client.SetStatus(new StatusRequest { Status = (int)StatusFilter.Active, Period = 0 });
            await RefreshShellAsync(_appState.Shell.UserName);
#if WINDOWS
            WindowsTrayIconService.RequestUpdate();
#endif
            return OperationResult.Success();
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[ResumeFilter] Error RPC.");
            return OperationResult.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ResumeFilter] Error.");
            return OperationResult.Fail("Непредвиденная ошибка!");
        }
    }

    /// <summary>
    /// Loading hosts also refreshes the shell, and that refresh happens only after the list has
    /// been read successfully.
    /// </summary>
    public async Task<OperationResult<HostPageModel>> GetHostsAsync()
    {
        try
        {
            var client = _clientFactory.CreateClient();
            // The host list belongs to a single profile: the one selected in AppState or, failing
            // that, the default.
            var profileGuid = await GetCurrentProfileGuidAsync(client);
            var reply = client.GetListURLs(new ListUrlProfile { GuidProfile = profileGuid });
            var model = new HostPageModel
            {
                HostList = reply.ListUrls.Select(url => new HostListItem
                {
                    Host = url.Url,
                    Access = url.EnumURL == EnumURL.UrlInWhiteList
                }).ToList()
            };

            await RefreshShellAsync(_appState.Shell.UserName);
            return OperationResult<HostPageModel>.Success(model);
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[GetHosts] Error RPC.");
            return OperationResult<HostPageModel>.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[GetHosts] Error.");
            return OperationResult<HostPageModel>.Fail("Непредвиденная ошибка!");
        }
    }

    public Task<OperationResult> AddHostAsync(string host, int access)
        => SetHostAsync(host, access == 2 ? EnumURL.UrlInWhiteList : EnumURL.UrlInBlackList);

    public Task<OperationResult> ToggleHostAccessAsync(string host, bool allow)
        => SetHostAsync(host, allow ? EnumURL.UrlInWhiteList : EnumURL.UrlInBlackList);

    public async Task<OperationResult> DeleteHostAsync(string host)
    {
        // A blank host is treated as already removed and returns success without calling the
        // service. SetHostAsync instead rejects blank input.
        if (string.IsNullOrWhiteSpace(host))
        {
            return OperationResult.Success();
        }

        try
        {
            var client = _clientFactory.CreateClient();
            var profileGuid = await GetCurrentProfileGuidAsync(client);
            client.RemoveURLFromList(new ListUrlRemove
            {
                Profile = new ListUrlProfile { GuidProfile = profileGuid },
                Url = host
            });
            return OperationResult.Success();
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[Delete] Error RPC.");
            return OperationResult.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Delete] Error.");
            return OperationResult.Fail("Непредвиденная ошибка!");
        }
    }

    /// <summary>
    /// This builds the license page from the current license and the full list. The shell is
    /// refreshed afterward.
    /// </summary>
    public async Task<OperationResult<LicensePageModel>> GetLicensesAsync()
    {
        try
        {
            var client = _clientFactory.CreateClient();
            var licenseInfo = client.GetLicenseInfo(new Empty());
            var list = await client.GetListLicensesAsync(new Empty());
            // A license counts as active only when the result is Done, it is not a trial, and both
            // number and remaining days are positive. SetLicenseAsync applies the same test to
            // refuse changes.
            var hasActiveLicense = licenseInfo.Result == EnumExpirationDateResult.Done
                                   && !licenseInfo.IsTrial
                                   && licenseInfo.Number > 0
                                   && licenseInfo.WorkDays > 0;
            var allLicenses = list.License.Select(item => new LicenseItem
            {
                Number = item.Number,
                WorkDays = item.WorkDays,
                SlotsCount = item.SlotsCount,
                SlotsLeft = item.SlotsLeft,
                Date = item.CreateDate.ToDateTime().ToShortDateString(),
                Disabled = item.SlotsLeft <= 0 || item.Number == licenseInfo.Number
            }).ToList();

            var currentLicense = allLicenses.FirstOrDefault(item => item.Number == licenseInfo.Number);
            if (currentLicense is null && hasActiveLicense)
            {
                currentLicense = new LicenseItem
                {
                    Number = licenseInfo.Number,
                    WorkDays = licenseInfo.WorkDays,
                    SlotsCount = 1,
                    SlotsLeft = 0,
                    Date = DateTime.Now.ToShortDateString(),
                    Disabled = true
                };
            }

            var model = new LicensePageModel
            {
                Licenses = allLicenses,
                HasActiveLicense = hasActiveLicense,
                SelectedLicenseNumber = licenseInfo.Number > 0 ? licenseInfo.Number : null,
                CurrentLicense = currentLicense
            };

            await RefreshShellAsync(_appState.Shell.UserName);
            return OperationResult<LicensePageModel>.Success(model);
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[GetLicenses] Error RPC.");
            return OperationResult<LicensePageModel>.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[GetLicenses] Error.");
            return OperationResult<LicensePageModel>.Fail("Непредвиденная ошибка!");
        }
    }

    public async Task<OperationResult> SetLicenseAsync(int? licenseNumber)
    {
        // Null or non-positive numbers are rejected here without reaching the service.
        if (licenseNumber is null || licenseNumber.Value <= 0)
        {
            return OperationResult.Fail("Выберите лицензию.");
        }

        try
        {
            var client = _clientFactory.CreateClient();
            var license = client.GetLicenseInfo(new Empty());
            // When an active paid license is already in place, switching is refused before any
            // call to the service. Trial, expired or absent licenses can be replaced.
            if (license.Result == EnumExpirationDateResult.Done
                && !license.IsTrial
                && license.Number > 0
                && license.WorkDays > 0)
            {
                return OperationResult.Fail("Смена активной лицензии заблокирована.");
            }

            await client.SetLicenseAsync(new LicenseID { Number = licenseNumber.Value });
            await RefreshShellAsync(_appState.Shell.UserName);
            return OperationResult.Success();
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[SetLicense] Error RPC.");
            return OperationResult.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SetLicense] Error.");
            return OperationResult.Fail("Непредвиденная ошибка!");
        }
    }

    public async Task<OperationResult<JournalPageModel>> GetJournalAsync(JournalPeriod period, string search)
    {
        try
        {
            var client = _clientFactory.CreateClient();
            // Timestamp.FromDateTime accepts only DateTime values of kind Utc and throws
            // otherwise, so GetPeriodRange must return UTC bounds. The general catch below turns
            // that exception into the generic failure message.
            var (from, to) = JournalPageModel.GetPeriodRange(period);

            var reply = await client.GetJournalAsync(new JournalRequest
            {
                From = Timestamp.FromDateTime(from),
                To = Timestamp.FromDateTime(to),
                MaxCount = 5000
            });

            var model = new JournalPageModel
            {
                Period = period,
                SearchHost = search ?? string.Empty,
            };

            var records = new List<JournalItemModel>();
            foreach (var r in reply.Records)
            {
                var item = new JournalItemModel
                {
                    User = r.User,
                    Host = r.Host,
                    Page = r.Page,
                    RequestTime = r.Time != null ? r.Time.ToDateTime().ToLocalTime() : DateTime.MinValue,
                    Accessed = r.Allowed,
                    CategoryNames = r.CategoryNames
                };

                // The search is a case-insensitive substring test against host, page or category
                // names, and any one hit keeps the record. With an empty search every returned
                // record is kept.
                if (!string.IsNullOrEmpty(model.SearchHost))
                {
                    var match = item.Host.IndexOf(model.SearchHost, StringComparison.OrdinalIgnoreCase) >= 0
                                || item.Page.IndexOf(model.SearchHost, StringComparison.OrdinalIgnoreCase) >= 0
                                || item.CategoryNames.IndexOf(model.SearchHost, StringComparison.OrdinalIgnoreCase) >= 0;

                    if (!match) continue;
                }

                records.Add(item);
            }

            model.Records = records;

            await RefreshShellAsync(_appState.Shell.UserName);
            return OperationResult<JournalPageModel>.Success(model);
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[GetJournal] Error RPC.");
            return OperationResult<JournalPageModel>.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[GetJournal] Error.");
            return OperationResult<JournalPageModel>.Fail("Непредвиденная ошибка!");
        }
    }

    /// <summary>
    /// The journal is cleared on the service side. No page model is rebuilt here.
    /// </summary>
    public async Task<OperationResult> ClearJournalAsync()
    {
        try
        {
            var client = _clientFactory.CreateClient();
            await client.ClearJournalAsync(new Empty());
            return OperationResult.Success();
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[ClearJournal] Error RPC.");
            return OperationResult.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ClearJournal] Error.");
            return OperationResult.Fail("Непредвиденная ошибка!");
        }
    }

    /// <summary>
    /// This reads the update state without triggering a check.
    /// </summary>
    public async Task<OperationResult<UpdateStatusModel>> GetUpdateStatusAsync()
    {
        try
        {
            var client = _clientFactory.CreateClient();
            var reply = await client.GetUpdateStatusAsync(new Empty());
            return OperationResult<UpdateStatusModel>.Success(UpdateStatusModel.From(reply));
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[GetUpdateStatus] Error RPC.");
            return OperationResult<UpdateStatusModel>.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[GetUpdateStatus] Error.");
            return OperationResult<UpdateStatusModel>.Fail("Непредвиденная ошибка!");
        }
    }

    /// <summary>
    /// This asks the service to look for updates and returns the resulting state.
    /// </summary>
    public async Task<OperationResult<UpdateStatusModel>> CheckForUpdatesAsync()
    {
        try
        {
            var client = _clientFactory.CreateClient();
            var reply = await client.CheckForUpdatesAsync(new Empty());
            return OperationResult<UpdateStatusModel>.Success(UpdateStatusModel.From(reply));
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[CheckForUpdates] Error RPC.");
            return OperationResult<UpdateStatusModel>.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[CheckForUpdates] Error.");
            return OperationResult<UpdateStatusModel>.Fail("Непредвиденная ошибка!");
        }
    }

    /// <summary>
    /// The user's answer is passed straight to the service. No state is refreshed afterward.
    /// </summary>
    public async Task<OperationResult> ConfirmUpdateAsync(bool accept)
    {
        try
        {
            var client = _clientFactory.CreateClient();
            await client.ConfirmUpdateAsync(new UpdateConfirmRequest { Accept = accept });
            return OperationResult.Success();
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[ConfirmUpdate] Error RPC.");
            return OperationResult.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ConfirmUpdate] Error.");
            return OperationResult.Fail("Непредвиденная ошибка!");
        }
    }

    /// <summary>
    /// The user counts as authenticated exactly when the name is not blank.
    /// </summary>
    public async Task RefreshShellAsync(string userName)
    {
        await GetShellInfoAsync(userName, !string.IsNullOrWhiteSpace(userName));
    }

    public static string LicenseAgreementHtml =>
        "<p>&nbsp;</p>\n" +
        "<p><strong>1. Предмет соглашения</strong></p>\n" +
        "<p>&nbsp;</p>\n" +
        "<p>1.1.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Настоящее Лицензионное Соглашение (&laquo;<em>Соглашение&raquo;</em>) является юридическим документом, заключаемым между конечным пользователем&nbsp;-&nbsp;физическим или юридическим лицом (далее&nbsp;-&nbsp;Пользователь) и ООО &laquo;ФильтрСофт&raquo; (далее&nbsp;-&nbsp;Правообладатель), относительно использования программного продукта (далее&nbsp;&ndash; &laquo;Программный продукт&raquo; или &laquo;ПО&raquo;) клиента фильтрации &laquo;DraroVia&raquo; (версии &laquo;DraroVia&raquo; и их модификации).</p>\n" +
        "<p>1.2.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Устанавливая, копируя, загружая или иным образом используя Программный продукт, Пользователь тем самым принимает на себя условия настоящего Соглашения. Если Пользователь не согласен с условиями настоящего Соглашения, он не имеет права каким-либо образом использовать Программный продукт.</p>\n" +
        "<p><strong>&nbsp;</strong></p>\n" +
        "<p><strong>2. Исключительные права</strong></p>\n" +
        "<p>&nbsp;</p>\n" +
        "<p>2.1.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Правообладатель гарантирует, что имеет все исключительные права на Программный продукт, в том числе все исключительные права на Программный продукт и документацию к нему в печатном и/или электронном виде, включая любые их модификации, усовершенствованные версии и копии, которые принадлежат Правообладателю и защищены законодательством Российской Федерации и международными соглашениями.</p>\n" +
        "<p>Для некоторых модификаций в состав дистрибутива Программного продукта могут входить файлы, созданные и распространяемые под условиями лицензий GNU Lesser General Public License, Mozilla Public License различных версий.</p>\n" +
        "<p><strong>&nbsp;</strong></p>\n" +
        "<p><strong>3. Объем прав, предоставляемых настоящим Соглашением</strong></p>\n" +
        "<p>&nbsp;</p>\n" +
        "<p>3.1.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Правообладатель передает Пользователю неисключительные права на Программный продукт для использования в личных некоммерческих и коммерческих целях.</p>\n" +
        "<p>3.2.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;В соответствии с настоящим соглашением Правообладатель (лицензиар) передает Пользователю&nbsp;(лицензиату) неисключительные права на использование Программного Продукта в пределах, указанных в настоящем Соглашении. Пользователь получает электронную версию Программного продукта (дистрибутив), включая комплект инструкций и описаний к нему. Все исключительные права на Программный Продукт принадлежат Правообладателю.</p>\n" +
        "<p>3.3.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Правообладатель предоставляет пользователю право на использование данного Программного продукта только тем способом и на тех условиях, которые указаны в настоящем Соглашении. Условия данного Лицензионного Соглашения распространяются на входящее в состав Программный продукт программное обеспечение, поставляемое третьими сторонами. Использование данного программного обеспечения регламентируется лицензионными соглашениями, заключенными между Правообладателем и представителями третьих сторон.</p>\n" +
        "<p>3.4.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Настоящее Соглашение предоставляет Пользователю следующие права:</p>\n" +
        "<p>&shy;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;произвести установки (инсталляции) Программного продукта и использовать его в некоммерческих целях в количестве не более указанного в приобретенной лицензии;</p>\n" +
        "<p>&shy;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;на коммерческое (без согласования с Правообладателем) использование функциональных возможностей программного продукта по ограничению нежелательного контента или по поиску желательного контента, но без права продажи (поставки), дарения, мены, уступки прав собственно Программного продукта и прав на него, а также совершения иных сделок связанных с отчуждением собственно Программного продукта и прав на него в коммерческих целях.</p>\n" +
        "<p>&shy;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;изготовить копию Программного продукта при условии, что эта копия предназначена только для архивных целей и для замены правомерно приобретенного экземпляра в случаях, когда оригинал утерян, уничтожен или стал непригоден для использования. Данная копия не может быть использована для иных целей и должна быть уничтожена в случае, если владение экземпляром Программного продукта перестанет быть правомерным;</p>\n" +
        "<p>&shy;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;на получение обновлений Программного продукта через Интернет или на других носителях.</p>\n" +
        "<p>3.5.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;В соответствии с условиями настоящего Соглашения Пользователь НЕ ИМЕЕТ ПРАВА:</p>\n" +
        "<p>&shy;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;продавать (поставлять), изготавливать, распространять, дарить, совершать уступку прав, менять собственно Программный продукт и права на него, а также совершать иные сделки, связанные с отчуждением собственно Программного продукта и прав на него в коммерческих или некоммерческих целях.</p>\n" +
        "<p>&shy;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;производить декомпиляцию и/или модификацию, дизассемблирование Программного продукта, использовать его компоненты в каких-либо других продуктах;</p>\n" +
        "<p>&shy;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;модифицировать, адаптировать, переводить на другие языки, или создавать производные программные продукты от данного Программного продукта;</p>\n" +
        "<p>&shy;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;разделять Программный продукт на составляющие части для использования их на разных компьютерах;</p>\n" +
        "<p>&shy;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;передавать другим лицам права, предоставляемые Пользователю настоящим Соглашением (путем изготовления, распространения, сдачи в прокат, аренду или передачи во временное пользование, импорта), в целях получения прибыли либо оказание соответствующих услуг, за исключением случаев, когда другие лица пользуются компьютером Пользователя с установленным на нем Программным продуктом;</p>\n" +
        "<p>&shy;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;удалять или исправлять в Программном продукте любые знаки о праве собственности и авторских правах на нее.</p>\n" +
        "<p>&shy;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;использовать Программный продукт в коммерческих целях и для иных задач, не указанных в настоящем Соглашении.</p>\n" +
        "<p>&shy;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;пересылать Программный продукт другим пользователям по сети Интернет или иным локальным сетям;</p>\n" +
        "<p>&shy;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;распространять копии Программного продукта на любом носителе или отпечатанных материалов, прилагаемых к нему.</p>\n" +
        "<p>3.6.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Собственно Программный продукт и прилагаемая к нему документация не подлежат копированию, не санкционированному Правообладателем. Не допускается несанкционированное Правообладателем копирование измененных или объединенных версий Программного продукта и документации и/или копирование Программного продукта и/или документации в составе другого программного и программно-аппаратного или технического продукта.</p>\n" +
        "<p>3.7.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Настоящее Соглашение не предоставляет право на получение новой версии Программного продукта на безвозмездной основе.</p>\n" +
        "<p>3.8.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Настоящее Соглашение не предоставляет Пользователю никаких прав в отношении товарных знаков или названий, принадлежащих Правообладателю.</p>\n" +
        "<p><strong>&nbsp;</strong></p>\n" +
        "<p><strong>4. Срок действия Соглашения</strong></p>\n" +
        "<p>&nbsp;</p>\n" +
        "<p>4.1.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Настоящее Соглашение и права, предоставляемые им, вступают в силу с момента установки (инсталляции) Программного продукта и действуют в течение срока действия лицензии. При этом срок действия лицензии определяется модификацией предоставляемого Пользователю Программного продукта:</p>\n" +
        "<p>&shy;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Стандартная лицензия на ПО &quot;DraroVia&quot; действует 1 год с момента первой инсталляции Программного продукта.&shy;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;</p>\n" +
        "<p>&shy;4.2.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;По истечении срока действия лицензии на Программный продукт и в случае нежелания ее продлевать Пользователь обязан деинсталлировать Программный продукт на своем компьютере. Правообладатель имеет право на установку (предустановку) автоматического блокирования функционирования программы по истечении срока действия лицензии без согласия Пользователя в соответствии со ст. 1299 ГК РФ.</p>\n" +
        "<p>4.3.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Без ущерба каких-либо своих прав Правообладатель вправе прекратить действие настоящего Соглашения при несоблюдении Пользователем его условий и ограничений.</p>\n" +
        "<p>4.4.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;При прекращении действия настоящего Соглашения Пользователь обязан уничтожить все имеющиеся у него&nbsp;копии и компоненты Программного продукта.</p>\n" +
        "<p><strong>&nbsp;</strong></p>\n" +
        "<p><strong>5. Ответственность сторон</strong></p>\n" +
        "<p>&nbsp;</p>\n" +
        "<p>5.1.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Правообладатель предупреждает, что, согласно своему предназначению, Программный продукт, с учетом предустановленных настроек Правообладателя или личных настроек Пользователя, ограничивает возможности доступа с компьютера Пользователя к сетевым ресурсам, в частности, ограничивает доступ к Интернет-ресурсам и блокирует нежелательный для Пользователя контент.</p>\n" +
        "<p>5.2.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Правообладатель предупреждает, что, согласно своему предназначению, Программный продукт, с учетом предустановленных настроек Правообладателя или личных настроек Пользователя, обеспечивает возможности доступа с компьютера Пользователя к сетевым ресурсам, в частности, помогает получить предустановленный доступ к Интернет-ресурсам или находит желательный для Пользователя контент.</p>\n" +
        "<p>5.3.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Правообладатель не несет никакой ответственности в случае несовместимости Программного продукта с программным обеспечением на компьютере Пользователя.</p>\n" +
        "<p>5.4.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Правообладатель не несет ответственность за какой-либо ущерб, связанный с использованием или невозможностью использования Программного продукта.</p>\n" +
        "<p>5.5.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Правообладатель не несет никакой ответственности за неблагоприятные последствия действий Пользователя и возможный ущерб, который Пользователь может нанести правам третьих лиц, используя Программный продукт в качестве инструмента по незаконному ограничению, переработке информации или для получения доступа к информации в сети Интернет.</p>\n" +
        "<p>5.6.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Правообладатель не несет никакой ответственности за неблагоприятные последствия и возможный ущерб, который Пользователь может нанести, используя Программный продукт, в случае несоблюдения Пользователем обязанности, указанной в пункте 4.2 настоящего Соглашения.</p>\n" +
        "<p>5.7.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;За нарушение авторских прав на Программный продукт нарушитель несет гражданскую, административную или уголовную ответственность в установленном законом порядке. Правообладатель оставляет за собой право обратиться за защитой своих нарушенных прав в правоохранительные и судебные органы.</p>\n" +
        "<p>&nbsp;</p>\n" +
        "<p><strong>6. Оплата Программного продукта</strong><strong> &nbsp;&nbsp;</strong></p>\n" +
        "<p>&nbsp;</p>\n" +
        "<p>Стоимость передачи неисключительных прав по настоящему Соглашению указывается в электронном счете/квитанции согласно ценовой политике Правообладателя. Стоимость может также указываться на сайте Правообладателя. Она признается уплаченной Пользователем с момента зачисления средств на счет Правообладателя.</p>\n" +
        "<p>&nbsp;</p>\n" +
        "<p><strong>7.Гарантии Правообладателя</strong></p>\n" +
        "<p>&nbsp;</p>\n" +
        "<p>7.1.&nbsp; &nbsp; &nbsp; &nbsp; &nbsp;ПО поставляется &laquo;таким, каково оно есть&raquo;.</p>\n" +
        "<p>7.2.&nbsp; &nbsp; &nbsp; &nbsp; &nbsp;Правообладатель не гарантирует того, что Программный продукт не содержит ошибок. Наличие таких ошибок не должно нарушать функционирования Программного продукта или компьютера Пользователя и может заключаться в незначительных ошибках по поиску и ограничению контента. В связи с постоянным обновлением противоправного контента Программный продукт может допускать проникновение противоправного контента и не может гарантировать 100%-го ограничения доступа к нему. В случае выявления доступа к противоправному контенту, Пользователь обязан немедленно сообщить об обнаружении новых угроз Правообладателю с целью устранения таковых Правообладателем в кратчайшие сроки.</p>\n" +
        "<p>7.3.&nbsp; &nbsp; &nbsp; &nbsp; &nbsp;Стороны соглашаются, что точное определение срока устранения ошибки не может быть установлено, так как программное обеспечение тесно взаимодействует с другими программами сторонних разработчиков, операционной системой и аппаратными ресурсами компьютера пользователя, и работоспособность и время устранения проблем в полной мере не зависят только от Правообладателя.</p>\n" +
        "<p>7.4.&nbsp; &nbsp; &nbsp; &nbsp; &nbsp;Наличие ошибок не может являться основанием для нарушения Пользователем данного Соглашения. При этом Правообладатель обязан рассмотреть причины, вызвавшие сбой или неполадки Программного продукта с целью устранения, и при возможности, учесть информацию об ошибках в новой версии Программного продукта.</p>\n" +
        "<p>&nbsp;</p>\n" +
        "<p><strong>8. Техническая поддержка</strong></p>\n" +
        "<p>&nbsp;</p>\n" +
        "<p>8.1.&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Правообладатель предоставляет Пользователю техническую поддержку Программного Продукта в соответствии с правилами оказания технической поддержки Правообладателя. Техническая поддержка осуществляется на Интернет-сайте Правообладателя&nbsp;<a href=\"http://www.filter-vendor.example/\">www.filter-vendor.example</a>&nbsp;или по электронной почте по адресу support@filter-vendor.example.</p>\n" +
        "<p>&nbsp;</p>";

    private async Task<OperationResult> SetHostAsync(string host, EnumURL enumUrl)
    {
        // Blank input is rejected with a prompt before the service is contacted.
        if (string.IsNullOrWhiteSpace(host))
        {
            return OperationResult.Fail("Введите домен.");
        }

        try
        {
            var client = _clientFactory.CreateClient();
            var profileGuid = await GetCurrentProfileGuidAsync(client);
            client.AddURLToList(new ListUrlAdd
            {
                Profile = new ListUrlProfile { GuidProfile = profileGuid },
                UrlData = new ListURL
                {
                    EnumURL = enumUrl,
                    StartTime = 0,
                    StopTime = 0,
                    Url = host
                }
            });
            return OperationResult.Success();
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "[AddHost] Error RPC.");
            return OperationResult.Fail("Ошибка связи с сервисом DraroVia.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[AddHost] Error.");
            return OperationResult.Fail("Непредвиденная ошибка!");
        }
    }

    /// <summary>
    /// Guid lookup order: the cached selected profile, then a fresh load with no id (which selects
    /// the default), then the service default directly. Only the second step touches AppState.
    /// </summary>
    private async Task<string> GetCurrentProfileGuidAsync(DraroViaGRPC.DraroViaGRPCClient client)
    {
        if (_appState.ProfileSettings is not null && !string.IsNullOrWhiteSpace(_appState.ProfileSettings.GuidProfile))
        {
            return _appState.ProfileSettings.GuidProfile;
        }

        var profilesResult = await GetProfileSettingsAsync();
        if (profilesResult.Value is not null && !string.IsNullOrWhiteSpace(profilesResult.Value.GuidProfile))
        {
            return profilesResult.Value.GuidProfile;
        }

        var defaultProfile = client.GetProfileDefault(new Empty());
        return defaultProfile.GuidProfile;
    }

    /// <summary>
    /// A null category collection becomes an empty list, so profiles missing a category group still
    /// bind.
    /// </summary>
    private static List<CategoryItem> MapCategories(IEnumerable<CategoryData>? categories)
        => categories?.Select(category => new CategoryItem
        {
            IdCategory = category.IdCategory,
            Cuid = category.Cuid,
            Name = category.Name,
            Block = category.Block
        }).ToList() ?? [];

    /// <summary>
    /// The result is lazy and is enumerated once, by the AddRange call that receives it.
    /// </summary>
    private static IEnumerable<CategoryData> MapCategories(IEnumerable<CategoryItem> categories)
        => categories.Select(category => new CategoryData
        {
            IdCategory = category.IdCategory,
            Cuid = category.Cuid,
            Name = category.Name,
            Block = category.Block
        });

    private static string GetStatus(DraroViaGRPC.DraroViaGRPCClient client)
    {
        var status = (StatusFilter)client.GetStatus(new Empty()).Status;
        return status == StatusFilter.Active ? "Выключить" : "Включить";
    }

    private static string GetLicenseInfo(DraroViaGRPC.DraroViaGRPCClient client, out int numberLicense)
    {
        numberLicense = 0;
        var license = client.GetLicenseInfo(new Empty());

        // Error maps to an empty string so the shell shows nothing. Any result not listed here
        // gets the generic error text.
        return license.Result switch
        {
            EnumExpirationDateResult.Done => GetDoneLicenseText(license, out numberLicense),
            EnumExpirationDateResult.NoLicense => "Лицензия отсутствует",
            EnumExpirationDateResult.Error => string.Empty,
            _ => "Ошибка при получении лицензии"
        };
    }

    private static string GetDoneLicenseText(LicenseInfo info, out int numberLicense)
    {
        numberLicense = info.Number;
        // The end date is estimated from the local clock: with 30 work days left on 1 March, the
        // text shows 31 March.
        var expirationDate = DateTime.Now.AddDays(info.WorkDays);

        if (info.IsTrial)
        {
            return $"Количество дней до окончания пробного периода: {info.WorkDays}.";
        }

        // Under 20 remaining days a countdown is shown instead of the end date. Trial status is
        // checked first, so trials always show the countdown form.
        if (info.WorkDays < 20)
        {
            return $"Количество дней до окончания срока действия лицензионного соглашения: {info.WorkDays}";
        }

        return $"Лицензия N{info.Number} активна до {expirationDate.ToShortDateString()}";
    }

    /// <summary>
    /// The numeric values must match the integer status used by the service, since they are cast to
    /// and from it. Both Disable and Stop are shown as "Отключен".
    /// </summary>
    private enum StatusFilter
    {
        Disable = 0,
        Active = 1,
        Stop = 2,
        Pause = 3
    }
}
