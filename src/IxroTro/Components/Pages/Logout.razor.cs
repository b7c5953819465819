/*
 * Sends the browser to the server-side logout handler as soon as the component initializes,
 * showing only a title and a short wait message until that full page load takes over.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace IxroTro.Components.Pages;

[Route("/account/logout")]
public class Logout : ComponentBase
{
    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    protected override void OnInitialized()
    {
        // forceLoad bypasses client-side routing so the server endpoint, not a component, handles
        // the request.
        NavigationManager.NavigateTo("/account/logout-handler", forceLoad: true);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Выход")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<p>Выполняется выход...</p>");
    }
}
