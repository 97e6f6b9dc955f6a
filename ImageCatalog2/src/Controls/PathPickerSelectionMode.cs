/*
 * Lists the three kinds of path a picker can be asked for.
 */
namespace ImageCatalog_2.Controls;

public enum PathPickerSelectionMode
{
    Folder,
    OpenFile,
    SaveFile,
}
