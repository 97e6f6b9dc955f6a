/*
 * Runs two user-triggered flows against a remote race API from an Avalonia tab. Creating a race
 * checks the form, logs in, saves a race with a cleaned description, reads the new race id out of
 * the returned HTML into the model's ApiRaceId, and asks the server to create photo points.
 * Uploading reads that id back, logs in, sends every supported image under the local destination
 * folder to a remote folder that mirrors its subfolders, then creates points, polls the race
 * detail until point ids appear and indexes each one. Both handlers disable both buttons while
 * they run and re-enable them in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Catalog.Communication.Models;
using Catalog.Communication.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ImageCatalog_2.ViewModels;

namespace ImageCatalog_2.AvaloniaViews;

public partial class RaceUploadTabView : UserControl
{
    /// <summary>
    /// Resolved once per view instance; falls back to NullLogger so the handlers can log without
    /// null checks.
    /// </summary>
    private readonly ILogger<RaceUploadTabView> _logger;

    public RaceUploadTabView()
    {
        InitializeComponent();

        // Runs after InitializeComponent; when no logger is registered in the provider, the
        // NullLogger instance silently discards every message.
        _logger = Program.ServiceProvider
            .GetService(typeof(ILogger<RaceUploadTabView>)) as ILogger<RaceUploadTabView>
            ?? NullLogger<RaceUploadTabView>.Instance;
    }

    /// <summary>
    /// Crea un client di comunicazione via DI.
    /// </summary>
    private static IRaceUploadCommunicationClient CreateClient()
        => Program.ServiceProvider.GetService(typeof(IRaceUploadCommunicationClient)) as IRaceUploadCommunicationClient
            ?? throw new InvalidOperationException("IRaceUploadCommunicationClient non disponibile.");

    /// <summary>
    /// Crea la gara via API: login admin, salvataggio gara e creazione punti foto.
    /// </summary>
    private async void CreateRace_Click(object? sender, RoutedEventArgs e)
    {
        // Controls are looked up by name on every click; if any one is missing the handler returns
        // without touching the UI.
        var outputBox = this.FindControl<TextBox>("ApiOutputTextBox");
        var statusBlock = this.FindControl<TextBlock>("ApiStatusTextBlock");
        var createButton = this.FindControl<Button>("ApiCreateRaceButton");
        var uploadButton = this.FindControl<Button>("ApiUploadButton");

        if (outputBox is null || statusBlock is null || createButton is null || uploadButton is null)
        {
            return;
        }

        if (DataContext is not DataModel model)
        {
            statusBlock.Text = "DataContext non valido.";
            return;
        }

        // Login and description are trimmed but the password is passed exactly as typed.
        var login = model.ApiLogin?.Trim() ?? string.Empty;
        var password = model.ApiPassword ?? string.Empty;
        var description = model.ApiRaceDescription?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(description))
        {
            statusBlock.Text = "Inserisci login, password e descrizione gara.";
            return;
        }

        // The race type must parse as a positive long: " 3 " gives 3, while "0", "-1" or "abc"
        // stop here.
        if (!long.TryParse(model.ApiRaceTypeId?.Trim(), out var tipoGaraId) || tipoGaraId <= 0)
        {
            statusBlock.Text = "Tipo gara non valido.";
            return;
        }

        // Both buttons are disabled so neither flow can start while this one is running; finally
        // re-enables them whatever happens.
        createButton.IsEnabled = false;
        uploadButton.IsEnabled = false;
        statusBlock.Text = "Creazione gara in corso...";
        outputBox.Text = string.Empty;

        try
        {
            var startDate = DateOnly.FromDateTime(model.ApiRaceStartDate.Date);
            // When the model's end date holds the default DateTime value, the start date is used,
            // so a single-day race gets equal bounds.
            var endDate = DateOnly.FromDateTime((model.ApiRaceEndDate == default ? model.ApiRaceStartDate : model.ApiRaceEndDate).Date);

            var sanitizedDescription = SanitizeRaceDescription(description);

            // Uses its own short-lived client; the login response is kept only so its status code
            // can appear in the summary.
            var loginResponse = await LoginAsync(login, password);

            RawEndpointResponse saveResponse;
            long raceId;

            using (var client = CreateClient())
            {
                // The race id is sent as 0 and the real id is read back from the response body
                // below.
                saveResponse = await client.SaveRaceAsync(new RaceSaveRequest
                {
                    IdGara = 0,
                    Description = sanitizedDescription,
                    StartDate = startDate,
                    EndDate = endDate,
                    TipoGaraId = tipoGaraId,
                    EventoInLinea = model.ApiEventoInLineaIndex,
                    TipoIndicizzazione = model.ApiTipoIndexValue,
                    FreeEvent = model.ApiFreeEventIndex,
                    PathBase = model.ApiPathBase?.Trim(),
                    Localita = model.ApiLocalita?.Trim()
                }, CancellationToken.None).ConfigureAwait(true);

                // ExtractRaceId returns 0 when neither pattern matches, so an unreadable response
                // becomes an exception handled by the catch block.
                raceId = ExtractRaceId(saveResponse.Body);
                if (raceId <= 0)
                {
                    throw new InvalidOperationException("Impossibile ricavare id_gara dalla risposta di salvataggio.");
                }

                // Stored as text so the upload flow can parse it back; it is written before the
                // points call, so a later failure still leaves the id in the form.
                model.ApiRaceId = raceId.ToString();

                // ConfigureAwait(true) keeps the continuation on the UI thread, which the control
                // updates below depend on.
                var createPointsResponse = await client.CreateRacePointsAsync(raceId, CancellationToken.None).ConfigureAwait(true);

                var summary = new StringBuilder();
                // Prints both the numeric code and its enum name, e.g. "200 OK".
                summary.AppendLine($"Login HTTP: {(int)loginResponse.StatusCode} {loginResponse.StatusCode}");
                summary.AppendLine($"Save Gara HTTP: {(int)saveResponse.StatusCode} {saveResponse.StatusCode}");
                summary.AppendLine($"Crea Punti HTTP: {(int)createPointsResponse.StatusCode} {createPointsResponse.StatusCode}");
                summary.AppendLine($"id_gara: {raceId}");
                summary.AppendLine();
                summary.AppendLine("Gara creata e avvio creazione punti richiesto.");
                outputBox.Text = summary.ToString();
                statusBlock.Text = "Gara creata.";
            }
        }
        catch (Exception ex)
        {
            // Catches failures from validation-free steps too, including login and id extraction,
            // and shows the full exception text to the user.
            _logger.LogError(ex, "Race creation failed in Avalonia tab.");
            outputBox.Text = ex.ToString();
            statusBlock.Text = "Errore durante la creazione gara.";
        }
        finally
        {
            createButton.IsEnabled = true;
            uploadButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Upload foto processate + creazione punti + indicizzazione.
    /// </summary>
    private async void UploadProcessed_Click(object? sender, RoutedEventArgs e)
    {
        var outputBox = this.FindControl<TextBox>("ApiOutputTextBox");
        var statusBlock = this.FindControl<TextBlock>("ApiStatusTextBlock");
        var createButton = this.FindControl<Button>("ApiCreateRaceButton");
        var uploadButton = this.FindControl<Button>("ApiUploadButton");

        if (outputBox is null || statusBlock is null || createButton is null || uploadButton is null)
        {
            return;
        }

        if (DataContext is not DataModel model)
        {
            statusBlock.Text = "DataContext non valido.";
            return;
        }

        var login = model.ApiLogin?.Trim() ?? string.Empty;
        var password = model.ApiPassword ?? string.Empty;
        var racePathBase = model.ApiPathBase?.Trim() ?? string.Empty;
        var remoteProcessedBase = model.ApiRemoteProcessedBasePath?.Trim() ?? string.Empty;

        // The id normally comes from a previous CreateRace_Click, but any positive number typed
        // into the field is accepted.
        if (!long.TryParse(model.ApiRaceId?.Trim(), out var raceId) || raceId <= 0)
        {
            statusBlock.Text = "id_gara non valido.";
            return;
        }

        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
        {
            statusBlock.Text = "Inserisci login e password.";
            return;
        }

        if (string.IsNullOrWhiteSpace(model.DestinationPath) || !Directory.Exists(model.DestinationPath))
        {
            statusBlock.Text = "Cartella destinazione locale non valida.";
            return;
        }

        // The remote base is required, while the race path base may be empty because
        // CombineRemotePath drops empty parts.
        if (string.IsNullOrWhiteSpace(remoteProcessedBase))
        {
            statusBlock.Text = "Inserisci il path base remoto per le foto processate.";
            return;
        }

        createButton.IsEnabled = false;
        uploadButton.IsEnabled = false;
        statusBlock.Text = "Upload foto processate in corso...";

        try
        {
            await LoginAsync(login, password);

            // Recursive search filtered by extension; the list is materialized so its count is
            // known for the progress text.
            var files = Directory
                .EnumerateFiles(model.DestinationPath, "*.*", SearchOption.AllDirectories)
                .Where(IsSupportedImage)
                .ToList();

            if (files.Count == 0)
            {
                statusBlock.Text = "Nessuna immagine trovata in destinazione.";
                outputBox.Text = "Nessun file processato da inviare.";
                // Returning inside try still runs finally, so the buttons are re-enabled.
                return;
            }

            var uploaded = 0;
            var sb = new StringBuilder();
            sb.AppendLine($"File da inviare: {files.Count}");

            using (var client = CreateClient())
            {
                foreach (var file in files)
                {
                    // For a file at Dest\a\b.jpg the relative path is "a\b.jpg" and the directory
                    // "a"; a file directly in Dest gives an empty string.
                    var relativeDir = Path.GetDirectoryName(Path.GetRelativePath(model.DestinationPath, file)) ?? string.Empty;
                    var destinationPath = CombineRemotePath(remoteProcessedBase, racePathBase, relativeDir);

                    // The stream is disposed at the end of each iteration, so only one local file
                    // is open at a time.
                    await using var stream = File.OpenRead(file);
                    await client.UploadFileToReceiverAsync(new ReceiveFileUploadRequest
                    {
                        FileName = Path.GetFileName(file),
                        FileStream = stream,
                        DestinationPath = destinationPath,
                        OverwriteRemoteFile = true
                    }, CancellationToken.None).ConfigureAwait(true);

                    uploaded++;
                    // Progress is refreshed every 20 files and on the last one: with 45 files the
                    // status shows 20/45, 40/45 and 45/45.
                    if (uploaded % 20 == 0 || uploaded == files.Count)
                    {
                        statusBlock.Text = $"Upload foto: {uploaded}/{files.Count}";
                    }
                }

                sb.AppendLine($"Upload completato: {uploaded}/{files.Count}");

                statusBlock.Text = "Creazione punti foto e indicizzazione in corso...";
                // Point creation is requested only after every file has been sent.
                await client.CreateRacePointsAsync(raceId, CancellationToken.None).ConfigureAwait(true);

                // Points may not be listed immediately, so the detail page is polled; an empty
                // result simply indexes nothing.
                var pointIds = await LoadPointIdsWithRetryAsync(raceId, CancellationToken.None).ConfigureAwait(true);
                foreach (var pointId in pointIds)
                {
                    await client.IndexRacePointAsync(pointId, CancellationToken.None).ConfigureAwait(true);
                }

                sb.AppendLine($"Punti foto indicizzati: {pointIds.Count}");
                outputBox.Text = sb.ToString();
            }
            // Set after the client's using block has ended, once every call has succeeded.
            statusBlock.Text = "Upload e indicizzazione completati.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Upload flow failed in Avalonia tab.");
            outputBox.Text = ex.ToString();
            statusBlock.Text = "Errore durante upload/indicizzazione.";
        }
        finally
        {
            createButton.IsEnabled = true;
            uploadButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Esegue login admin via API.
    /// </summary>
    private async Task<RawEndpointResponse> LoginAsync(string login, string password)
    {
        // Each login disposes its own client when the call returns.
        using var client = CreateClient();

        return await client.LoginAdminAsync(new AdminLoginRequest
        {
            Login = login,
            Password = password,
            Command = "check"
        }, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks for the race detail up to 10 times, waiting 2 seconds after each attempt without point
    /// ids, including the tenth, so an empty result costs about 20 seconds of waiting plus the
    /// request time.
    /// </summary>
    private async Task<List<long>> LoadPointIdsWithRetryAsync(long raceId, CancellationToken cancellationToken)
    {
        using var client = CreateClient();

        for (var attempt = 1; attempt <= 10; attempt++)
        {
            var detail = await client.GetRaceDetailAsync(raceId, cancellationToken).ConfigureAwait(false);
            var ids = ExtractPointIds(detail.Body);
            if (ids.Count > 0)
            {
                return ids;
            }

            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
        }

        // An empty list, not an exception, signals that no point ids ever appeared.
        return [];
    }

    /// <summary>
    /// Estrae gli id dei punti foto dalle chiamate indexFoto(id) presenti nel markup.
    /// </summary>
    private static List<long> ExtractPointIds(string html)
    {
        // Captures the digits in every indexFoto(N) call; digits too large for a long parse to 0
        // and are dropped, and Distinct keeps first-seen order, so "indexFoto(5) indexFoto(7)
        // indexFoto(5)" gives [5, 7].
        return Regex.Matches(
                html ?? string.Empty,
                @"indexFoto\((\d+)\)",
                RegexOptions.IgnoreCase)
            .Select(m => long.TryParse(m.Groups[1].Value, out var value) ? value : 0)
            .Where(v => v > 0)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Sanifica la descrizione gara per evitare caratteri non consentiti nell'API.
    /// </summary>
    private static string SanitizeRaceDescription(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Every character other than ASCII letters, digits, space, underscore and hyphen becomes a
        // space, then runs of whitespace collapse: "Gran Fondo: Città!" becomes "Gran Fondo Citt".
        // Input made only of removed characters yields an empty string.
        var cleaned = Regex.Replace(value, @"[^A-Za-z0-9 _-]", " ");
        return Regex.Replace(cleaned, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Combina path base API, path gara e sottocartella relativa in formato remoto con slash finale.
    /// </summary>
    private static string CombineRemotePath(string remoteBase, string racePathBase, string relativeDir)
    {
        // Whitespace-only parts are skipped, backslashes become slashes and outer slashes are
        // trimmed: "/foto/", "gara1" and "a\b" give "foto/gara1/a/b/", with no leading slash.
        var normalized = string.Join(
            '/',
            new[] { remoteBase, racePathBase, relativeDir }
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Replace('\\', '/').Trim('/')));

        // When all parts are empty the result is the root "/".
        return string.IsNullOrWhiteSpace(normalized) ? "/" : normalized + "/";
    }

    /// <summary>
    /// Verifica se un file e immagine supportata dal flusso di upload.
    /// </summary>
    private static bool IsSupportedImage(string filePath)
    {
        // A path with no extension is rejected before the comparisons.
        var ext = Path.GetExtension(filePath);
        if (string.IsNullOrWhiteSpace(ext))
        {
            return false;
        }

        // Extensions are compared case-insensitively, so ".JPG" and ".jpg" both pass.
        return ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".bmp", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".gif", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Estrae l'id gara dalla risposta HTML del salvataggio gara.
    /// </summary>
    private static long ExtractRaceId(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return 0;
        }

        // Needs id="id_gara" to come before value="N" inside the same tag, since [^>]* cannot
        // cross a closing angle bracket.
        var hiddenMatch = Regex.Match(
            html,
            "id=\\\"id_gara\\\"[^>]*value=\\\"(?<id>\\d+)\\\"",
            RegexOptions.IgnoreCase);

        if (hiddenMatch.Success && long.TryParse(hiddenMatch.Groups["id"].Value, out var hiddenId))
        {
            return hiddenId;
        }

        // Used when the hidden field is absent or its number does not fit in a long; it reads the
        // id from text of the form "Descrizione (id: N)".
        var fallbackMatch = Regex.Match(
            html,
            @"Descrizione \(id: (?<id>\d+)\)",
            RegexOptions.IgnoreCase);

        return fallbackMatch.Success && long.TryParse(fallbackMatch.Groups["id"].Value, out var fallbackId)
            ? fallbackId
            : 0;
    }
}
