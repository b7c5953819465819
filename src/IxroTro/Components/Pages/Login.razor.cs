/*
 * Handles sign-in with an email and password form. During initialization an already authenticated
 * visitor is sent to the root page. Otherwise the form model, filled from the posted form or
 * created empty, picks up the returnUrl query value unless it already has one. A valid submit asks
 * the service for a token, then forces a full browser load of the login handler with that token
 * and a cleaned return path. A failure keeps the page and shows the service's error text, while a
 * hidden input carries the return path across form posts.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using IxroTro.Models;
using IxroTro.Services;

namespace IxroTro.Components.Pages;

[Route("/account/login")]
public class Login : ComponentBase
{
    /// <summary>
    /// Filled from posted form fields whose names start with _model, which is why the hidden input
    /// below uses the name _model.ReturnUrl. Without a post it keeps this new empty instance.
    /// </summary>
    [SupplyParameterFromForm]
    private LoginFormModel _model { get; set; } = new();

    /// <summary>
    /// Bound from the returnUrl query-string parameter; it is copied into the form model only when
    /// the model has no value of its own.
    /// </summary>
    [SupplyParameterFromQuery(Name = "returnUrl")]
    private string? ReturnUrl { get; set; }

    private string? _errorMessage;
    /// <summary>
    /// True while LoginAsync is awaited; it disables the submit button.
    /// </summary>
    private bool _submitting;

    [Inject]
    private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private DraroViaAppService AppService { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
        // A user who is already signed in is redirected and never sees the form.
        if (authState.User.Identity?.IsAuthenticated == true)
        {
            NavigationManager.NavigateTo("/", forceLoad: false);
            return;
        }

        await AppService.GetShellInfoAsync(null, false);
        // A posted form already carries the return path from the hidden field, so the query value
        // fills it only when the model's value is null or empty.
        if (string.IsNullOrEmpty(_model.ReturnUrl))
        {
            _model.ReturnUrl = this.ReturnUrl;
        }
    }

    private async Task OnValidSubmitAsync()
    {
        _submitting = true;
        // Clears any earlier error so a retry does not show a stale message while the service call
        // is pending.
        _errorMessage = null;

        var result = await AppService.LoginAsync(_model);

        _submitting = false;
        if (result.Succeeded)
        {
            var token = result.Value!;
            // The cleaned path is escaped so its own ?, & or = characters stay inside the
            // returnUrl parameter; for example /licenses?x=1 becomes %2Flicenses%3Fx%3D1.
            var returnUrl = Uri.EscapeDataString(NormalizeReturnUrl(_model.ReturnUrl));
            // forceLoad makes the browser request the handler URL from the server instead of
            // routing it to a component, so a server endpoint receives the token.
            NavigationManager.NavigateTo(
                $"/account/login-handler?token={token}&returnUrl={returnUrl}",
                forceLoad: true);
            return;
        }

        // On failure the model keeps the typed email and password, so the user can correct and
        // resubmit.
        _errorMessage = result.ErrorMessage;
    }

    /// <summary>
    /// Reduces any return value to a local path. Blank input gives /, and a value without a leading
    /// slash gets one, so licenses becomes /licenses.
    /// </summary>
    private static string NormalizeReturnUrl(string? returnUrl)
    {
        if (string.IsNullOrWhiteSpace(returnUrl))
        {
            return "/";
        }

        var path = returnUrl.StartsWith('/') ? returnUrl : $"/{returnUrl}";
        // Values containing control characters fall back to /. So does any path whose second
        // character is / or \, such as //host, which browsers read as a different host.
        if (path.Any(char.IsControl) || (path.Length > 1 && (path[1] == '/' || path[1] == '\\')))
        {
            return "/";
        }

        return path;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Вход")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<h2 class=\"npl-page-title\">Настройки DraroVia</h2>\r\n\r\n");
        builder.AddMarkupContent(5, "<div style=\"font-size: 16px; color: #008CD2; margin-bottom: 6px;\">Новичок?</div>\r\n");
        builder.AddMarkupContent(6, "<div>\r\n    Пройдите <a href=\"/account/register\">несложную процедуру регистрации</a> для того, чтобы начать работу с DraroVia.\r\n</div>");

        // The error block sits between the intro markup and the form and appears only when
        // non-blank.
        if (!string.IsNullOrWhiteSpace(_errorMessage))
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "validation-message");
            builder.AddContent(9, _errorMessage);
            builder.CloseElement();
        }

        builder.OpenComponent<EditForm>(10);
        builder.AddComponentParameter(11, "Model", _model);
        builder.AddComponentParameter(12, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnValidSubmitAsync));
        builder.AddComponentParameter(13, "class", "npl-login-form");
        // FormName lets the framework match a posted form to this EditForm so the _model property
        // above receives its fields.
        builder.AddComponentParameter(14, "FormName", "Login");
        builder.AddAttribute(15, "ChildContent", (RenderFragment<EditContext>)(context => form =>
        {
            // DataAnnotationsValidator applies any data annotation attributes on LoginFormModel,
            // so OnValidSubmit runs only when they pass. ValidationSummary and the per-field
            // messages show what failed.
            form.OpenComponent<DataAnnotationsValidator>(16);
            form.CloseComponent();
            form.AddMarkupContent(17, "\r\n    ");
            form.OpenComponent<ValidationSummary>(18);
            form.AddComponentParameter(19, "class", "validation");
            form.CloseComponent();
            form.AddMarkupContent(20, "\r\n\r\n    ");

            form.OpenElement(21, "div");
            form.AddAttribute(22, "class", "form-group npl-login-email");
            form.AddMarkupContent(23, "<div class=\"npl-login-email-col1\"><label for=\"email\">Введите Email</label></div>\r\n        ");
            form.OpenElement(24, "div");
            form.AddAttribute(25, "class", "npl-login-email-col2");
            // The input writes back through ValueChanged, and ValueExpression names the model
            // property so validation messages attach to the right field.
            form.OpenComponent<InputText>(26);
            form.AddComponentParameter(27, "id", "email");
            form.AddComponentParameter(28, "class", "npl-input npl-login-input");
            form.AddComponentParameter(29, "Value", _model.Email);
            form.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
            {
                _model.Email = value;
            }));
            form.AddComponentParameter(31, "ValueExpression", (Expression<Func<string>>)(() => _model.Email));
            form.CloseComponent();
            form.AddMarkupContent(32, "\r\n            ");
            form.OpenComponent<ValidationMessage<string>>(33);
            form.AddComponentParameter(34, "For", (Expression<Func<string>>)(() => _model.Email));
            form.CloseComponent();
            form.CloseElement();
            form.CloseElement();
            form.AddMarkupContent(35, "\r\n    ");

            form.OpenElement(36, "div");
            form.AddAttribute(37, "class", "form-group npl-login-password");
            form.AddMarkupContent(38, "<div class=\"npl-login-password-col1\"><label for=\"password\">Введите пароль</label></div>\r\n        ");
            form.OpenElement(39, "div");
            form.AddAttribute(40, "class", "npl-login-password-col2");
            form.OpenComponent<InputText>(41);
            form.AddComponentParameter(42, "id", "password");
            form.AddComponentParameter(43, "class", "npl-input npl-login-input");
            // Passed through to the rendered input element so the password characters are masked.
            form.AddComponentParameter(44, "type", "password");
            form.AddComponentParameter(45, "Value", _model.Password);
            form.AddComponentParameter(46, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
            {
                _model.Password = value;
            }));
            form.AddComponentParameter(47, "ValueExpression", (Expression<Func<string>>)(() => _model.Password));
            form.CloseComponent();
            form.AddMarkupContent(48, "\r\n            ");
            form.OpenComponent<ValidationMessage<string>>(49);
            form.AddComponentParameter(50, "For", (Expression<Func<string>>)(() => _model.Password));
            form.CloseComponent();
            form.CloseElement();
            form.CloseElement();
            form.AddMarkupContent(51, "\r\n    ");

            // A plain hidden input rather than a bound component. Its name matches the form-bound
            // property path, so ReturnUrl survives a post and is not replaced by the query value.
            form.OpenElement(52, "input");
            form.AddAttribute(53, "type", "hidden");
            form.AddAttribute(54, "name", "_model.ReturnUrl");
            form.AddAttribute(55, "value", _model.ReturnUrl);
            form.CloseElement();
            form.AddMarkupContent(56, "\r\n    ");

            form.OpenElement(57, "div");
            form.AddAttribute(58, "class", "form-group npl-login-submit");
            form.AddMarkupContent(59, "<div class=\"npl-login-submit-col1\">&nbsp;</div>\r\n        ");
            form.OpenElement(60, "div");
            form.AddAttribute(61, "class", "npl-login-submit-col2");
            form.OpenElement(62, "button");
            form.AddAttribute(63, "type", "submit");
            form.AddAttribute(64, "class", "npl-btn");
            // Bound to _submitting so the button is disabled while the login call is pending.
            form.AddAttribute(65, "disabled", _submitting);
            form.AddMarkupContent(66, "Войти");
            form.CloseElement();
            form.CloseElement();
            form.CloseElement();
        }));
        builder.CloseComponent();
    }
}
