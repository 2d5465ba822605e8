/*
 * Tests three things: conversion on a machine with no engine installed, the tables that say which
 * engine opens which source kind and produces which target, and the saved converter path setting.
 * Each test runs in its own temp directory.
 */
using UnZipTool.Core.Exceptions;
using UnZipTool.Core.Models;
using UnZipTool.Core.Services;

namespace UnZipTool.Core.Tests;

public sealed class DocumentConversionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("uzt-convert-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task WithoutAnEngineConversionExplainsHowToGetOne()
    {
        var source = Path.Combine(_dir, "report.docx");
        // The content is deliberately not a real document; the failure expected here is the
        // missing engine.
        File.WriteAllText(source, "not really a document");
        var converter = new DocumentConverter();

        // This test expects a machine without LibreOffice or Microsoft Office, since the error
        // must contain both absence messages.
        Assert.False(converter.IsAvailable);
        Assert.Empty(DocumentTargets.AvailableFor(converter, source));
        var error = await Assert.ThrowsAsync<ArchiveServiceException>(() =>
            converter.ConvertAsync(new ConvertOptions(source, Path.Combine(_dir, "report.pdf"))));
        Assert.Contains("未检测到 LibreOffice", error.Message);
        Assert.Contains("未检测到 Microsoft Office", error.Message);
        // A refused conversion must not leave an output file behind.
        Assert.False(File.Exists(Path.Combine(_dir, "report.pdf")));
    }

    [Fact]
    public void EachEngineOpensAndProducesOnlyItsOwnFormats()
    {
        // Detection ignores case: "a.MD" maps to Text through the case-insensitive extension
        // table.
        Assert.Equal(DocumentKind.Text, DocumentKinds.Detect("a.MD"));
        Assert.Equal(DocumentKind.Spreadsheet, DocumentKinds.Detect("a.csv"));
        Assert.Equal(DocumentKind.Presentation, DocumentKinds.Detect("a.odp"));
        Assert.Equal(DocumentKind.Image, DocumentKinds.Detect("a.webp"));
        Assert.Equal(DocumentKind.Pdf, DocumentKinds.Detect("a.pdf"));
        Assert.Equal(DocumentKind.Unknown, DocumentKinds.Detect("a.exe"));

        // LibreOffice opens ODF, Markdown and images; Office only its own files.
        Assert.True(DocumentKinds.CanConvert(ConverterEngine.LibreOffice, "a.odt"));
        Assert.True(DocumentKinds.CanConvert(ConverterEngine.LibreOffice, "a.png"));
        Assert.True(DocumentKinds.CanConvert(ConverterEngine.MicrosoftOffice, "a.XLSX"));
        Assert.False(DocumentKinds.CanConvert(ConverterEngine.MicrosoftOffice, "a.odt"));
        Assert.False(DocumentKinds.CanConvert(ConverterEngine.MicrosoftOffice, "a.md"));
        // None opens nothing, whatever the extension.
        Assert.False(DocumentKinds.CanConvert(ConverterEngine.None, "a.docx"));

        // Only Office reaches the legacy binary formats and XML.
        foreach (var (kind, target) in new[]
                 {
                     (DocumentKind.Text, DocumentTargetFormat.Doc), (DocumentKind.Spreadsheet, DocumentTargetFormat.Xls),
                     (DocumentKind.Presentation, DocumentTargetFormat.Ppt), (DocumentKind.Text, DocumentTargetFormat.Xml),
                 })
        {
            Assert.True(DocumentTargets.CanConvert(ConverterEngine.MicrosoftOffice, kind, target));
            Assert.False(DocumentTargets.CanConvert(ConverterEngine.LibreOffice, kind, target));
        }

        // Image to PDF is a route for LibreOffice only.
        Assert.True(DocumentTargets.CanConvert(ConverterEngine.LibreOffice, DocumentKind.Image, DocumentTargetFormat.Pdf));
        Assert.False(DocumentTargets.CanConvert(ConverterEngine.MicrosoftOffice, DocumentKind.Image, DocumentTargetFormat.Pdf));
        // LibreOffice is not expected to offer PPTX from a presentation source.
        Assert.False(DocumentTargets.CanConvert(ConverterEngine.LibreOffice, DocumentKind.Presentation, DocumentTargetFormat.Pptx));
        // PDF and unknown sources convert to nothing on either engine.
        foreach (var kind in new[] { DocumentKind.Pdf, DocumentKind.Unknown })
        {
            Assert.False(DocumentTargets.CanConvert(ConverterEngine.LibreOffice, kind, DocumentTargetFormat.Txt));
            Assert.False(DocumentTargets.CanConvert(ConverterEngine.MicrosoftOffice, kind, DocumentTargetFormat.Txt));
        }

        // FromExtension accepts an extension with or without the dot and in any case, and it
        // returns null for a non-document format such as PNG.
        Assert.Equal(DocumentTargetFormat.Docx, DocumentTargets.FromExtension(".DOCX"));
        Assert.Equal(DocumentTargetFormat.Csv, DocumentTargets.FromExtension("csv"));
        Assert.Null(DocumentTargets.FromExtension(".png"));
    }

    [Fact]
    public void SettingsKeepOnlyAPathThatStillExists()
    {
        var settings = Path.Combine(_dir, "converter.json");
        var soffice = Path.Combine(_dir, "soffice.exe");
        File.WriteAllText(soffice, string.Empty);

        // Save followed by Load round-trips a path only while that file still exists.
        ConverterSettings.Save(soffice, settings);
        Assert.Equal(soffice, ConverterSettings.Load(settings));

        File.Delete(soffice);
        Assert.Null(ConverterSettings.Load(settings));

        // A whitespace path and unreadable JSON both load as null instead of throwing.
        ConverterSettings.Save("   ", settings);
        Assert.Null(ConverterSettings.Load(settings));

        File.WriteAllText(settings, "{ not json");
        Assert.Null(ConverterSettings.Load(settings));
        // ConfiguredPath is still null after these saves to an explicit file path, so they do not
        // set it.
        Assert.Null(LibreOfficeConverterEngine.ConfiguredPath);
    }
}
