/*
 * Shows the signed-in user's licenses and lets them pick one when none is active. On
 * initialization LoadAsync fetches a LicensePageModel from the app service. BuildRenderTree then
 * shows one of four things: a loading line, nothing beyond the title and error, a read-only table
 * for the active license, or a radio-button form over all licenses. Submitting the form sends the
 * chosen number through SubmitAsync, which returns to the root page on success or puts the
 * service's error text on the page. The loading, busy and error fields carry state between the
 * async methods and rendering.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using IxroTro.Models;
using IxroTro.Services;

namespace IxroTro.Components.Pages;

/// <summary>
/// The Authorize attribute marks the page as requiring an authorized user, and the route makes it
/// reachable at /licenses.
/// </summary>
[Authorize]
[Route("/licenses")]
public class Licenses : ComponentBase
{
    /// <summary>
    /// Null until the first load finishes, and stays null when the service returns no value;
    /// rendering then shows only the title, heading and any error.
    /// </summary>
    private LicensePageModel? _model;
    /// <summary>
    /// Starts true so that a render happening before the service call completes shows the loading
    /// line instead of an empty page.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Holds the latest service error. It is shown above the content whenever it is non-blank and
    /// is overwritten by each load and each failed submit.
    /// </summary>
    private string? _errorMessage;
    /// <summary>
    /// True while SetLicenseAsync is pending; it disables the submit button so a second click
    /// cannot start a parallel request.
    /// </summary>
    private bool _busy;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private DraroViaAppService AppService { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// Both Value and ErrorMessage are copied from the result. A failed call leaves _model null,
    /// and a result with a null ErrorMessage clears any earlier error.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        var result = await AppService.GetLicensesAsync();
        // _loading is lowered before the model is assigned, but no render happens between these
        // synchronous steps, so the next render sees both changes together.
        _loading = false;

        _model = result.Value;
        _errorMessage = result.ErrorMessage;
    }

    /// <summary>
    /// Sends the selected number to the service. If nothing was picked, or the model is null, the
    /// value passed is null and the outcome is left to the service.
    /// </summary>
    private async Task SubmitAsync()
    {
        _busy = true;
        var result = await AppService.SetLicenseAsync(_model?.SelectedLicenseNumber);
        _busy = false;

        if (result.Succeeded)
        {
            // On success the user leaves for the root path through client-side navigation, so no
            // error or busy state needs resetting here.
            NavigationManager.NavigateTo("/", forceLoad: false);
            return;
        }

        // On failure the page stays, the button is re-enabled by the reset above, and the error
        // appears above the form on the next render.
        _errorMessage = result.ErrorMessage;
    }

    /// <summary>
    /// Each Open/Add call carries a fixed sequence number tied to its position in this method. The
    /// renderer diffs by these numbers, so they must stay constant per call site and keep
    /// increasing through the method when markup is edited.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Лицензии")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "h2");
        builder.AddAttribute(5, "class", "npl-page-title");
        // Compared with true because _model is null while loading or after a failed load; in that
        // case the selection caption is used.
        builder.AddContent(6, _model?.HasActiveLicense == true ? "Текущая лицензия" : "Выбор лицензии");
        builder.CloseElement();

        // The error is written before the loading and null checks, so a failed load still shows
        // its message.
        if (!string.IsNullOrWhiteSpace(_errorMessage))
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "validation-message");
            builder.AddContent(9, _errorMessage);
            builder.CloseElement();
        }

        // While loading, the method stops after the title, heading and error, so no table or form
        // is built from a half-set state.
        if (_loading)
        {
            builder.AddMarkupContent(10, "<p>Загрузка...</p>");
            return;
        }

        // A finished load with no model renders just the title, heading and error.
        if (_model == null)
        {
            return;
        }

        // An active license is shown read-only, and the method returns before the form, so no
        // selection can be submitted while one is active. If HasActiveLicense is set but
        // CurrentLicense is null, the form is shown instead.
        if (_model.HasActiveLicense && _model.CurrentLicense != null)
        {
            var current = _model.CurrentLicense;

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "npl-lic-table");
            builder.AddMarkupContent(13, "<div class=\"npl-lic-row-header\"><div class=\"npl-lic-cell npl-cell-width-20\">Номер лицензии</div>\r\n                <div class=\"npl-lic-cell npl-cell-width-20\">Дата приобретения</div>\r\n                <div class=\"npl-lic-cell npl-cell-width-20\">Срок действия (дней)</div>\r\n                <div class=\"npl-lic-cell npl-cell-width-20\">Количество ПК</div>\r\n                <div class=\"npl-lic-cell npl-cell-width-20\">Осталось</div></div>\r\n            ");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "npl-lic-row");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "npl-lic-cell npl-cell-width-20");
            builder.AddContent(18, current.Number);
            builder.CloseElement();
            builder.AddMarkupContent(19, "\r\n                ");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "npl-lic-cell npl-cell-width-20");
            builder.AddContent(22, current.Date);
            builder.CloseElement();
            builder.AddMarkupContent(23, "\r\n                ");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "npl-lic-cell npl-cell-width-20");
            builder.AddContent(26, current.WorkDays);
            builder.CloseElement();
            builder.AddMarkupContent(27, "\r\n                ");

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "npl-lic-cell npl-cell-width-20");
            builder.AddContent(30, current.SlotsCount);
            builder.CloseElement();
            builder.AddMarkupContent(31, "\r\n                ");

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "npl-lic-cell npl-cell-width-20");
            builder.AddContent(34, current.SlotsLeft);
            builder.CloseElement();

            // Closes the data row and then the table.
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(35, "\r\n        ");
            builder.AddMarkupContent(36, "<p class=\"text-muted mt-3\">Лицензия активна. Смена активной лицензии недоступна.</p>");
            return;
        }

        // The EditForm binds to the whole page model and calls SubmitAsync only on a valid submit.
        builder.OpenComponent<EditForm>(37);
        builder.AddComponentParameter(38, "Model", _model);
        builder.AddComponentParameter(39, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SubmitAsync));
        builder.AddAttribute(40, "ChildContent", (RenderFragment<EditContext>)(context => form =>
        {
            // The group owns the selected value. A chosen radio's Value reaches
            // SelectedLicenseNumber through ValueChanged, and ValueExpression ties the group to
            // that property for the form's field tracking.
            form.OpenComponent<InputRadioGroup<int?>>(41);
            form.AddComponentParameter(42, "Name", "license");
            form.AddComponentParameter(43, "Value", _model.SelectedLicenseNumber);
            form.AddComponentParameter(44, "ValueChanged", EventCallback.Factory.Create<int?>(this, value =>
            {
                _model.SelectedLicenseNumber = value;
            }));
            form.AddComponentParameter(45, "ValueExpression", (Expression<Func<int?>>)(() => _model.SelectedLicenseNumber));
            form.AddComponentParameter(46, "ChildContent", (RenderFragment)(group =>
            {
                group.OpenElement(47, "div");
                group.AddAttribute(48, "class", "npl-lic-table");
                group.AddMarkupContent(49, "<div class=\"npl-lic-row-header\"><div class=\"npl-lic-cell npl-cell-width-5\">&nbsp;</div>\r\n                        <div class=\"npl-lic-cell npl-cell-width-20\">Номер лицензии</div>\r\n                        <div class=\"npl-lic-cell npl-cell-width-20\">Дата приобретения</div>\r\n                        <div class=\"npl-lic-cell npl-cell-width-15\">Срок действия</div>\r\n                        <div class=\"npl-lic-cell npl-cell-width-20\">Количество ПК</div>\r\n                        <div class=\"npl-lic-cell npl-cell-width-20\">Осталось</div></div>");

                // One row per license, in the order the model holds them. The same sequence
                // numbers repeat on every pass, which the renderer accepts for loop bodies.
                foreach (LicenseItem license in _model.Licenses)
                {
                    group.OpenElement(50, "div");
                    group.AddAttribute(51, "class", "npl-lic-row");

                    group.OpenElement(52, "div");
                    group.AddAttribute(53, "class", "npl-lic-cell npl-cell-width-5");
                    group.OpenElement(54, "label");
                    group.AddAttribute(55, "class", "npl-lic-label");
                    group.OpenComponent<InputRadio<int>>(56);
                    group.AddComponentParameter(57, "class", "npl-lic-radio");
                    group.AddComponentParameter(58, "Value", license.Number);
                    // A disabled license still appears in the table, but its radio cannot be
                    // chosen.
                    group.AddComponentParameter(59, "disabled", license.Disabled);
                    group.CloseComponent();
                    group.AddMarkupContent(60, "\r\n                                    <span></span>");
                    group.CloseElement();
                    group.CloseElement();
                    group.AddMarkupContent(61, "\r\n                            ");

                    group.OpenElement(62, "div");
                    group.AddAttribute(63, "class", "npl-lic-cell npl-cell-width-20");
                    group.AddContent(64, license.Number);
                    group.CloseElement();
                    group.AddMarkupContent(65, "\r\n                            ");

                    group.OpenElement(66, "div");
                    group.AddAttribute(67, "class", "npl-lic-cell npl-cell-width-20");
                    group.AddContent(68, license.Date);
                    group.CloseElement();
                    group.AddMarkupContent(69, "\r\n                            ");

                    group.OpenElement(70, "div");
                    group.AddAttribute(71, "class", "npl-lic-cell npl-cell-width-15");
                    group.AddContent(72, license.WorkDays);
                    group.CloseElement();
                    group.AddMarkupContent(73, "\r\n                            ");

                    group.OpenElement(74, "div");
                    group.AddAttribute(75, "class", "npl-lic-cell npl-cell-width-20");
                    group.AddContent(76, license.SlotsCount);
                    group.CloseElement();
                    group.AddMarkupContent(77, "\r\n                            ");

                    group.OpenElement(78, "div");
                    group.AddAttribute(79, "class", "npl-lic-cell npl-cell-width-20");
                    group.AddContent(80, license.SlotsLeft);
                    group.CloseElement();

                    group.CloseElement();
                }

                group.CloseElement();
            }));
            form.CloseComponent();

            form.AddMarkupContent(81, "\r\n\r\n            ");
            form.OpenElement(82, "div");
            form.AddAttribute(83, "class", "npl-lic-submit");
            form.OpenElement(84, "button");
            form.AddAttribute(85, "type", "submit");
            form.AddAttribute(86, "class", "npl-btn");
            // Bound to _busy so the button is disabled while SubmitAsync awaits the service.
            form.AddAttribute(87, "disabled", _busy);
            form.AddMarkupContent(88, "Выбрать");
            form.CloseElement();
            form.CloseElement();
        }));
        builder.CloseComponent();
    }
}
