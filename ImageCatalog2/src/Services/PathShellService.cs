/*
 * Shows a path in Windows Explorer: a file is opened with it selected, a folder is opened,
 * otherwise the existing parent folder is opened; every failure is ignored.
 */
using System.Diagnostics;
using System.IO;

namespace ImageCatalog_2.Services;

public static class PathShellService
{
	public static void OpenInExplorer(string? path)
	{
		if (string.IsNullOrWhiteSpace(path))
		{
			return;
		}

		// Strips spaces and surrounding quotes so a pasted quoted path passes the existence
		// checks.
		var cleanPath = path.Trim().Trim('"');
		try
		{
			if (File.Exists(cleanPath))
			{
				// Re-quoted inside /select so paths with spaces stay one argument.
				Process.Start("explorer.exe", $"/select,\"{cleanPath}\"");
				return;
			}

			if (Directory.Exists(cleanPath))
			{
				Process.Start(new ProcessStartInfo
				{
					FileName = cleanPath,
					UseShellExecute = true
				});
				return;
			}

			var parentDirectory = Path.GetDirectoryName(cleanPath);
			if (!string.IsNullOrWhiteSpace(parentDirectory) && Directory.Exists(parentDirectory))
			{
				Process.Start(new ProcessStartInfo
				{
					FileName = parentDirectory,
					UseShellExecute = true
				});
			}
		}
		catch
		{
			// Best effort: shell integration is non-critical for app operation.
		}
	}
}
