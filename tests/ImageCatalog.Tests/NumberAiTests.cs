using ImageCatalog_2;
using ImageCatalog_2.Models;
using ImageCatalog_2.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ImageCatalog.Tests;

public class NumberAiTests
{
    private readonly string _root = Directory.CreateTempSubdirectory("number-ai").FullName;

    [Fact]
    public void Csv_QuotesAMultiNumberResult_AndSkipsBlankOnes()
    {
        var csv = Path.Combine(_root, "out", "numbers.csv");
        AiExtractionService.WriteCsvOutput(csv,
        [
            new AiResultItem { Path = "/gara/sub/IMG_1.jpg", Text = "123,45" },
            new AiResultItem { Path = "/gara/IMG_2.jpg", Text = " " },
            new AiResultItem { Path = "/gara/IMG_3.jpg", Text = "7" },
        ]);

        Assert.Equal("filename,text\rIMG_1.jpg,\"123,45\"\rIMG_3.jpg,7\r", File.ReadAllText(csv));
    }

    [Fact]
    public async Task OverwriteConfirmation_No_StopsTheRunAndKeepsTheCsv()
    {
        var model = TestApp.Services.GetRequiredService<DataModel>();
        model.DestinationPath = _root;
        var csv = Path.Combine(_root, "numbers.csv");
        File.WriteAllText(csv, "old");
        model.CsvOutputPath = csv;
        string? asked = null;
        model.ConfirmAiCsvOverwriteAsync = (_, message) => { asked = message; return Task.FromResult(false); };

        model.StartAiCommand.Execute(null);
        for (var i = 0; i < 100 && !model.StartAiCommand.CanExecute(null); i++)
            await Task.Delay(50);

        Assert.Contains(csv, asked);
        Assert.Equal("OCR annullato.", model.NumberAiStatsSummary);
        Assert.Equal("old", File.ReadAllText(csv));
    }

    [Fact]
    public void CsvName_FollowsTheDestinationFolder()
    {
        var model = TestApp.Services.GetRequiredService<DataModel>();
        model.CsvOutputPath = Path.Combine(_root, "old.csv");
        model.DestinationPath = Path.Combine("/data", "Gara 10K") + Path.DirectorySeparatorChar;
        Assert.Equal(Path.Combine(_root, "Gara 10K.csv"), model.CsvOutputPath);
    }
}
