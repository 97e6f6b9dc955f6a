/*
 * Moves settings between any view-model object and a file through ParametriSetup, using
 * SettingsDto as the fixed list of keys and types. Saving copies same-named view-model properties
 * into a DTO, then writes each attributed property under its XmlElement name and saves the file,
 * all inside Task.Run. Loading reads each key by property type into a fresh DTO, logging and
 * skipping any key whose read throws, and then copies the result onto the view model. Each call
 * opens its own ParametriSetup for the given path.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using ImageCatalog;
using ImageCatalog_2.Models;
using Microsoft.Extensions.Logging;

namespace ImageCatalog_2.Services;

public class SettingsService : ISettingsService
{
    private readonly ParametriSetup _parametriSetup;
    private readonly ILogger<SettingsService> _logger;

    public SettingsService(ParametriSetup parametriSetup, ILogger<SettingsService> logger)
    {
        _parametriSetup = parametriSetup;
        _logger = logger;
    }


    /// <summary>
    /// The view model is read inside Task.Run, so its getters run on a worker thread.
    /// </summary>
    public Task SaveSettingsAsync(string filePath, object settings)
    {
        return Task.Run(() =>
        {
            var ps = new ParametriSetup(filePath);
            var dto = ViewModelToDto(settings);

            foreach (var prop in typeof(SettingsDto).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var attr = prop.GetCustomAttribute<System.Xml.Serialization.XmlElementAttribute>();
                if (attr == null) continue;
                string xmlName = attr.ElementName;
                object? value = prop.GetValue(dto);
                ps.AggiornaParametro(xmlName, value);
            }
            // Saving happens only after every key is updated; an exception inside the loop leaves
            // the file unsaved and faults the returned task.
            ps.SalvaParametriSetup();
        });
    }

    public async Task LoadSettingsAsync(string filePath, object settings)
    {
        var dto = await Task.Run(() =>
        {
            var ps = new ParametriSetup(filePath);
            var loadedDto = new SettingsDto();
            foreach (var prop in typeof(SettingsDto).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var attr = prop.GetCustomAttribute<System.Xml.Serialization.XmlElementAttribute>();
                if (attr == null) continue;
                string xmlName = attr.ElementName;
                try
                {
                    object? newValue = null;
                    // String and bool reads take no starting value. Int and double reads receive
                    // the DTO's current value, which is still its initializer because each key is
                    // read once.
                    if (prop.PropertyType == typeof(string))
                        newValue = ps.LeggiParametroString(xmlName);
                    else if (prop.PropertyType == typeof(bool))
                        newValue = ps.LeggiParametroBoolean(xmlName);
                    else if (prop.PropertyType.IsEnum)
                    {
                        string enumStr = ps.LeggiParametroString(xmlName);
                        try
                        {
                            // Matching ignores case and also accepts numeric text, so "filename"
                            // gives FileName and "4" gives FileNameAndTime. A null string becomes
                            // empty, which fails and falls to the int path.
                            newValue = Enum.Parse(prop.PropertyType, enumStr ?? string.Empty, true);
                        }
                        catch
                        {
                            // fallback: read int value if the text doesn't match the DTO enum
                            int intVal = ps.LeggiParametro<int>(xmlName, (int)(prop.GetValue(loadedDto) ?? 0));
                            // If this read also throws, the outer catch logs it and the property
                            // keeps its initializer.
                            newValue = Enum.ToObject(prop.PropertyType, intVal);
                        }
                    }
                    else if (prop.PropertyType == typeof(int))
                        newValue = ps.LeggiParametro<int>(xmlName, (int)(prop.GetValue(loadedDto) ?? 0));
                    else if (prop.PropertyType == typeof(double))
                        newValue = ps.LeggiParametro<double>(xmlName, (double)(prop.GetValue(loadedDto) ?? 0.0));
                    else if (prop.PropertyType == typeof(DateTime))
                    {
                        string dateStr = ps.LeggiParametroString(xmlName);
                        if (DateTime.TryParse(dateStr, out var parsedDate))
                            newValue = parsedDate;
                        else
                            newValue = (DateTime?)prop.GetValue(loadedDto) ?? DateTime.Now;
                    }
                    else
                        continue; // unsupported type skip

                    prop.SetValue(loadedDto, newValue);
                }
                catch (Exception ex)
                {
                    // Because errors are caught per property, one unreadable key is logged and the
                    // remaining keys still load.
                    _logger.LogError(ex, "Failed to read property {XmlName} -> {PropertyName}", xmlName, prop.Name);
                }
            }
            return loadedDto;
        });

        // Runs after the await, outside the Task.Run worker.
        DtoToViewModel(dto, settings);
    }

    private SettingsDto ViewModelToDto(object viewModel)
    {
        var type = viewModel.GetType();
        var dto = new SettingsDto();
        foreach (var prop in typeof(SettingsDto).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            var vmProp = type.GetProperty(prop.Name, BindingFlags.Public | BindingFlags.Instance);
            if (vmProp != null && vmProp.CanRead)
            {
                var value = vmProp.GetValue(viewModel);
                // Store raw value; don't convert DateTime to string
                prop.SetValue(dto, value);
            }
        }
        return dto;
    }

    private void DtoToViewModel(SettingsDto dto, object viewModel)
    {
        var type = viewModel.GetType();
        foreach (var dtoProp in typeof(SettingsDto).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            var vmProp = type.GetProperty(dtoProp.Name, BindingFlags.Public | BindingFlags.Instance);
            if (vmProp != null && vmProp.CanWrite)
            {
                var value = dtoProp.GetValue(dto);
                // Skip writing empty strings to avoid wiping viewmodel values to ""
                if (dtoProp.PropertyType == typeof(string) && string.IsNullOrEmpty((string?)value))
                {
                    // preserve existing vm value if we're empty
                    var existing = vmProp.GetValue(viewModel) as string;
                    // If the file returns "" for FontName while the view model holds "Arial", the
                    // value "Arial" stays. If the view model is also empty, the empty value is
                    // written.
                    if (!string.IsNullOrEmpty(existing))
                        continue; // keep the existing value
                }
                vmProp.SetValue(viewModel, value);
                // Only ApiPassword is masked; every other value is logged at debug level as it is.
                _logger.LogDebug("Set {PropertyName} = {Value}", vmProp.Name,
                    dtoProp.Name == nameof(SettingsDto.ApiPassword) ? "***" : value);
            }
        }
    }
}
