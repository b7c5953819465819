/*
 * Renders a fixed title and heading followed by the license agreement text held by
 * DraroViaAppService.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using IxroTro.Services;

namespace IxroTro.Components.Pages;

[Route("/account/privacy")]
public class Privacy : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Лицензионное соглашение")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<h2 class=\"npl-page-title\">Лицензионное соглашение</h2>\r\n\r\n");
        // Wrapping the text in MarkupString inserts it as raw HTML rather than as encoded text.
        builder.AddContent(5, new MarkupString(DraroViaAppService.LicenseAgreementHtml));
    }
}
