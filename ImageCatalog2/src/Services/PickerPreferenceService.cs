/*
 * Stores picker start folders and other values in ParametriSetup under caller-chosen keys. Path
 * helpers resolve a stored value, or a fallback path, to an existing directory and turn it into an
 * Avalonia IStorageFolder. Every write goes through AggiornaParametro and is saved at once with
 * SalvaParametriSetup. Cleaned variants trim spaces and quotes, while raw variants keep values as
 * given.
 */
using Avalonia.Platform.Storage;
using System.IO;

namespace ImageCatalog_2.Services;

public sealed class PickerPreferenceService
{
	private readonly ImageCatalog.ParametriSetup _userPreferences;

	public PickerPreferenceService(ImageCatalog.ParametriSetup userPreferences)
	{
		_userPreferences = userPreferences;
	}

	/// <summary>
	/// The stored preference wins over currentPath; returns null when neither resolves or the
	/// provider throws, for example on a path Uri cannot parse.
	/// </summary>
	public async Task<IStorageFolder?> TryGetStartFolderAsync(IStorageProvider storageProvider, string preferenceKey, string? currentPath = null)
	{
		var startDirectory = GetPreferredStartDirectory(preferenceKey, currentPath);
		if (string.IsNullOrWhiteSpace(startDirectory))
		{
			return null;
		}

		try
		{
			return await storageProvider.TryGetFolderFromPathAsync(new Uri(startDirectory)).ConfigureAwait(true);
		}
		catch
		{
			return null;
		}
	}

	public void RememberPath(string preferenceKey, string? selectedPath)
	{
		// Remembers the folder rather than the picked file: choosing an existing C:\pics\a.jpg
		// stores C:\pics.
		var directory = TryGetExistingDirectory(selectedPath);
		if (string.IsNullOrWhiteSpace(directory))
		{
			return;
		}

		_userPreferences.AggiornaParametro(preferenceKey, directory);
		_userPreferences.SalvaParametriSetup();
	}

	public string? GetRememberedValue(string preferenceKey)
	{
		var value = _userPreferences.LeggiParametroString(preferenceKey);
		// A blank stored value reads as null.
		return string.IsNullOrWhiteSpace(value) ? null : value.Trim().Trim('"');
	}

	public string? GetRememberedRawValue(string preferenceKey)
	{
		// A missing key gives null, while a key stored as an empty string gives that empty string.
		return _userPreferences.ParametroExists(preferenceKey)
			? _userPreferences.LeggiParametroString(preferenceKey)
			: null;
	}

	public void RememberValue(string preferenceKey, string? value)
	{
		// Blank input is ignored, leaving any earlier value in place.
		if (string.IsNullOrWhiteSpace(value))
		{
			return;
		}

		_userPreferences.AggiornaParametro(preferenceKey, value.Trim().Trim('"'));
		_userPreferences.SalvaParametriSetup();
	}

	public void RememberRawValue(string preferenceKey, string? value)
	{
		// Null is stored as an empty string, unlike RememberValue, which skips it.
		_userPreferences.AggiornaParametro(preferenceKey, value ?? string.Empty);
		_userPreferences.SalvaParametriSetup();
	}

	public void ForgetValue(string preferenceKey)
	{
		// Saves only when a key was actually removed.
		if (_userPreferences.RimuoviParametro(preferenceKey))
		{
			_userPreferences.SalvaParametriSetup();
		}
	}

	private string? GetPreferredStartDirectory(string preferenceKey, string? currentPath)
	{
		return TryGetExistingDirectory(_userPreferences.LeggiParametroString(preferenceKey))
			?? TryGetExistingDirectory(currentPath);
	}

	/// <summary>
	/// Checks in order for an existing folder, then an existing file's folder, then the existing
	/// parent of a missing path; otherwise null.
	/// </summary>
	private static string? TryGetExistingDirectory(string? path)
	{
		if (string.IsNullOrWhiteSpace(path))
		{
			return null;
		}

		var cleanPath = path.Trim().Trim('"');
		if (Directory.Exists(cleanPath))
		{
			return cleanPath;
		}

		if (File.Exists(cleanPath))
		{
			return Path.GetDirectoryName(cleanPath);
		}

		var parent = Path.GetDirectoryName(cleanPath);
		return string.IsNullOrWhiteSpace(parent) || !Directory.Exists(parent)
			? null
			: parent;
	}
}
