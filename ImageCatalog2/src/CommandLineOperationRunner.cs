/*
 * Runs one catalog operation from command-line flags, without opening a window. IsHeadlessRequest
 * decides from the raw arguments whether to take this path. RunAsync parses the arguments into a
 * CommandLineOptions, checks that a config file and an operation were given, loads settings from
 * that file into the DataModel taken from the service provider, applies flag overrides on top, and
 * then calls one model method. Its return value is the exit code: 0 for success or help, 130 for
 * cancellation and 1 for any other failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ImageCatalog_2;

internal static class CommandLineOperationRunner
{
    /// <summary>
    /// Any of these flags, or an inline --operation= or --config= form, marks the launch as
    /// headless. The inline --op=, --models= and other forms are parsed later but do not trigger
    /// headless mode on their own. The help flags are among them, so usage prints without a window.
    /// </summary>
    private static readonly HashSet<string> HeadlessMarkers = new(StringComparer.OrdinalIgnoreCase)
    {
        "--operation",
        "--op",
        "--config",
        "--headless",
        "--cli",
        "--help",
        "-h",
        "/?"
    };

    public static bool IsHeadlessRequest(string[] args)
    {
        // Null args return false. Matching is case-insensitive, so "--Config=a.xml" is headless,
        // while "--op=face" alone is not.
        return args is not null && args.Any(static arg =>
            HeadlessMarkers.Contains(arg) ||
            arg.StartsWith("--operation=", StringComparison.OrdinalIgnoreCase) ||
            arg.StartsWith("--config=", StringComparison.OrdinalIgnoreCase));
    }

    public static async Task<int> RunAsync(IServiceProvider services, string[] args)
    {
        var loggerFactory = services.GetRequiredService<ILoggerFactory>();
        var logger = loggerFactory.CreateLogger("CommandLine");

        try
        {
            // Parse throws ArgumentException for unknown arguments or missing values, and
            // int.Parse throws for a bad workload number. The catch blocks below turn these into
            // exit code 1.
            var options = Parse(args);
            // Help wins over every other flag and skips validation, so "--help" with no config
            // still exits 0.
            if (options.ShowHelp)
            {
                WriteUsage();
                return 0;
            }

            if (string.IsNullOrWhiteSpace(options.ConfigPath))
            {
                throw new ArgumentException("Missing required --config <path> argument.");
            }

            if (string.IsNullOrWhiteSpace(options.Operation))
            {
                throw new ArgumentException("Missing required --operation <image-processing|number-ai|face-ai|race-upload> argument.");
            }

            if (!File.Exists(options.ConfigPath))
            {
                throw new FileNotFoundException("Configuration file not found.", options.ConfigPath);
            }

            var model = services.GetRequiredService<DataModel>();
            // Overrides run after the file load so that command-line values replace those read
            // from the settings file.
            await model.LoadSettingsFromFileAsync(options.ConfigPath).ConfigureAwait(false);
            ApplyOverrides(model, options);

            using var cancellationTokenSource = new CancellationTokenSource();
            // Setting Cancel to true keeps the process running after Ctrl+C so the operation can
            // see the token and unwind. An OperationCanceledException then ends up in the 130
            // branch. Only the two AI operations receive the token.
            Console.CancelKeyPress += (_, eventArgs) =>
            {
                eventArgs.Cancel = true;
                cancellationTokenSource.Cancel();
            };

            logger.LogInformation("Running ImageCatalog operation {Operation} with config {ConfigPath}", options.Operation, options.ConfigPath);

            // Aliases are mapped to canonical names first, so "OCR" reaches the number-ai case.
            switch (NormalizeOperation(options.Operation))
            {
                case "image-processing":
                    await model.ProcessImages().ConfigureAwait(false);
                    break;
                case "number-ai":
                    await model.RunNumberAiAsync(cancellationTokenSource.Token).ConfigureAwait(false);
                    break;
                case "face-ai":
                    await model.RunFaceAiAsync(cancellationTokenSource.Token).ConfigureAwait(false);
                    break;
                case "race-upload":
                    // race-upload is recognised but throws, so it is logged as a failure and
                    // returns 1.
                    throw new NotSupportedException("race-upload is not available in headless mode yet because the upload workflow still lives in the Avalonia view layer.");
                default:
                    throw new ArgumentException($"Unknown operation: {options.Operation}");
            }

            logger.LogInformation("ImageCatalog operation {Operation} completed", options.Operation);
            return 0;
        }
        catch (OperationCanceledException)
        {
            logger.LogWarning("Command-line operation canceled.");
            // 130 follows the shell convention of 128 plus SIGINT's signal number 2.
            return 130;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Command-line operation failed.");
            return 1;
        }
    }

    /// <summary>
    /// Empty strings and null nullables mean the flag was not given, so the loaded setting is kept.
    /// A GPU flag always sets number AI. It sets face AI only when FaceGpuOptionEnabled is on or
    /// the request is CPU. For example, --gpu with FaceGpuOptionEnabled false puts number AI on the
    /// GPU and leaves face AI as loaded.
    /// </summary>
    private static void ApplyOverrides(DataModel model, CommandLineOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.ModelsPath))
        {
            model.ModelsFolderPath = options.ModelsPath;
        }

        if (!string.IsNullOrWhiteSpace(options.CsvPath))
        {
            model.CsvOutputPath = options.CsvPath;
        }

        if (options.UseGpu.HasValue)
        {
            model.UseNumberAiGpu = options.UseGpu.Value;
            if (model.FaceGpuOptionEnabled || options.UseGpu.Value == false)
            {
                model.UseFaceGpu = options.UseGpu.Value;
            }
        }

        if (options.IncludeThumbnails.HasValue)
        {
            model.IncludeNumberAiThumbnails = options.IncludeThumbnails.Value;
        }

        if (options.NumberAiWorkloadLevel.HasValue)
        {
            model.NumberAiWorkloadLevel = options.NumberAiWorkloadLevel.Value;
        }
    }

    /// <summary>
    /// Input is trimmed and lowercased, so "  Face " gives "face-ai". An unknown name passes
    /// through lowercased, and RunAsync reports it using the text as the user wrote it.
    /// </summary>
    private static string NormalizeOperation(string operation)
    {
        return operation.Trim().ToLowerInvariant() switch
        {
            "images" or "image" or "process-images" or "image-processing" => "image-processing",
            "number" or "ai" or "ocr" or "number-ai" => "number-ai",
            "face" or "face-ai" => "face-ai",
            "race" or "race-upload" => "race-upload",
            var normalized => normalized
        };
    }

    /// <summary>
    /// Flags are processed left to right, and a later flag overwrites an earlier one: "--cpu --gpu"
    /// leaves UseGpu true. The switch compares a lowercased copy, but ReadValue gets the original
    /// spelling for its error message. --cli and --headless only matter to IsHeadlessRequest, so
    /// here they are skipped.
    /// </summary>
    private static CommandLineOptions Parse(string[] args)
    {
        var options = new CommandLineOptions();

        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index];
            switch (arg.ToLowerInvariant())
            {
                case "--cli":
                case "--headless":
                    break;
                case "--help":
                case "-h":
                case "/?":
                    options.ShowHelp = true;
                    break;
                case "--operation":
                case "--op":
                    options.Operation = ReadValue(args, ref index, arg);
                    break;
                case "--config":
                    options.ConfigPath = ReadValue(args, ref index, arg);
                    break;
                case "--models":
                    options.ModelsPath = ReadValue(args, ref index, arg);
                    break;
                case "--csv":
                    options.CsvPath = ReadValue(args, ref index, arg);
                    break;
                case "--gpu":
                    options.UseGpu = true;
                    break;
                case "--cpu":
                    options.UseGpu = false;
                    break;
                case "--include-thumbnails":
                case "--include-tn":
                    options.IncludeThumbnails = true;
                    break;
                case "--no-thumbnails":
                case "--no-tn":
                    options.IncludeThumbnails = false;
                    break;
                case "--workload":
                case "--ai-workload":
                    // A non-numeric value makes int.Parse throw FormatException, which RunAsync
                    // reports as exit code 1.
                    options.NumberAiWorkloadLevel = int.Parse(ReadValue(args, ref index, arg));
                    break;
                default:
                    ApplyInlineArgument(options, arg);
                    break;
            }
        }

        return options;
    }

    /// <summary>
    /// Handles only the name=value forms. The split is at the first '=', so "--config=a=b.xml"
    /// gives the key "--config" and the value "a=b.xml". Switch flags such as "--gpu=true" are
    /// rejected as unknown. "--config=" stores an empty path, which RunAsync then reports as
    /// missing.
    /// </summary>
    private static void ApplyInlineArgument(CommandLineOptions options, string arg)
    {
        var separatorIndex = arg.IndexOf('=');
        if (separatorIndex < 0)
        {
            throw new ArgumentException($"Unknown argument: {arg}");
        }

        var key = arg[..separatorIndex].ToLowerInvariant();
        var value = arg[(separatorIndex + 1)..];
        switch (key)
        {
            case "--operation":
            case "--op":
                options.Operation = value;
                break;
            case "--config":
                options.ConfigPath = value;
                break;
            case "--models":
                options.ModelsPath = value;
                break;
            case "--csv":
                options.CsvPath = value;
                break;
            case "--workload":
            case "--ai-workload":
                options.NumberAiWorkloadLevel = int.Parse(value);
                break;
            default:
                throw new ArgumentException($"Unknown argument: {arg}");
        }
    }

    /// <summary>
    /// Advances the caller's loop index past the value it consumes. With ["--op", "face"] and index
    /// 0, it returns "face" and leaves index at 1, so the loop's increment resumes at 2. A
    /// following token that looks like a flag is still taken as the value.
    /// </summary>
    private static string ReadValue(string[] args, ref int index, string name)
    {
        if (index + 1 >= args.Length)
        {
            throw new ArgumentException($"Missing value for {name}.");
        }

        return args[++index];
    }

    private static void WriteUsage()
    {
        Console.WriteLine("Usage: ImageCatalog --config <settings.xml> --operation <image-processing|number-ai|face-ai|race-upload> [--models <folder>] [--csv <path>] [--cpu|--gpu] [--include-thumbnails|--no-thumbnails] [--workload <1-5>]");
    }

    /// <summary>
    /// Defaults of empty strings and null nullables mark options that were not supplied.
    /// ApplyOverrides and the required-argument checks depend on this.
    /// </summary>
    private sealed class CommandLineOptions
    {
        public bool ShowHelp { get; set; }
        public string Operation { get; set; } = string.Empty;
        public string ConfigPath { get; set; } = string.Empty;
        public string ModelsPath { get; set; } = string.Empty;
        public string CsvPath { get; set; } = string.Empty;
        public bool? UseGpu { get; set; }
        public bool? IncludeThumbnails { get; set; }
        public int? NumberAiWorkloadLevel { get; set; }
    }
}
