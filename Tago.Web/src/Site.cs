/*
 * Builds the shop's web app: it serves the Razor pages, keeps each browser's print list in the
 * store under a random cookie name, and maps the endpoints that edit products, change the list,
 * render tag sheets and print them. The locals declared first are filled once the app is built,
 * and the local functions and endpoint lambdas capture them. A list post is rebuilt from the form
 * by formState, then passed to listPage, which draws one SVG page with draw and saves the list and
 * the chosen printer. Product edits and removals answer with a redirect and a one-shot message
 * cookie that said reads.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Tago.Core;
using Tago.Web.Views;

namespace Tago.Web;

/// <summary>The web app: the pages in <c>Views/</c>, and the endpoints they post to.</summary>
/// <remarks>
/// The print list travels in every form post, and is saved for each browser under the list cookie.
/// </remarks>
public static class Site {
    /// <summary>
    /// The most rows a list may hold: it caps posted lists, the codes query on the start page, and
    /// adds from the edit page and the list.
    /// </summary>
    private const int MaxRows = 400;
    /// <summary>
    /// The most products a search hands to the page; the full match count still goes along, so the
    /// page can tell there were more.
    /// </summary>
    private const int MaxShown = 50;

    /// <summary>The cookie that names the list. Token syntax, so it carries Base64url.</summary>
    private const string ListCookie = "tago.list";

    /// <summary>The cookie that carries one line to the page after a redirect, and then gets burned.</summary>
    private const string SaidCookie = "tago.said";

    /// <summary>Builds the app. Without <paramref name="printers"/>, printing and reports are off.</summary>
    public static WebApplication Build(string[] args, IPrinters? printers = null) {
        // These locals are captured by the local functions and endpoints below, and most are only
        // assigned after the app is built.
        string? catalogue = null;
        Store? store = null;
        var listLife = TimeSpan.FromDays(90);
        Typst? typst = null;
        IAntiforgery? antiforgery = null;
        // Cache for the print check PDF, filled on first use by printCheckPdf.
        byte[]? printCheck = null;

        // The content root is beside the executable when wwwroot is there, and the default otherwise.
        var beside = AppContext.BaseDirectory;
        // A null root leaves the builder's own default content root in place.
        var root = Directory.Exists(Path.Combine(beside, "wwwroot")) ? beside : null;
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = root });
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:8765");

        // The host's own startup lines are not logged.
        builder.Logging.AddFilter("Microsoft.Extensions.Hosting.Internal.Host", LogLevel.None);

        // Posts are capped at 512 KB.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = 512 * 1024);

        builder.Services.AddRazorComponents();
        builder.Services.AddAntiforgery();
        // 400 rows of ten fields (Key plus the nine row fields) is 4000 values, which leaves room
        // under 4096 for Skip, Page, Paper, Frame, Printer and the token.
        builder.Services.Configure<FormOptions>(form => form.ValueCountLimit = 4096);
        // The printers are registered only when given, so the GetService call after Build yields
        // the same instance or null.
        if (printers is not null) builder.Services.AddSingleton(printers);

        var app = builder.Build();
        typst = new Typst(app.Configuration["Typst"] ?? "typst", app.Configuration["Templates"]);
        antiforgery = app.Services.GetRequiredService<IAntiforgery>();
        printers = app.Services.GetService<IPrinters>();

        // Static files are served before the no-cache middleware, so a file it answers never gets
        // that header.
        app.UseStaticFiles();
        app.Use((context, next) => {
            context.Response.Headers.CacheControl = "no-cache, no-store";
            return next(context);
        });

        // The catalogue path is only read through the lambda handed to Store, which is called to
        // fill a new database.
        catalogue = app.Configuration["Catalogue"] ?? Path.Combine(beside, "samples", "products.csv");
        store = new Store(app.Configuration["Database"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "tago", "shop.db"),
            () => Catalogue.Load(catalogue));
        // Lists are forgotten with the same 90-day life the list cookie is given, once, at
        // startup.
        store.ForgetLists(listLife);
        if (store.IsNew) {
            app.Logger.LogInformation("New database: {Count} products added from {File}", store.CountProducts(), catalogue);
        }
        else if (app.Configuration["Catalogue"] is not null) {
            app.Logger.LogWarning("{File} was not read: the database is not a new one", catalogue);
        }
        app.Logger.LogInformation("Database: {File}", store.FileName);
        // The troubles provider is only added to logging when printers exist; the report endpoint
        // reads what it kept.
        var troubles = Troubles.Beside(store.FileName);
        if (printers is not null) app.Services.GetRequiredService<ILoggerFactory>().AddProvider(troubles);

        static RazorComponentResult<T> render<T>(object parameters) where T : Microsoft.AspNetCore.Components.IComponent => new(parameters);

        /// <summary>The design in use, and the paper, both from the list, so a page always sizes its sheet the way its own print does.</summary>
        static Layout layout(ListState state) => new(Design.ShelfTalker, Paper.Find(state.Paper) ?? Paper.A4);

        /// <summary>Enough entropy to tell one new row from another.</summary>
        static string token() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(6));

        /// <summary>
        /// The printer named in the request, if there is one.
        /// </summary>
        static async Task<string?> chosenPrinter(HttpContext context) {
            // ReadFormAsync is only called on form posts; anything else means no printer was
            // named.
            if (!context.Request.HasFormContentType) return null;
            var form = await context.Request.ReadFormAsync();
            // An absent field gives an empty string, which no printer list contains, so callers
            // treat it as not chosen.
            return form["Printer"].ToString();
        }

        /// <summary>Answers a completed form with a page to read: redirect, cookies, and a line to say.</summary>
        static IResult redirect(HttpContext context, string to, string said) {
            // An empty line sets no cookie, so the next page shows nothing.
            if (said.Length > 0) {
                context.Response.Cookies.Append(SaidCookie, said, new CookieOptions {
                    HttpOnly = true,
                    SameSite = SameSiteMode.Lax,
                    IsEssential = true,
                    MaxAge = TimeSpan.FromMinutes(1),
                });
            }
            return Results.Redirect(to);
        }

        /// <summary>The line left by the last redirect, if any; its cookie is deleted so it shows once.</summary>
        static string said(HttpContext context) {
            var line = context.Request.Cookies[SaidCookie] ?? "";
            if (line.Length == 0) return "";
            // Deleting the cookie on the response is what makes the line show only once.
            context.Response.Cookies.Delete(SaidCookie);
            return line;
        }

        /// <summary>A wrong-token answer: send the reader back so they are not left on a page that says nothing.</summary>
        static IResult stale(HttpContext context, string of)
            => redirect(context, "/product?code=" + Uri.EscapeDataString(of),
                "That page was out of date, so nothing was changed. Please do it again.");

        /// <summary>The time of day, as hours and minutes.</summary>
        static string now() => DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);

        /// <summary>
        /// A line of text, HTML-encoded, for the page to show.
        /// </summary>
        static IResult note(string what) => Results.Text(WebUtility.HtmlEncode(what), "text/html");

        /// <summary>The products that match <paramref name="words"/>, or all of them by category, at most <see cref="MaxShown"/>.</summary>
        ProductList search(string? words) {
            var searched = !string.IsNullOrWhiteSpace(words);
            // Matches are materialised first, so the full count survives the cut to MaxShown; with
            // 120 matches, 50 are shown and 120 is reported.
            var found = (searched ? Catalogue.Search(store.Products(), words!) : Catalogue.ByCategory(store.Products())).ToList();
            return new ProductList(found.Take(MaxShown).ToList(), found.Count, searched);
        }

        /// <summary>The name of this browser's list, from its cookie, or a new one. The cookie is renewed each time.</summary>
        string listCookieOf(HttpContext context) {
            // The name is cached in Items, so the cookie is appended once per request however
            // often this is called.
            if (context.Items[ListCookie] is string known) return known;
            var name = context.Request.Cookies[ListCookie] ?? "";
            // 16 random bytes encode to 22 Base64url characters without padding, so anything of
            // another length or alphabet is replaced by a fresh name, which starts an empty list.
            if (name.Length != 22 || !name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
                name = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
            context.Response.Cookies.Append(ListCookie, name, new CookieOptions {
                HttpOnly = true,
                SameSite = SameSiteMode.Lax,
                IsEssential = true,
                Secure = context.Request.IsHttps,
                MaxAge = listLife,
            });
            context.Items[ListCookie] = name;
            return name;
        }

        /// <summary>The saved list of this browser, or an empty one. An unknown paper goes back to A4.</summary>
        ListState listFor(HttpContext context) {
            // A browser with no saved list starts empty, on its first page, on A4.
            var state = store.FindList(listCookieOf(context)) ?? new ListState([], 0, 1, "a4");
            // A saved paper that Paper.Find no longer knows also resets Skip and Page, since both
            // were measured on that paper.
            return Paper.Find(state.Paper) is not null ? state : state with { Skip = 0, Page = 1, Paper = Paper.A4.Key };
        }

        /// <summary>The paper the page was drawn on, from its <c>Frame</c> field, or else the saved one.</summary>
        async Task<string> drawnPaper(HttpContext context) {
            if (context.Request.HasFormContentType) {
                var form = await context.Request.ReadFormAsync();
                var frame = form["Frame"];
                // The Frame field counts only when it is posted exactly once and is not empty.
                if (frame.Count == 1 && frame[0] is { Length: > 0 } drawn) return drawn;
            }
            return listFor(context).Paper;
        }

        /// <summary>The list as the page posted it, or null if the form does not hold one.</summary>
        async Task<ListState?> formState(HttpContext context) {
            var request = context.Request;
            if (!request.HasFormContentType) return null;
            var form = await request.ReadFormAsync();
            string[] fields = ["Name", "Price", "Was", "Unit", "Copies", "Code", "Origin", "Loc", "Dept"];
            var count = form["Name"].Count;
            // All nine row fields must post the same number of values, at most MaxRows, or the
            // form is rejected; Key is checked separately.
            if (count > MaxRows || fields.Any(field => form[field].Count != count)) return null;

            var keys = form["Key"];
            string cell(string field, int row) => form[field][row] ?? "";
            var rows = Enumerable.Range(0, count).Select(row => new Row {
                Key = keys.Count != count ? "" : keys[row] ?? "",
                Name = cell("Name", row),
                Price = cell("Price", row),
                Was = cell("Was", row),
                Unit = cell("Unit", row),
                Copies = cell("Copies", row),
                Code = cell("Code", row),
                Origin = cell("Origin", row),
                Loc = cell("Loc", row),
                Dept = cell("Dept", row),
            }).ToList();
            // Skip and Page that do not parse become 0; draw later clamps the page into range.
            int.TryParse(form["Skip"], out var skip);
            int.TryParse(form["Page"], out var page);
            var posted = form["Paper"];
            var paper = posted.Count == 1 && posted[0] is { Length: > 0 } named ? named : listFor(context).Paper;
            // A paper name Paper.Find does not know makes the whole form invalid.
            if (Paper.Find(paper) is null) return null;
            // Skip and Page only hold on the paper they were drawn on: a page drawn on A4 that
            // posts another paper restarts at Skip 0, Page 1.
            return paper == await drawnPaper(context) ? new ListState(rows, skip, page, paper) : new ListState(rows, 0, 1, paper);
        }

        /// <summary>Draws one page of the list as SVG, with every row given a key.</summary>
        async Task<ListView> draw(HttpContext context, ListState state) {
            // Rows without a key get a random token here, so the remove endpoint can name them;
            // rows that have one keep it.
            state = state with { Rows = state.Rows.Select(row => row.Key.Length > 0 ? row : row with { Key = token() }).ToList() };
            var result = Tags.BuildJob(state.Rows, layout(state), state.Skip, Tags.DayMonth(DateTime.Now));
            // The page is clamped into 1..Pages: with 3 pages, Page 7 becomes 3, and with no pages
            // it becomes 1.
            var page = Math.Clamp(state.Page, 1, Math.Max(result.Pages, 1));
            var svg = "";
            var problem = "";
            // Only a job that built is rendered; a RenderException is shown as the problem, and
            // any other exception propagates.
            if (result.Ok) {
                try { svg = Encoding.UTF8.GetString(await typst.RenderAsync(result.Job, SheetFormat.Svg, page, context.RequestAborted)); }
                catch (RenderException failed) { problem = failed.Message; }
            }
            return new ListView(state.Rows, layout(state), state.Skip, page, result, svg, problem, await printView(context), false);
        }

        /// <summary>The printers to offer, and the one to show as chosen. Null without printers.</summary>
        async Task<PrintView?> printView(HttpContext context) {
            if (printers is null) return null;
            var names = printers.Names();
            var chosen = await chosenPrinter(context);
            // A posted printer is kept only when it is among the names offered; otherwise the
            // remembered one is shown.
            return new PrintView(names, chosen is not null && names.Contains(chosen) ? chosen : rememberedPrinter(names), "", false);
        }

        /// <summary>The saved printer if it is still there, or else the first one.</summary>
        string rememberedPrinter(IReadOnlyList<string> names) {
            var saved = store.Printer();
            // With no printers at all this gives an empty name.
            return names.Contains(saved) ? saved : names.FirstOrDefault("");
        }

        /// <summary>Draws the list, then saves it, and the printer if another one was chosen.</summary>
        async Task<ListView> listPage(HttpContext context, ListState state) {
            // Restart is set when the posted paper differs from the one the page was drawn on.
            var view = (await draw(context, state)) with { Restart = state.Paper != await drawnPaper(context) };
            // What is saved carries the keys draw assigned and the clamped page, so the next load
            // matches what was shown.
            store.SaveList(listCookieOf(context), state with { Rows = view.Rows.ToList(), Page = view.Page });
            // The store is written only when the chosen printer differs from the one it would
            // already pick.
            if (view.Print is { } print && print.Chosen != rememberedPrinter(print.Printers)) store.SavePrinter(print.Chosen);
            return view;
        }

        app.MapGet("/", async (HttpContext context, string? codes) => {
            var state = listFor(context);
            if (codes is not null) {
                // Codes are comma separated, capped at MaxRows, and unknown codes are dropped; the
                // new list keeps the saved paper.
                var picked = codes.Split(',').Take(MaxRows).Select(store.FindProduct).OfType<Product>();
                state = new ListState(picked.Select(product => product.ToRow()).ToList(), 0, 1, state.Paper);
            }
            // This endpoint draws the list but does not save it.
            var view = await draw(context, state);
            return render<CreateTags>(new {
                View = view,
                Products = search(null),
                Found = said(context),
                Token = antiforgery.GetAndStoreTokens(context),
            });
        });
        app.MapGet("/products", (string? q) => render<Products>(new { List = search(q) }));

        /// <summary>The print check PDF, built the first time it is wanted and then kept.</summary>
        async Task<byte[]> printCheckPdf() => printCheck ??= await typst.PrintCheckAsync();

        // A GET, so it needs no antiforgery token.
        app.MapGet("/print-check.pdf", async (HttpContext context) => {
            try {
                var bytes = await printCheckPdf();
                context.Response.Headers.ContentDisposition = "inline; filename=\"tago-print-check.pdf\"";
                return Results.Bytes(bytes, "application/pdf");
            }
            catch (RenderException problem) { return Results.Text(problem.Message, statusCode: StatusCodes.Status500InternalServerError); }
        });

        /// <summary>The page that edits <paramref name="product"/>, which was saved under the code <paramref name="of"/>.</summary>
        IResult editPage(HttpContext context, Product product, string of, IReadOnlyList<FieldError>? problems = null, int status = StatusCodes.Status200OK)
            => new RazorComponentResult<EditProduct>(new {
                Product = product,
                Of = of,
                Problems = problems ?? Array.Empty<FieldError>(),
                Categories = Catalogue.Categories(store.Products()),
                Note = said(context),
                Token = antiforgery.GetAndStoreTokens(context),
                Reports = printers is not null,
            }) { StatusCode = status };

        app.MapGet("/product", (HttpContext context, string? code) =>
            code is not null && store.FindProduct(code) is { } found
                ? editPage(context, found, found.Code)
                : editPage(context, new Product(code?.Trim() ?? "", "", Tags.Units[0].Name, "", "", "", "", "", ""), ""));

        app.MapPost("/product", async (HttpContext context) => {
            if (!context.Request.HasFormContentType) return Results.BadRequest();
            var form = await context.Request.ReadFormAsync();
            string get(string field) => form[field].ToString();

            // Of is read before the token check so a stale page can be sent back to the same
            // product.
            var of = get("Of");
            if (!await antiforgery.IsRequestValidAsync(context)) return stale(context, of);

            var product = new Product(get("Code"), get("Name"), get("Unit"), get("Price"), get("Was"),
                get("Origin"), get("Loc"), get("Dept"), get("Category")).Tidied();
            if (product.Problems() is { Count: > 0 } problems) return editPage(context, product, of, problems, StatusCodes.Status422UnprocessableEntity);
            if (!store.SaveProduct(product, of.Length > 0 ? of : null)) {
                var other = store.FindProduct(product.Code);
                // A refused save is reported as a code clash unless the product already stored
                // under that code equals the posted one.
                if (other != product) return editPage(context, product, of, [new FieldError("code", (other?.Name ?? "Another product") + " has this code already")], StatusCodes.Status422UnprocessableEntity);
            }

            var state = listFor(context);
            // The list row is looked up by the code the product was saved under, or by its new
            // code when it is new.
            var row = state.Rows.FindIndex(row => row.Code == (of.Length > 0 ? of : product.Code));
            var wanted = row < 0 && get("ToList") == "true";
            var room = state.Rows.Count < MaxRows;
            // An updated row keeps its key and copies, so its place and count on the list do not
            // change.
            if (row >= 0) state.Rows[row] = product.ToRow() with { Key = state.Rows[row].Key, Copies = state.Rows[row].Copies };
            else if (wanted && room) state.Rows.Add(product.ToRow());
            var kept = row >= 0 || wanted && room;
            // The list is saved only when a row changed or was added.
            if (kept) store.SaveList(listCookieOf(context), state);
            return redirect(context, "/", "Saved " + product.Name + "."
                + (kept ? " It is on the print list." : wanted ? " The print list is full, so it was not added." : ""));
        });

        app.MapPost("/product/remove", async (HttpContext context) => {
            if (!context.Request.HasFormContentType) return Results.BadRequest();
            var form = await context.Request.ReadFormAsync();
            var of = form["Of"].ToString();
            if (!await antiforgery.IsRequestValidAsync(context)) return stale(context, of);
            // An unknown code or a failed removal gives an empty line, so the start page shows no
            // message.
            return redirect(context, "/",
                store.FindProduct(of) is { } found && store.RemoveProduct(of) ? "Removed " + found.Name + "." : "");
        });

        // Every endpoint below checks the antiforgery token first; a stale page is told to reload.
        var list = app.MapGroup("")
            .AddEndpointFilter(async (call, next) => {
                if (await antiforgery.IsRequestValidAsync(call.HttpContext)) return await next(call);
                // The HX-Refresh header asks an htmx page to reload itself, which fetches a fresh
                // token.
                call.HttpContext.Response.Headers["HX-Refresh"] = "true";
                return Results.BadRequest("This page is out of date. Reload it and try again.");
            });

        list.MapPost("/list", async (HttpContext context, int? step) => {
            var state = await formState(context);
            if (state is null) return Results.BadRequest();
            // A changed Skip moves tags to other pages, so the view goes back to page 1.
            if (state.Skip != listFor(context).Skip) state = state with { Page = 1 };
            // Only the sign of step counts: step -5 goes back one page, and draw clamps the
            // result.
            if (step is not null) state = state with { Page = state.Page + Math.Sign(step.Value) };
            var view = await listPage(context, state);
            return render<Update>(new { View = view });
        });
        list.MapPost("/list/add", async (HttpContext context, string? code, string? q) => {
            var state = await formState(context);
            if (state is null) return Results.BadRequest();
            if (code is null && string.IsNullOrWhiteSpace(q)) return Results.BadRequest();

            // A search adds its first shown match; a code adds that exact product.
            var product = code is null ? search(q).Shown.FirstOrDefault() : store.FindProduct(code);
            if (product is null) {
                // Nothing matched the search: say so beside the box.
                return code is null
                    ? render<Said>(new { Id = "found", Class = "err", Role = "status",
                        Text = "No product matches \"" + q!.Trim() + "\".", Swap = true })
                    : Results.BadRequest();
            }
            var row = state.Rows.FindIndex(row => row.Code == product.Code);
            string? refused = null;
            // A product already on the list gets one more copy: "2" becomes "3". Copies that do
            // not parse, or a full list, refuse the add.
            if (row < 0 && state.Rows.Count >= MaxRows) refused = $"The list is full: {MaxRows} rows is the most.";
            else if (row < 0) state.Rows.Add(product.ToRow());
            else if (int.TryParse(state.Rows[row].Copies, out var copies)) state.Rows[row] = state.Rows[row] with { Copies = $"{copies + 1}" };
            else refused = product.Name + " is on the list already. Fix its copies first.";

            // The list is drawn and saved even when the add was refused.
            var view = await listPage(context, state);
            return render<Update>(new {
                View = view,
                Rows = true,
                Found = refused ?? "Added " + product.Name + ".",
                Refused = refused is not null,
            });
        });
        list.MapPost("/list/remove", async (HttpContext context, string key) => {
            var state = await formState(context);
            if (state is null) return Results.BadRequest();
            // Every row with the key is removed; an empty key removes nothing, but the list is
            // still drawn and saved.
            if (!string.IsNullOrEmpty(key)) state.Rows.RemoveAll(row => row.Key == key);
            var view = await listPage(context, state);
            return render<Update>(new { View = view, Rows = true });
        });
        list.MapPost("/list/clear", async (HttpContext context) => {
            var state = await formState(context);
            if (state is null) return Results.BadRequest();
            // Clearing keeps the paper, and Restart is set so the page starts over.
            var view = await listPage(context, new ListState([], 0, 1, state.Paper));
            return render<Update>(new { View = view with { Restart = true }, Rows = true });
        });
        list.MapPost("/sheet.pdf", async (HttpContext context) => {
            var state = await formState(context);
            if (state is null) return Results.BadRequest();
            // The PDF is built from the posted list as it stands, all pages, and the list is not
            // saved.
            var result = Tags.BuildJob(state.Rows, layout(state), state.Skip, Tags.DayMonth(DateTime.Now));
            if (!result.Ok) return Results.Text(result.Message + ". Close this tab and go back to the list.", statusCode: StatusCodes.Status422UnprocessableEntity);

            var clock = Stopwatch.StartNew();
            byte[] bytes;
            try { bytes = await typst.RenderAsync(result.Job, SheetFormat.Pdf, null, context.RequestAborted); }
            catch (RenderException problem) { return Results.Text(problem.Message, statusCode: StatusCodes.Status500InternalServerError); }

            var headers = context.Response.Headers;
            headers.ContentDisposition = "inline; filename=\"tago-tags.pdf\"";
            // These headers carry the render time, page count and tag count for the page that
            // asked.
            headers["x-render-ms"] = $"{clock.ElapsedMilliseconds}";
            headers["x-pages"] = $"{result.Pages}";
            headers["x-tags"] = $"{result.TagCount}";
            return Results.Bytes(bytes, "application/pdf");
        });
        list.MapPost("/print", async (HttpContext context, bool? check) => {
            if (printers is null) return Results.NotFound();

            // The list is saved before printing, so it is kept whether or not printing works.
            var state = await formState(context);
            if (state is null) return Results.BadRequest();
            var view = await listPage(context, state);

            var printer = await chosenPrinter(context) ?? "";
            // Print is not null here, since printers exist past the check above.
            var known = view.Print!.Printers.Contains(printer);

            // Only a printer the page offers is printed on; otherwise the user is asked to choose one.
            var said = "Choose a printer, then print again.";
            var failed = true;
            // A print check goes out whatever the list holds; a list print needs its job to build.
            if (known && check != true && !view.Result.Ok) {
                said = "Nothing was printed. " + view.Result.Message + ".";
            }
            else if (known) {
                try {
                    // The check PDF comes from the shared cache; the list is rendered in full with
                    // no page number.
                    var bytes = check == true ? await printCheckPdf() : await typst.RenderAsync(view.Result.Job, SheetFormat.Pdf, null, context.RequestAborted);
                    printers.Print(bytes, printer);
                    var what = check == true ? "the print check" : $"{view.Result.Pages} sheet{(view.Result.Pages == 1 ? "" : "s")}";
                    said = $"Sent {what} to {printer} at {now()}.";
                    failed = false;
                }
                catch (Exception problem) when (problem is RenderException or PrintException) {
                    said = problem.Message;
                    app.Logger.LogWarning(problem, "Printing on {Printer} failed", printer);
                }
            }
            // Printers is set when no offered printer was chosen.
            return render<Update>(new { View = view with { Print = view.Print with { Said = said, Failed = failed } }, Printers = !known });
        });

        // Saves a printer report in the configured folder or on the desktop, and beside the database if that fails.
        list.MapPost("/report", async () => {
            if (printers is null) return Results.NotFound();
            // ReportSeconds must parse as a positive number: "2.5" gives 2.5 seconds, while a
            // missing, bad or negative value gives 10.
            var seconds = double.TryParse(app.Configuration["ReportSeconds"], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s > 0 ? s : 10;
            // The computer is examined once, and both write attempts use that one result.
            var computer = Report.Computer(printers, TimeSpan.FromSeconds(seconds));
            // GetFolderPath gives an empty string when there is no desktop, and writeReport turns
            // that into an error so the fallback runs.
            var folder = app.Configuration["Reports"] is { Length: > 0 } named ? named
                : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The trailing separator is trimmed so a folder given as reports/ is still named
            // reports.
            var folderName = folder.Length > 0 ? Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder))) : "desktop";
            if (await writeReport(folder) is null) return note($"Saved {Report.FileName} in the {folderName} folder at {now()}.");
            // The database's folder is one this app writes to already.
            var beside = Path.GetDirectoryName(Path.GetFullPath(store.FileName))!;
            // If the fallback also fails, its error is the one shown.
            return await writeReport(beside) is { } problem
                ? note("The report could not be saved: " + problem.Message)
                : note($"The {folderName} folder would not take it, so {Report.FileName} is in {beside} (saved at {now()}).");

            // Returns the error instead of throwing, so the caller can try the next folder;
            // DirectoryNotFoundException is an IOException and is caught too.
            async Task<Exception?> writeReport(string folder) {
                try {
                    if (folder.Length == 0) throw new DirectoryNotFoundException("This computer has no desktop folder.");
                    // The report is written as UTF-8 with a byte order mark, and holds the saved
                    // printer, the computer details and the kept log lines.
                    await File.WriteAllTextAsync(Path.Combine(folder, Report.FileName), Report.Text(store.Printer(), computer, troubles.Kept()), new UTF8Encoding(true));
                    return null;
                } catch (Exception problem) when (problem is IOException or UnauthorizedAccessException) {
                    app.Logger.LogWarning(problem, "The report could not be saved in {Folder}", folder);
                    return problem;
                }
            }
        });

        // The app is returned built but not run.
        return app;
    }
}
