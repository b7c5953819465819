/*
 * Renders the account registration page as a hand-built render tree and sends the form model to
 * the app service on submit. On initialization an already authenticated user is redirected to the
 * root path; anyone else gets the service's shell info call awaited, and its result is not used
 * here. Submission runs only after data annotation validation passes. On success the browser does
 * a full page load of the login handler with the returned token; on failure the message is stored
 * and the next render shows it above the form. BuildField emits each labelled input row and its
 * validation message inside its own sequence region.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using IxroTro.Services;

namespace IxroTro.Components.Pages;

[Route("/account/register")]
public class Register : ComponentBase
{
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private DraroViaAppService AppService { get; set; } = null!;

    /// <summary>
    /// This one instance is the EditForm model and the target of every field's ValueChanged setter,
    /// so edits, validation and RegisterAsync all act on the same object.
    /// </summary>
    private readonly Models.RegisterFormModel _model = new();
    private string? _errorMessage;
    private bool _submitting;

    protected override async Task OnInitializedAsync()
    {
        var state = await AuthenticationStateProvider.GetAuthenticationStateAsync();
        if (state.User.Identity?.IsAuthenticated == true)
        {
            // Redirects without forcing a reload, and the return skips the shell info call for
            // signed-in users.
            NavigationManager.NavigateTo("/", false, false);
            return;
        }

        await AppService.GetShellInfoAsync(null, false);
    }

    private async Task OnValidSubmitAsync()
    {
        // Setting _submitting before the await lets the render Blazor runs while the handler is
        // pending show the button disabled, which blocks a second submit; clearing the old error
        // hides it in that render.
        _submitting = true;
        _errorMessage = null;
        var result = await AppService.RegisterAsync(_model);
        // Reset before branching so that on failure the button is enabled again in the render that
        // follows the handler.
        _submitting = false;

        if (result.Succeeded)
        {
            // forceLoad true makes the browser send a full request to the login handler instead of
            // navigating client-side, with result.Value as the token query value.
            NavigationManager.NavigateTo("/account/login-handler?token=" + result.Value, true);
            return;
        }

        // The message stays until the next submit clears it, and BuildRenderTree renders it only
        // when it is not whitespace.
        _errorMessage = result.ErrorMessage;
    }

    /// <summary>
    /// Sequence numbers are fixed per call site and increase through the method, which lets the
    /// diff match elements across renders; the error block's 7 to 9 are simply absent when there is
    /// no message.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddMarkupContent(2, "Регистрация")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<h2 class=\"npl-page-title\">Регистрация DraroVia</h2>\r\n\r\n");
        builder.AddMarkupContent(5, "<div style=\"font-size: 16px; color: #008CD2; margin-bottom: 6px;\">Уже зарегистрированы?</div>\r\n");
        builder.AddMarkupContent(6, "<div><a href=\"/account/login\">Войдите</a> в систему, используя свои учётные данные.\r\n</div>");

        if (!string.IsNullOrWhiteSpace(_errorMessage))
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "validation-message");
            builder.AddContent(9, _errorMessage);
            builder.CloseElement();
        }

        builder.OpenComponent<EditForm>(10);
        builder.AddComponentParameter(11, "Model", _model);
        // EditForm invokes this only when the EditContext has no validation messages after
        // DataAnnotationsValidator runs, so OnValidSubmitAsync never receives a model that fails
        // its annotations.
        builder.AddComponentParameter(12, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnValidSubmitAsync));
        builder.AddComponentParameter(13, "class", "npl-login-form");
        builder.AddAttribute(14, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
        {
            formBuilder.OpenComponent<DataAnnotationsValidator>(15);
            formBuilder.CloseComponent();
            formBuilder.AddMarkupContent(16, "\r\n    ");
            formBuilder.OpenComponent<ValidationSummary>(17);
            formBuilder.AddComponentParameter(18, "class", "validation");
            formBuilder.CloseComponent();
            formBuilder.AddMarkupContent(19, "\r\n\r\n    ");

            // This call opens a region at 20 and the next outer item uses 34. BuildField's own
            // numbers restart at 0 inside its region, so they cannot collide with the outer ones.
            BuildField(formBuilder, 20, "email", "email", "Введите Email", null,
                _model.Email, value => _model.Email = value, () => _model.Email);
            formBuilder.AddMarkupContent(34, "\r\n    ");
            BuildField(formBuilder, 35, "email", "nick", "Ник", null,
                _model.Nick, value => _model.Nick = value, () => _model.Nick);
            formBuilder.AddMarkupContent(49, "\r\n    ");
            BuildField(formBuilder, 50, "email", "name", "Имя", null,
                _model.Name, value => _model.Name = value, () => _model.Name);
            formBuilder.AddMarkupContent(64, "\r\n    ");
            BuildField(formBuilder, 65, "email", "lastName", "Фамилия", null,
                _model.LastName, value => _model.LastName = value, () => _model.LastName);
            formBuilder.AddMarkupContent(79, "\r\n    ");
            // A non-null inputType adds a type parameter, so these two fields render as password
            // inputs, while the fields above pass null and keep InputText's default type.
            BuildField(formBuilder, 80, "password", "password", "Введите пароль", "password",
                _model.Password, value => _model.Password = value, () => _model.Password);
            formBuilder.AddMarkupContent(95, "\r\n    ");
            BuildField(formBuilder, 96, "password", "confirmPassword", "Повторите пароль", "password",
                _model.ConfirmPassword, value => _model.ConfirmPassword = value, () => _model.ConfirmPassword);
            formBuilder.AddMarkupContent(111, "\r\n    ");

            formBuilder.OpenElement(112, "div");
            formBuilder.AddAttribute(113, "class", "form-group npl-login-submit");
            formBuilder.AddMarkupContent(114, "<div class=\"npl-login-submit-col1\">&nbsp;</div>\r\n        ");
            formBuilder.OpenElement(115, "div");
            formBuilder.AddAttribute(116, "class", "npl-login-submit-col2");
            formBuilder.OpenElement(117, "button");
            formBuilder.AddAttribute(118, "type", "submit");
            formBuilder.AddAttribute(119, "class", "npl-btn");
            // Passing a bool makes Blazor render the disabled attribute when true and omit it when
            // false.
            formBuilder.AddAttribute(120, "disabled", _submitting);
            formBuilder.AddMarkupContent(121, "Зарегистрироваться");
            formBuilder.CloseElement();
            formBuilder.CloseElement();
            formBuilder.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// rowKind is pasted into the CSS class names, so "email" yields "form-group npl-login-email"
    /// and "npl-login-email-col1". id is used as both the label's for attribute and the input's id,
    /// so clicking the label focuses the input.
    /// </summary>
    private void BuildField(RenderTreeBuilder builder, int sequence, string rowKind, string id, string label, string? inputType,
        string value, Action<string> setValue, Expression<Func<string>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-group npl-login-" + rowKind);
        builder.AddMarkupContent(2, "<div class=\"npl-login-" + rowKind + "-col1\"><label for=\"" + id + "\">" + label + "</label></div>\r\n        ");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "npl-login-" + rowKind + "-col2");
        builder.OpenComponent<InputText>(5);
        builder.AddComponentParameter(6, "id", id);
        builder.AddComponentParameter(7, "class", "npl-input npl-login-input");
        if (inputType != null)
        {
            builder.AddComponentParameter(8, "type", inputType);
        }
        builder.AddComponentParameter(9, "Value", value);
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        // ValueExpression lets InputText resolve which model field it edits, and EditContext uses
        // that field to attach validation messages and field state.
        builder.AddComponentParameter(11, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.AddMarkupContent(12, "\r\n            ");
        builder.OpenComponent<ValidationMessage<string>>(13);
        // Using the same expression as the input means this message shows exactly the errors
        // recorded for that model property.
        builder.AddComponentParameter(14, "For", valueExpression);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
