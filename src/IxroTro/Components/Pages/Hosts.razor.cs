/*
 * Renders a page that lists host entries with their access setting and lets the user add, toggle,
 * delete, export them to a CSV download and import them from a text file. Every change goes
 * through AppService and, on success, calls LoadAsync. LoadAsync replaces both _model and
 * _errorMessage with the service's latest result. _busy disables the submit, export and import
 * controls while an add or import call runs, and _loading limits the render to a loading line
 * until the first load returns. BuildRenderTree builds the markup by hand with fixed sequence
 * numbers.
 */
using System;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using IxroTro.Models;
using IxroTro.Services;

namespace IxroTro.Components.Pages
{
    [Authorize]
    [Route("/hosts")]
    public class Hosts : ComponentBase
    {
        /// <summary>
        /// Stays null until the first load finishes. LoadAsync assigns result.Value as it is, so if
        /// that is null the render stops after the error line.
        /// </summary>
        private HostPageModel? _model;
        /// <summary>
        /// Shown above the table. Each LoadAsync overwrites it with the service's message, so an
        /// earlier error is lost unless it is saved first, as ImportAsync does.
        /// </summary>
        private string? _errorMessage;
        private bool _busy;
        /// <summary>
        /// Shown beside the import and export buttons. LoadAsync never touches it, so it stays
        /// across reloads until the next export or import replaces it.
        /// </summary>
        private string? _infoMessage;
        /// <summary>
        /// Passed to OpenReadStream, so a larger file makes the read fail. ImportAsync catches that
        /// failure and reports it through _errorMessage.
        /// </summary>
        private const long MaxImportFileSize = 5 * 1024 * 1024; // 5 MB

        [Inject]
        private IJSRuntime JSRuntime { get; set; } = null!;

        [Inject]
        private DraroViaAppService AppService { get; set; } = null!;

        /// <summary>
        /// Returns without doing anything when there is no model or the list is empty; the button
        /// is also disabled in that state. Otherwise it writes a header row and then one
        /// "host;access text" line per entry, separated by semicolons.
        /// </summary>
        private async Task ExportAsync()
        {
            if (_model == null || _model.HostList.Count == 0) return;

            var sb = new StringBuilder();
            sb.AppendLine("Ресурс;Доступ");
            foreach (var item in _model.HostList)
            {
                sb.AppendLine($"{item.Host};{item.AccessText}");
            }

            // UTF-8 with BOM for correct opening in Excel (typically encoded in cp1251 by default)
            var preamble = Encoding.UTF8.GetPreamble();
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            // Places the preamble first and then the content. For example, the 3-byte UTF-8
            // preamble plus 10 content bytes gives a 13-byte array with the content starting at
            // offset 3.
            var data = new byte[preamble.Length + bytes.Length];
            Buffer.BlockCopy(preamble, 0, data, 0, preamble.Length);
            Buffer.BlockCopy(bytes, 0, data, preamble.Length, bytes.Length);

            // The bytes travel inside a data URL, so the browser builds the download itself and no
            // server endpoint is involved.
            var base64 = Convert.ToBase64String(data);
            // Uses local time with second precision, so two exports within the same second get the
            // same file name.
            var fileName = $"my_resources_{DateTime.Now:yyyyMMdd_HHmmss}.csv";

            // The script creates a temporary anchor pointing at the data URL, clicks it to start
            // the download and then removes it from the document.
            await JSRuntime.InvokeVoidAsync("eval", $"const a = document.createElement('a'); a.href = 'data:text/csv;charset=utf-8;base64,{base64}'; a.download = '{fileName}'; document.body.appendChild(a); a.click(); document.body.removeChild(a);");
            
            // Clears any earlier error so that only the export count is shown.
            _errorMessage = null;
            _infoMessage = $"Экспортировано ресурсов: {_model.HostList.Count}";
        }

        /// <summary>
        /// Reads the whole file as text and takes one host per line, with an optional access column
        /// after the first separator. Each host is added through the service one at a time, so
        /// entries added before a failure stay added.
        /// </summary>
        private async Task ImportAsync(InputFileChangeEventArgs e)
        {
            _errorMessage = null;
            _infoMessage = null;
            _busy = true;
            try
            {
                string content;
                using (var stream = e.File.OpenReadStream(MaxImportFileSize))
                using (var reader = new System.IO.StreamReader(stream, Encoding.UTF8, true))
                {
                    content = await reader.ReadToEndAsync();
                }

                // Splitting on both characters and dropping empty entries handles CRLF, LF and
                // lone CR line endings alike, and blank lines fall out.
                var lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                int added = 0;
                int skipped = 0;
                string? lastError = null;

                foreach (var line in lines)
                {
                    var cleanLine = line.Trim().TrimStart('\uFEFF'); // Strip any leftover BOM
                    // Lines that are empty after trimming, or that start with '#', are skipped
                    // without being counted.
                    if (string.IsNullOrEmpty(cleanLine) || cleanLine.StartsWith("#")) continue;

                    // Splits into at most two parts at the first ';', ',' or tab. For example,
                    // "a.com;allow;x" gives host "a.com" and access text "allow;x", which matches
                    // no allow form and so stays blocked.
                    var parts = cleanLine.Split(new[] { ';', ',', '\t' }, 2, StringSplitOptions.TrimEntries);
                    // Strips quotes and spaces from both ends, so "\"a.com\"" becomes a.com.
                    var host = parts[0].Trim(new[] { '"', ' ' });
                    if (string.IsNullOrEmpty(host)) continue;

                    // Skip standard header rows (e.g. Ресурс;Доступ)
                    if (host.Equals("Ресурс", StringComparison.OrdinalIgnoreCase)) continue;

                    // A missing or unrecognised access column gives 1. For example,
                    // "b.org,\"Allowed\"" lowercases to "allowed" and yields 2.
                    int accessType = 1; // Block by default
                    if (parts.Length > 1)
                    {
                        var accessText = parts[1].Trim(new[] { '"', ' ' }).ToLowerInvariant();
                        if (accessText.StartsWith("разреш") || accessText == "2" || accessText == "allow" || accessText == "allowed" || accessText == "white")
                        {
                            accessType = 2; // White list
                        }
                    }

                    // A failing entry is counted as skipped, but only the last failure's message
                    // is kept.
                    var result = await AppService.AddHostAsync(host, accessType);
                    if (result.Succeeded)
                    {
                        added++;
                    }
                    else
                    {
                        skipped++;
                        lastError = result.ErrorMessage;
                    }
                }

                // For example, 3 added and 1 skipped gives the count text followed by ", ...: 1".
                // When nothing is skipped, the suffix is empty.
                _infoMessage = $"Импортировано ресурсов: {added}{(skipped > 0 ? $", пропущено: {skipped}" : string.Empty)}";
                // The error line is set only when something was skipped and the service actually
                // gave a non-blank message.
                if (skipped > 0 && !string.IsNullOrWhiteSpace(lastError))
                {
                    _errorMessage = lastError;
                }
            }
            catch (Exception ex)
            {
                // Catches failures from both the file read and the service calls. Hosts added
                // before the exception are kept and will appear after the reload below.
                _errorMessage = "Не удалось импортировать файл: " + ex.Message;
            }
            finally
            {
                _busy = false;
            }

            // The reload runs after the finally block on every path, so the list shows whatever
            // the import managed to add; the import's error stays shown unless the reload fails
            // itself.
            var importError = _errorMessage;
            await LoadAsync();
            _errorMessage ??= importError;
        }
        /// <summary>
        /// Performs the first load. Until it completes, the field initializer keeps _loading true.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadAsync();
        }

        /// <summary>
        /// Starts true so that the first render shows the loading text instead of an empty page.
        /// </summary>
        private bool _loading = true;

        /// <summary>
        /// Replaces _model with whatever object the service returns, so values typed into the old
        /// model's form fields do not carry over. _errorMessage is overwritten on every call,
        /// including with a null message.
        /// </summary>
        private async Task LoadAsync()
        {
            _loading = true;
            var result = await AppService.GetHostsAsync();
            _loading = false;
            _model = result.Value;
            _errorMessage = result.ErrorMessage;
        }

        /// <summary>
        /// Runs from OnValidSubmit, so data-annotation validation of _model has already passed. On
        /// failure the typed host stays in place for correction. On success the form is reset to an
        /// empty host with access 1 before reloading.
        /// </summary>
        private async Task AddHostAsync()
        {
            if (_model == null) return;

            _busy = true;
            var result = await AppService.AddHostAsync(_model.HostNew, _model.Access);
            _busy = false;
            if (!result.Succeeded)
            {
                _errorMessage = result.ErrorMessage;
                return;
            }

            _model.HostNew = string.Empty;
            _model.Access = 1;
            await LoadAsync();
        }

        /// <summary>
        /// Sends the inverse of the row's current Access. The result's message replaces
        /// _errorMessage in both outcomes, and a success reload then overwrites it again.
        /// </summary>
        private async Task ToggleAsync(HostListItem item)
        {
            _busy = true;
            var result = await AppService.ToggleHostAccessAsync(item.Host, !item.Access);
            _busy = false;
            _errorMessage = result.ErrorMessage;
            if (result.Succeeded)
            {
                await LoadAsync();
            }
        }

        /// <summary>
        /// Follows the same pattern as ToggleAsync: delete by host string, show the result's
        /// message and reload only on success.
        /// </summary>
        private async Task DeleteAsync(string host)
        {
            _busy = true;
            var result = await AppService.DeleteHostAsync(host);
            _busy = false;
            _errorMessage = result.ErrorMessage;
            if (result.Succeeded)
            {
                await LoadAsync();
            }
        }

        /// <summary>
        /// The sequence numbers are fixed per source position. Inside the row loop, the same
        /// numbers repeat for every row, and rows carry no keys, so the renderer matches them by
        /// position.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Мои ресурсы")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");
            builder.AddMarkupContent(4, "<h2 class=\"npl-page-title\">Мои ресурсы</h2>");

            // This check comes before the loading and null checks, so an error is visible even
            // when the table is not drawn.
            if (!string.IsNullOrWhiteSpace(_errorMessage))
            {
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "validation-message");
                builder.AddContent(7, _errorMessage);
                builder.CloseElement();
            }

            if (_loading)
            {
                builder.AddMarkupContent(8, "<p>Загрузка...</p>");
                return;
            }

            if (_model == null) return;

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "npl-hosts-table");
            builder.AddMarkupContent(11, "<div class=\"npl-hosts-tablehead\"><div class=\"npl-hosts-cell npl-cell-width-50\">Ресурс</div>\r\n            <div class=\"npl-hosts-cell npl-cell-width-25\">Доступ</div>\r\n            <div class=\"npl-hosts-cell npl-cell-width-25\">Действие</div></div>");
            // Each iteration captures its own item, so the toggle and delete buttons on a row
            // always act on that row's host.
            foreach (var item in _model.HostList)
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "npl-hosts-row");

                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "npl-hosts-cell npl-cell-width-50");
                builder.AddContent(16, item.Host);
                builder.CloseElement();
                builder.AddMarkupContent(17, "\r\n                ");

                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "npl-hosts-cell npl-cell-width-25");
                builder.AddContent(20, item.AccessText);
                builder.CloseElement();
                builder.AddMarkupContent(21, "\r\n                ");

                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "npl-hosts-cell npl-cell-width-25");
                builder.OpenElement(24, "button");
                builder.AddAttribute(25, "type", "button");
                builder.AddAttribute(26, "class", "npl-link-button");
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAsync(item)));
                builder.AddContent(28, item.ToggleText);
                builder.CloseElement();
                builder.AddMarkupContent(29, "\r\n                    |\r\n                    ");
                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "type", "button");
                builder.AddAttribute(32, "class", "npl-link-button");
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(item.Host)));
                builder.AddMarkupContent(34, "Удалить");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            // Binds the add form to _model. On submit, DataAnnotationsValidator checks _model's
            // annotations before OnValidSubmit may call AddHostAsync.
            builder.OpenComponent<EditForm>(35);
            builder.AddComponentParameter(36, "Model", _model);
            builder.AddComponentParameter(37, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, AddHostAsync));
            builder.AddAttribute(38, "ChildContent", (RenderFragment<EditContext>)(context => form =>
            {
                form.OpenComponent<DataAnnotationsValidator>(39);
                form.CloseComponent();
                form.AddMarkupContent(40, "\r\n        ");
                form.OpenComponent<ValidationSummary>(41);
                form.AddComponentParameter(42, "class", "validation");
                form.CloseComponent();
                form.AddMarkupContent(43, "\r\n        ");

                form.OpenElement(44, "div");
                form.AddAttribute(45, "class", "npl-hosts-addhost");
                form.OpenElement(46, "div");
                form.AddAttribute(47, "class", "npl-hosts-table");
                form.OpenElement(48, "div");
                form.AddAttribute(49, "class", "npl-hosts-row-addhost");

                form.OpenElement(50, "div");
                form.AddAttribute(51, "class", "npl-hosts-cell npl-cell-width-50");
                form.AddMarkupContent(52, "<label for=\"hostNew\">Введите домен</label>\r\n                        ");
                form.OpenComponent<InputText>(53);
                form.AddComponentParameter(54, "id", "hostNew");
                form.AddComponentParameter(55, "class", "npl-input npl-hosts-input");
                // The Value, ValueChanged and ValueExpression triple is what two-way binding
                // produces. ValueExpression is how validation locates the HostNew field for its
                // messages.
                form.AddComponentParameter(56, "Value", _model!.HostNew);
                form.AddComponentParameter(57, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model!.HostNew = value));
                form.AddComponentParameter(58, "ValueExpression", (Expression<Func<string>>)(() => _model!.HostNew));
                form.CloseComponent();
                form.AddMarkupContent(59, "\r\n                        ");
                form.OpenComponent<ValidationMessage<string>>(60);
                form.AddComponentParameter(61, "For", (Expression<Func<string>>)(() => _model!.HostNew));
                form.CloseComponent();
                form.CloseElement();
                form.AddMarkupContent(62, "\r\n                    ");

                form.OpenElement(63, "div");
                form.AddAttribute(64, "class", "npl-hosts-cell npl-cell-width-25");
                // Parses the option values "1" and "2" into the int Access. These are the same
                // codes the import uses: 1 for blocked and 2 for allowed.
                form.OpenComponent<InputSelect<int>>(65);
                form.AddComponentParameter(66, "class", "npl-select");
                form.AddComponentParameter(67, "Value", _model!.Access);
                form.AddComponentParameter(68, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _model!.Access = value));
                form.AddComponentParameter(69, "ValueExpression", (Expression<Func<int>>)(() => _model!.Access));
                form.AddComponentParameter(70, "ChildContent", (RenderFragment)(options =>
                {
                    options.AddMarkupContent(71, "<option value=\"1\">Запрещён</option>\r\n                            ");
                    options.AddMarkupContent(72, "<option value=\"2\">Разрешён</option>");
                }));
                form.CloseComponent();
                form.CloseElement();
                form.AddMarkupContent(73, "\r\n                    ");

                form.OpenElement(74, "div");
                form.AddAttribute(75, "class", "npl-hosts-cell npl-cell-width-25");
                form.OpenElement(76, "button");
                form.AddAttribute(77, "type", "submit");
                form.AddAttribute(78, "class", "npl-input");
                // Stays disabled while AddHostAsync awaits the service, so a second click cannot
                // submit the same entry twice.
                form.AddAttribute(79, "disabled", _busy);
                form.AddMarkupContent(80, "Добавить");
                form.CloseElement();
                form.CloseElement();

                form.CloseElement();
                form.CloseElement();
                form.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "npl-hosts-importexport mt-3 d-flex align-items-center flex-wrap");
            builder.AddAttribute(83, "style", "gap: 0.75rem;");

            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "type", "button");
            builder.AddAttribute(86, "class", "npl-btn");
            builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
            // Matches the early return in ExportAsync, which does nothing when the list is empty.
            builder.AddAttribute(88, "disabled", _busy || _model.HostList.Count == 0);
            builder.AddAttribute(89, "title", "Сохранить список ресурсов в файл");
            builder.AddMarkupContent(90, "\n            Экспорт\n        ");
            builder.CloseElement();
            builder.AddMarkupContent(91, "\n        ");

            // The file input is hidden, so clicking this label is what opens the browser's file
            // picker.
            builder.OpenElement(92, "label");
            builder.AddAttribute(93, "class", "npl-btn mb-0");
            builder.AddAttribute(94, "style", "cursor: pointer;");
            builder.AddAttribute(95, "title", "Загрузить список ресурсов из файла (CSV/TXT)");
            builder.AddMarkupContent(96, "\n            Импорт\n            ");
            builder.OpenComponent<InputFile>(97);
            builder.AddComponentParameter(98, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImportAsync));
            builder.AddComponentParameter(99, "accept", ".csv,.txt");
            builder.AddComponentParameter(100, "style", "display: none;");
            builder.AddComponentParameter(101, "disabled", _busy);
            builder.CloseComponent();
            builder.CloseElement();

            // Drawn inside the same flex row as the buttons, so it sits to their right.
            if (!string.IsNullOrWhiteSpace(_infoMessage))
            {
                builder.OpenElement(102, "span");
                builder.AddAttribute(103, "class", "text-muted");
                builder.AddContent(104, _infoMessage);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }
}
