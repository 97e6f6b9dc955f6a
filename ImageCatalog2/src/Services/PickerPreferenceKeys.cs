/*
 * Holds the string keys for stored preferences: the last-used path for each file or folder picker,
 * the last settings file, and the face AI SSH and upload options.
 */
namespace ImageCatalog_2.Services;

public static class PickerPreferenceKeys
{
    /// <summary>
    /// Picker keys follow the pattern Picker.&lt;name&gt;.LastPath, one key per picker.
    /// </summary>
    public const string SourceFolder = "Picker.SourceFolder.LastPath";
    public const string DestinationFolder = "Picker.DestinationFolder.LastPath";
    public const string LogoFile = "Picker.LogoFile.LastPath";
    public const string ModelsFolder = "Picker.ModelsFolder.LastPath";
    public const string CsvOutput = "Picker.CsvOutput.LastPath";
    public const string SettingsFile = "Picker.SettingsFile.LastPath";
    /// <summary>
    /// This key uses a Settings prefix instead of the picker pattern, so it is stored separately
    /// from SettingsFile.
    /// </summary>
    public const string LastSettingsFile = "Settings.LastFilePath";
    public const string FaceExecutableFolder = "Picker.FaceExecutableFolder.LastPath";
    public const string FaceOutputFolder = "Picker.FaceOutputFolder.LastPath";
    public const string FaceMatcherExecutable = "Picker.FaceMatcherExecutable.LastPath";
    public const string FaceMatcherImage = "Picker.FaceMatcherImage.LastPath";
    public const string FaceMatcherEncodings = "Picker.FaceMatcherEncodings.LastPath";
    public const string FaceMatcherOutput = "Picker.FaceMatcherOutput.LastPath";
    public const string FaceMatcherLog = "Picker.FaceMatcherLog.LastPath";
    /// <summary>
    /// Keys from here on use a FaceAI prefix and hold connection and upload values rather than
    /// picker paths.
    /// </summary>
    public const string FaceSshUsername = "FaceAI.Ssh.Username";
    public const string FaceSshPassword = "FaceAI.Ssh.Password";
    public const string FaceSshAddress = "FaceAI.Ssh.Address";
    public const string FaceSshPort = "FaceAI.Ssh.Port";
    public const string FaceSshPathA = "FaceAI.Ssh.PathA";
    public const string FaceSshPathB = "FaceAI.Ssh.PathB";
    public const string FaceUploadDryRun = "FaceAI.Upload.DryRun";
}
