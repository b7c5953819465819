/*
 * Blazor page, reachable at /journal by authorized users, that shows the journal of visited sites
 * for a chosen period. It loads records from the app service, filters them by search text, sorts
 * them by a clicked column and renders a table with allowed and blocked counts; the render tree is
 * built by hand. _model holds the last loaded page, and _filteredRecords is the view derived from
 * it. Period changes, typing, header clicks and reloads all rebuild that view through ApplySearch,
 * which ends by calling ApplySort. The toolbar can also export the shown rows to CSV or clear the
 * whole journal after a browser confirmation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using IxroTro.Models;
using IxroTro.Services;

namespace IxroTro.Components.Pages
{
    /// <summary>
    /// Страница «Журнал» — записи журнала посещённых сайтов.
    /// </summary>
    [Authorize]
    [Route("/journal")]
    public class Journal : ComponentBase
    {
        /// <summary>
        /// Last successfully loaded page; it is only assigned on success, so a failed reload leaves
        /// the previous records on screen beside the error text.
        /// </summary>
        private JournalPageModel _model;
        /// <summary>
        /// Period used for loading; only the select's binder changes it, and LoadAsync compares it
        /// with a snapshot to drop outdated responses.
        /// </summary>
        private JournalPeriod _period = JournalPeriod.Today;
        /// <summary>
        /// Rows that are shown, counted in the summary and exported; it is never null, because
        /// ApplySearch always assigns a new list.
        /// </summary>
        private List<JournalItemModel> _filteredRecords = new List<JournalItemModel>();
        /// <summary>
        /// Raw text from the search box; it is trimmed only when matching.
        /// </summary>
        private string _search = string.Empty;
        /// <summary>
        /// Shown above the toolbar when not blank; each load resets it to null.
        /// </summary>
        private string _errorMessage;
        /// <summary>
        /// Starts true so the first render shows the loading text instead of an empty table; it
        /// also disables the Refresh and Export buttons.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// True only while the clear request is awaited; it disables the clear button.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// None means rows keep the order in which the service returned them.
        /// </summary>
        private SortColumn _sortColumn = SortColumn.None;
        private bool _sortDesc;

        [Inject]
        private IJSRuntime JSRuntime { get; set; }

        [Inject]
        private DraroViaAppService AppService { get; set; }

        /// <inheritdoc />
        protected override async Task OnInitializedAsync()
        {
            // The first load runs for the default period, Today.
            await this.LoadAsync();
        }

        /// <summary>
        /// Загружает данные журнала.
        /// </summary>
        private async Task LoadAsync()
        {
            // Resetting both before the request removes a previous error and puts the page into
            // the loading state for the duration of the call.
            this._loading = true;
            this._errorMessage = null;

            // Snapshot of the period this request is for, compared after the await.
            JournalPeriod period = this._period;
            OperationResult<JournalPageModel> res = await this.AppService.GetJournalAsync(period, null);
            // A load for a period that was switched away from meanwhile is dropped; the newer
            // load fills the model and clears the loading state.
            if (period != this._period)
            {
                return;
            }

            // Loading ends whether or not the request succeeded, so the page leaves the loading
            // text on failure too.
            this._loading = false;
            // A success without a value takes the else branch and copies whatever ErrorMessage the
            // result carries.
            if (res.Succeeded && res.Value != null)
            {
                this._model = res.Value;
                // The filtered and sorted view is rebuilt from the new records, so the current
                // search text and sort column survive a reload.
                this.ApplySearch();
            }
            else
            {
                this._errorMessage = res.ErrorMessage;
            }
        }

        /// <summary>
        /// Применяет фильтр поиска к загруженным записям.
        /// </summary>
        private void ApplySearch()
        {
            // With nothing loaded yet, the view is empty and sorting is skipped.
            if (this._model == null)
            {
                this._filteredRecords = new List<JournalItemModel>();
                return;
            }

            if (string.IsNullOrWhiteSpace(this._search))
            {
                // ToList makes a separate list, so the later sort never reorders the model's own
                // Records.
                this._filteredRecords = this._model.Records.ToList();
            }
            else
            {
                // Matching is an ordinal, case-insensitive substring test on host, page, category
                // names or user; for example, the search " Mail " becomes "mail" and matches a
                // host "webmail.local".
                string q = this._search.Trim();
                this._filteredRecords = this._model.Records
                    .Where(r =>
                        r.Host.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || r.Page.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || r.CategoryNames.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || r.User.Contains(q, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            // Sorting follows every filter pass, so the chosen order holds while typing.
            this.ApplySort();
        }

        // -------------------------------------------------------------
        // СОРТИРОВКА
        // -------------------------------------------------------------
        /// <summary>
        /// Сортирует по колонке; повторный клик по той же колонке
        /// переключает направление.
        /// </summary>
        private void SortBy(SortColumn column)
        {
            // A click on the active column flips direction; a click on another column starts
            // ascending. For example, Time, Time, User gives time ascending, then time descending,
            // then user ascending.
            if (this._sortColumn == column)
            {
                this._sortDesc = !this._sortDesc;
            }
            else
            {
                this._sortColumn = column;
                this._sortDesc = false;
            }

            // The view is rebuilt from the model instead of re-sorting the current list, so the
            // current search still applies.
            this.ApplySearch();
        }

        /// <summary>
        /// Возвращает индикатор сортировки для колонки.
        /// </summary>
        private string SortMark(SortColumn column)
        {
            if (this._sortColumn != column)
            {
                return string.Empty;
            }

            // The triangle points down for descending and up for ascending; only the active column
            // gets one.
            return this._sortDesc ? " ▼" : " ▲";
        }

        /// <summary>
        /// Сортирует отфильтрованные записи по выбранной колонке.
        /// </summary>
        private void ApplySort()
        {
            // With no column chosen, the filtered rows keep the model's order.
            if (this._sortColumn == SortColumn.None)
            {
                return;
            }

            // The key is typed as object so that one selector can cover the string, time and flag
            // columns; the default branch serves Categories.
            Func<JournalItemModel, object> key;
            switch (this._sortColumn)
            {
                case SortColumn.Time:
                    key = r => r.RequestTime;
                    break;
                case SortColumn.User:
                    key = r => r.User ?? string.Empty;
                    break;
                case SortColumn.Resource:
                    key = r => r.FullUrl ?? string.Empty;
                    break;
                case SortColumn.Access:
                    key = r => r.Accessed;
                    break;
                default:
                    key = r => r.CategoryNames ?? string.Empty;
                    break;
            }

            // String columns use a culture-aware, case-insensitive comparison; null strings were
            // already mapped to empty, so they sort first in ascending order.
            StringComparer comparer = StringComparer.CurrentCultureIgnoreCase;
            IOrderedEnumerable<JournalItemModel> sorted;
            if (this._sortColumn == SortColumn.User
                || this._sortColumn == SortColumn.Resource
                || this._sortColumn == SortColumn.Categories)
            {
                // The key is cast back to string so the string comparer can be used.
                sorted = this._sortDesc
                    ? this._filteredRecords.OrderByDescending(r => (string)key(r), comparer)
                    : this._filteredRecords.OrderBy(r => (string)key(r), comparer);
            }
            else
            {
                // Time and Access compare their boxed values directly: time ascending is oldest
                // first, and Access ascending puts blocked rows, which have Accessed false, before
                // allowed ones.
                sorted = this._sortDesc
                    ? this._filteredRecords.OrderByDescending(key)
                    : this._filteredRecords.OrderBy(key);
            }

            // LINQ ordering is stable, so rows with equal keys keep the order the model gave them.
            this._filteredRecords = sorted.ToList();
        }

        /// <summary>
        /// Очищает журнал после подтверждения.
        /// </summary>
        private async Task ClearJournalAsync()
        {
            // The browser's confirm dialog returns whether the user pressed OK; on Cancel nothing
            // is sent to the service.
            bool confirmed = await this.JSRuntime.InvokeAsync<bool>(
                "confirm",
                "Вы уверены, что хотите полностью очистить журнал посещённых сайтов?");

            if (!confirmed)
            {
                return;
            }

            // The flag brackets only the service call.
            this._busy = true;
            OperationResult res = await this.AppService.ClearJournalAsync();
            this._busy = false;

            if (res.Succeeded)
            {
                // After a successful clear the current period is reloaded, which normally shows an
                // empty table.
                await this.LoadAsync();
            }
            else
            {
                // On failure the existing rows stay visible with the error above them.
                this._errorMessage = res.ErrorMessage;
            }
        }

        /// <summary>
        /// Выгружает отфильтрованные записи в файл CSV с разделителем «;».
        /// Файл сохраняется в кодировке UTF-8 с BOM, чтобы Excel корректно
        /// отобразил кириллицу.
        /// </summary>
        private async Task ExportCsvAsync()
        {
            // The Export button is already disabled in this case; the check stops an empty file
            // with only a header.
            if (this._filteredRecords.Count == 0)
            {
                return;
            }

            StringBuilder sb = new StringBuilder();
            // Header row; every data row has five quoted cells, and time uses the same format as
            // the table.
            sb.AppendLine("Время;Пользователь;Ресурс;Доступ;Категории");
            foreach (JournalItemModel r in this._filteredRecords)
            {
                // The access text here comes from the Accessed flag, while the table shows the
                // record's own AccessText.
                string access = r.Accessed ? "Разрешён" : "Заблокирован";
                sb.AppendLine($"{Csv(r.RequestTime.ToString("yyyy-MM-dd HH:mm:ss"))};"
                              + $"{Csv(r.User)};{Csv(r.FullUrl)};{Csv(access)};{Csv(r.CategoryNames)}");
            }

            // UTF-8 с BOM — чтобы Excel определил кодировку кириллицы.
            byte[] preamble = Encoding.UTF8.GetPreamble();
            // GetBytes never adds the preamble, so the preamble bytes are copied in front of the
            // content by hand.
            byte[] content = Encoding.UTF8.GetBytes(sb.ToString());
            byte[] data = new byte[preamble.Length + content.Length];
            System.Buffer.BlockCopy(preamble, 0, data, 0, preamble.Length);
            System.Buffer.BlockCopy(content, 0, data, preamble.Length, content.Length);

            // The file is passed to the browser as a base64 data URL, so no server endpoint is
            // needed.
            string base64 = Convert.ToBase64String(data);
            // The name carries the period's enum name and the local time, as in
            // journal_Today_yyyyMMdd_HHmmss.csv.
            string fileName = $"journal_{this._period}_{DateTime.Now:yyyyMMdd_HHmmss}.csv";

            // A temporary link is created, clicked to start the download and removed again, so the
            // page markup is left unchanged.
            await this.JSRuntime.InvokeVoidAsync(
                "eval",
                $"const a = document.createElement('a'); a.href = 'data:text/csv;charset=utf-8;base64,{base64}'; a.download = '{fileName}'; document.body.appendChild(a); a.click(); document.body.removeChild(a);");
        }

        /// <summary>
        /// Экранирует значение ячейки для формата CSV (разделитель «;»).
        /// Значение в кавычках, внутренние кавычки удваиваются.
        /// </summary>
        internal static string Csv(string s)
        {
            // Every cell is quoted, so semicolons and line breaks inside a value stay in one cell;
            // for example, a"b becomes "a""b" and null becomes "".
            return "\"" + (s ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        // -------------------------------------------------------------
        // РАЗМЕТКА
        // -------------------------------------------------------------
        /// <inheritdoc />
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sets the document title separately from the heading shown on the page.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Журнал посещений")));
            builder.CloseComponent();

            builder.AddMarkupContent(3, "<h2 class=\"npl-page-title\">Журнал посещённых сайтов</h2>");

            if (!string.IsNullOrWhiteSpace(this._errorMessage))
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "validation-message mb-2");
                builder.AddContent(6, this._errorMessage);
                builder.CloseElement();
            }

            // The region gives the toolbar its own sequence space, so its numbers starting at 0
            // don't clash with this method's numbers.
            builder.OpenRegion(7);
            this.RenderToolbar(builder);
            builder.CloseRegion();

            // During loading the toolbar stays usable but the summary and table are skipped.
            if (this._loading)
            {
                builder.AddMarkupContent(8, "<div class=\"npl-journal-loading\">Загрузка записей...</div>");
                return;
            }

            // When no load has succeeded yet, only the heading, any error and the toolbar are
            // shown.
            if (this._model == null)
            {
                return;
            }

            // Counts come from the filtered list, so the summary follows the search text.
            int allowed = this._filteredRecords.Count(r => r.Accessed);
            int blocked = this._filteredRecords.Count - allowed;

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "npl-journal-summary");
            RenderStat(builder, 11, "npl-journal-stat", "Всего записей: ", this._filteredRecords.Count);
            // The whitespace separates the inline counters in the markup.
            builder.AddMarkupContent(12, "\n");
            RenderStat(builder, 13, "npl-journal-stat npl-journal-stat-allowed", "Разрешено: ", allowed);
            builder.AddMarkupContent(14, "\n");
            RenderStat(builder, 15, "npl-journal-stat npl-journal-stat-blocked", "Заблокировано: ", blocked);
            builder.CloseElement();

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "npl-journal-table-wrap");
            builder.OpenElement(18, "table");
            builder.AddAttribute(19, "class", "npl-journal-table");

            builder.OpenElement(20, "thead");
            builder.OpenElement(21, "tr");
            // Each header opens its own region, so the sequence numbers in RenderSortableHeader
            // repeat safely for the five calls.
            this.RenderSortableHeader(builder, 22, "npl-journal-col-time npl-sortable", SortColumn.Time, "Время");
            this.RenderSortableHeader(builder, 23, "npl-journal-col-user npl-sortable", SortColumn.User, "Пользователь");
            this.RenderSortableHeader(builder, 24, "npl-sortable", SortColumn.Resource, "Ресурс");
            this.RenderSortableHeader(builder, 25, "npl-journal-col-access npl-sortable", SortColumn.Access, "Доступ");
            this.RenderSortableHeader(builder, 26, "npl-journal-col-cats npl-sortable", SortColumn.Categories, "Категории");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(27, "tbody");
            // The same message appears when a search hides every loaded row.
            if (this._filteredRecords.Count == 0)
            {
                builder.AddMarkupContent(28, "<tr><td colspan=\"5\" class=\"npl-journal-empty\">Записи за выбранный период отсутствуют</td></tr>");
            }
            else
            {
                foreach (JournalItemModel record in this._filteredRecords)
                {
                    // Each row gets a region with the same sequence and no key, so row internals
                    // reuse their sequence numbers and rows are matched by position when the table
                    // is updated.
                    builder.OpenRegion(29);
                    RenderRecord(builder, record);
                    builder.CloseRegion();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Панель инструментов: период, поиск и кнопки действий.
        /// </summary>
        private void RenderToolbar(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "npl-journal-toolbar");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "npl-journal-row");

            builder.AddMarkupContent(4, "<label for=\"journalPeriod\" class=\"npl-journal-label-inline\">Период:</label>\n");
            builder.OpenElement(5, "select");
            builder.AddAttribute(6, "id", "journalPeriod");
            builder.AddAttribute(7, "class", "npl-select npl-journal-select");
            // The enum is formatted as text for the select, and the binder below parses the chosen
            // option back into a JournalPeriod.
            builder.AddAttribute(8, "value", BindConverter.FormatValue(this._period));
            builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder<JournalPeriod>(
                this,
                async value =>
                {
                    // The period is set before loading, so LoadAsync snapshots the new value and
                    // any earlier load still in flight is discarded.
                    this._period = value;
                    await this.LoadAsync();
                },
                this._period));
            // Tells the renderer that this handler updates the value attribute, which is the usual
            // two-way binding setup.
            builder.SetUpdatesAttributeName("value");
            RenderPeriodOption(builder, 10, JournalPeriod.Today, "Сегодня");
            RenderPeriodOption(builder, 11, JournalPeriod.Yesterday, "Вчера");
            RenderPeriodOption(builder, 12, JournalPeriod.CurrentWeek, "Текущая неделя");
            RenderPeriodOption(builder, 13, JournalPeriod.LastWeek, "Прошедшая неделя");
            RenderPeriodOption(builder, 14, JournalPeriod.CurrentMonth, "Текущий месяц");
            RenderPeriodOption(builder, 15, JournalPeriod.LastMonth, "Прошедший месяц");
            builder.CloseElement();
            builder.AddMarkupContent(16, "\n");

            builder.AddMarkupContent(17, "<label for=\"journalSearch\" class=\"npl-journal-label-inline\">Поиск:</label>\n");
            builder.OpenElement(18, "input");
            builder.AddAttribute(19, "id", "journalSearch");
            builder.AddAttribute(20, "type", "text");
            builder.AddAttribute(21, "class", "npl-input npl-journal-search");
            builder.AddAttribute(22, "placeholder", "Домен, категория или пользователь...");
            builder.AddAttribute(23, "value", BindConverter.FormatValue(this._search));
            // Every keystroke refilters the loaded records locally; no request is sent.
            builder.AddAttribute(24, "oninput", EventCallback.Factory.CreateBinder<string>(
                this,
                value =>
                {
                    this._search = value;
                    this.ApplySearch();
                },
                this._search));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n");

            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "type", "button");
            builder.AddAttribute(28, "class", "npl-btn npl-btn-primary");
            // Reloads the current period; the button is disabled while a load is running.
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.LoadAsync));
            builder.AddAttribute(30, "disabled", this._loading);
            builder.AddContent(31, "Обновить");
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n");

            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "type", "button");
            builder.AddAttribute(35, "class", "npl-btn");
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.ExportCsvAsync));
            // Export is offered only when rows are visible and no load is running.
            builder.AddAttribute(37, "disabled", this._loading || this._filteredRecords.Count == 0);
            builder.AddAttribute(38, "title", "Выгрузить записи в формате CSV");
            builder.AddContent(39, "Экспорт в CSV");
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n");

            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "type", "button");
            builder.AddAttribute(43, "class", "npl-btn npl-btn-danger npl-journal-btn-clear");
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.ClearJournalAsync));
            // The clear button is disabled only while the clear request is pending.
            builder.AddAttribute(45, "disabled", this._busy);
            builder.AddContent(46, "Очистить журнал");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Пункт выбора периода.
        /// </summary>
        private static void RenderPeriodOption(RenderTreeBuilder builder, int sequence, JournalPeriod period, string text)
        {
            // The region lets every option reuse sequences 0 to 2.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "value", period);
            builder.AddContent(2, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Счётчик в сводке над таблицей.
        /// </summary>
        private static void RenderStat(RenderTreeBuilder builder, int sequence, string cssClass, string label, int value)
        {
            // As with options, the region lets each counter reuse the same inner sequence numbers.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", cssClass);
            builder.AddContent(2, label);
            builder.OpenElement(3, "strong");
            builder.AddContent(4, value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Заголовок колонки с сортировкой по клику.
        /// </summary>
        private void RenderSortableHeader(RenderTreeBuilder builder, int sequence, string cssClass, SortColumn column, string title)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "th");
            builder.AddAttribute(1, "class", cssClass);
            // The lambda captures this header's column, so a click sorts by it through SortBy.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.SortBy(column)));
            builder.AddContent(3, title);
            builder.AddContent(4, this.SortMark(column));
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Строка таблицы для одной записи журнала.
        /// </summary>
        private static void RenderRecord(RenderTreeBuilder builder, JournalItemModel record)
        {
            // The path is shown only when it adds something beyond the root; for example, Page "/"
            // or an empty page shows just the host.
            bool hasPath = !string.IsNullOrEmpty(record.Page) && record.Page != "/";

            builder.OpenElement(0, "tr");

            builder.OpenElement(1, "td");
            builder.AddAttribute(2, "class", "npl-journal-col-time");
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "npl-journal-time-text");
            builder.AddContent(5, record.RequestTime.ToString("yyyy-MM-dd HH:mm:ss"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(6, "td");
            builder.AddAttribute(7, "class", "npl-journal-col-user");
            builder.AddAttribute(8, "title", record.User);
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "npl-journal-user-text");
            builder.AddContent(11, record.User);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(12, "td");
            builder.OpenElement(13, "a");
            // The link opens the host's root over http, not the full URL; the full URL is shown
            // only as the tooltip.
            builder.AddAttribute(14, "href", "http://" + record.Host);
            builder.AddAttribute(15, "target", "_blank");
            builder.AddAttribute(16, "rel", "noopener noreferrer");
            builder.AddAttribute(17, "class", "npl-journal-link");
            builder.AddAttribute(18, "title", record.FullUrl);
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "npl-journal-host");
            builder.AddContent(21, record.Host);
            builder.CloseElement();
            if (hasPath)
            {
                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "npl-journal-path");
                builder.AddContent(24, record.Page);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(25, "td");
            builder.AddAttribute(26, "class", "npl-journal-col-access");
            builder.OpenElement(27, "span");
            // The badge colour class follows the Accessed flag, while its text comes from
            // AccessText.
            builder.AddAttribute(28, "class", "npl-journal-badge " + (record.Accessed ? "npl-journal-badge-allowed" : "npl-journal-badge-blocked"));
            builder.AddContent(29, record.AccessText);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(30, "td");
            builder.AddAttribute(31, "class", "npl-journal-col-cats");
            if (!string.IsNullOrWhiteSpace(record.CategoryNames))
            {
                // Category names are split on commas or semicolons, trimmed, and empty parts are
                // dropped; for example, "Social, News;;" gives two tags.
                string[] categories = record.CategoryNames.Split(
                    new[] { ',', ';' },
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (string category in categories)
                {
                    builder.OpenElement(32, "span");
                    builder.AddAttribute(33, "class", "npl-journal-cat-tag");
                    builder.AddContent(34, category);
                    builder.CloseElement();
                }
            }
            else
            {
                // A dash marks records without categories.
                builder.AddMarkupContent(35, "<span class=\"npl-journal-muted\">&mdash;</span>");
            }

            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Колонка для сортировки.
        /// </summary>
        private enum SortColumn
        {
            /// <summary>
            /// Initial state only; SortBy always sets one of the five header columns, so after the
            /// first click the page never returns to None.
            /// </summary>
            None,
            Time,
            User,
            Resource,
            Access,
            Categories
        }
    }
}
