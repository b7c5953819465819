/*
 * Blazor page, limited to authorized users, that shows and edits profile settings through an
 * injected service. Every action calls one service method and stores its ErrorMessage for display.
 * Most actions reload the model through LoadAsync after a successful call; removal and
 * synchronization reload in every case. The _loading and _busy flags are set around the awaited
 * calls. Picking a profile in the form loads that profile by id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using IxroTro.Models;
using IxroTro.Services;

namespace IxroTro.Components.Pages;

[Authorize]
public partial class Home : ComponentBase
{
    /// <summary>
    /// Starts true so the page is in the loading state until the first load finishes.
    /// </summary>
    private bool _loading = true;
    private ProfileSettingsModel? _model;
    private string? _errorMessage;
    private bool _busy;

    [Inject]
    private AppState AppState { get; set; } = default!;

    [Inject]
    private DraroViaAppService AppService { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// With a null id, GetProfileSettingsAsync chooses the profile. Both fields are overwritten, so
    /// a load whose result has no ErrorMessage clears any earlier message.
    /// </summary>
    private async Task LoadAsync(int? profileId = null)
    {
        _loading = true;
        var result = await AppService.GetProfileSettingsAsync(profileId);
        _loading = false;
        _model = result.Value;
        _errorMessage = result.ErrorMessage;
    }

    private async Task SaveAsync()
    {
        // Standard profiles are never saved; the method returns without setting any message.
        if (_model == null || _model.IsStandard) return;
        _busy = true;
        var result = await AppService.SaveProfileAsync(_model);
        _busy = false;
        _errorMessage = result.ErrorMessage;
        if (result.Succeeded)
        {
            await LoadAsync(_model.SelectedProfileId);
        }
    }

    private async Task OnProfileChangedAsync(ChangeEventArgs args)
    {
        if (_model == null) return;
        // Null or non-numeric values are ignored; for example "7" selects and loads profile 7.
        if (int.TryParse(args.Value?.ToString(), out var profileId))
        {
            _model.SelectedProfileId = profileId;
            await LoadAsync(profileId);
        }
    }

    private async Task SetDefaultAsync()
    {
        if (_model == null) return;
        _busy = true;
        var result = await AppService.SetDefaultProfileAsync(_model.SelectedProfileId);
        _busy = false;
        _errorMessage = result.ErrorMessage;
        if (result.Succeeded)
        {
            await LoadAsync(_model.SelectedProfileId);
        }
    }

    private async Task CreateNewAsync()
    {
        if (_model == null) return;
        _busy = true;
        var result = await AppService.CreateNewProfileAsync(_model.SelectedProfileId);
        _busy = false;
        _errorMessage = result.ErrorMessage;
        if (result.Succeeded)
        {
            // Reloads the id that was selected before creation, the same id passed to
            // CreateNewProfileAsync.
            await LoadAsync(_model.SelectedProfileId);
        }
    }

    private async Task RemoveAsync()
    {
        if (_model == null) return;
        _busy = true;
        var result = await AppService.RemoveProfileAsync(_model.SelectedProfileId);
        _busy = false;
        _errorMessage = result.ErrorMessage;
        // Reloads with no id because the removed profile may no longer exist; this runs even when
        // removal failed, and a refusal stays shown unless the reload fails itself.
        await LoadAsync();
        _errorMessage ??= result.ErrorMessage;
    }

    private async Task SynchronizeAsync()
    {
        _busy = true;
        var result = await AppService.SynchronizePoliciesAsync();
        _busy = false;
        _errorMessage = result.ErrorMessage;
        // _model may be null if the last load failed; a null id is then passed to LoadAsync. A
        // synchronization error stays shown unless the reload fails itself.
        await LoadAsync(_model?.SelectedProfileId);
        _errorMessage ??= result.ErrorMessage;
    }
}
