/*
 * Tests the HTML email editor on its own, and the import of a Word document into it through the
 * main form. Docx builds each Word file on the fly in a temporary folder, optionally with one
 * large picture. Import calls the form's private ImportWord while a UI timer answers its file
 * dialog and message boxes and collects the message texts. Every test runs inside Ui.Run, so the
 * editor and the form live on the shared UI thread. The form tests use the server fixture's
 * settings.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Reflection;
using MiteRa.Desktop;
using A = DocumentFormat.OpenXml.Drawing;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;
using Wp = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using Control = System.Windows.Forms.Control;

namespace MiteRa.Tests;

// The email editor, and a Word document imported as the email body.
[Collection("server")]
public class EditorTests(ServerFixture server)
{
    [Fact]
    public Task EditorSetsGetsInsertsAndTellsEmpty() => Ui.Run(async () =>
    {
        // StartAsync is awaited before any other call on the editor, and a freshly started editor
        // reports itself empty.
        var editor = new HtmlEditor();
        await editor.StartAsync();
        Assert.True(await editor.IsEmptyAsync());
        await editor.SetHtmlAsync("<p>Καλημέρα <strong>σας</strong></p>");
        Assert.Equal("<p>Καλημέρα <strong>σας</strong></p>", await editor.GetHtmlAsync());
        await editor.InsertTextAsync("{Όνομα} <b>");
        // Inserted text is escaped rather than parsed as markup, so the angle brackets come back
        // as entities while the braces and Greek letters stay as typed.
        Assert.Contains("{Όνομα} &lt;b&gt;", await editor.GetHtmlAsync());
        Assert.False(await editor.IsEmptyAsync());
        // Setting an empty string brings the empty state back, even after inserted text.
        await editor.SetHtmlAsync("");
        Assert.True(await editor.IsEmptyAsync());
    });

    [Fact]
    public Task WordDocumentBecomesTheEmailBody() => Ui.Run(async () =>
    {
        var form = new MainForm(server.Settings);
        await Ui.CallAsync(form, "ShowChannel");
        // The file name without its extension becomes the subject, and the info label quotes the
        // name with the extension.
        var file = Docx("Προσφορά Μαΐου", 0,
            new Paragraph(new Run(new Text("Μόνο ")), new Run(new RunProperties(new Bold()), new Text("σήμερα"))),
            new Table(new TableRow(new TableCell(new Paragraph(new Run(new Text("Κήπος")))))));
        // An empty list means that no message box appeared during this import.
        Assert.Empty(await Import(form, file));
        var html = await Ui.Get<HtmlEditor>(form, "_editor").GetHtmlAsync();
        Assert.Contains("<p>Μόνο <strong>σήμερα</strong></p>", html);
        // The (?s) flag lets the dot cross line breaks, so the cell text may come on a later line
        // than the opening table tag that carries cellpadding="6".
        Assert.Matches("(?s)<table[^>]*cellpadding=\"6\".*Κήπος", html);
        Assert.Equal("Προσφορά Μαΐου", Ui.Get<TextBox>(form, "_subject").Text);
        Assert.Equal(L.F("from the Word file «{0}»", "Προσφορά Μαΐου.docx"), Ui.Get<Label>(form, "_templateInfo").Text);
    });

    [Fact]
    public Task ImportAsksBeforeReplacingAndWarnsOfBadEmptyAndLargeDocuments() => Ui.Run(async () =>
    {
        var form = new MainForm(server.Settings);
        await Ui.CallAsync(form, "ShowChannel");
        var editor = Ui.Get<HtmlEditor>(form, "_editor");
        Ui.Get<TextBox>(form, "_subject").Text = "Θέμα";
        await editor.SetHtmlAsync("<p>Κρατήστε με</p>");
        // One paragraph plus a picture part of 2,200,000 zero bytes, large enough for the import
        // to show its picture-size message.
        var big = Docx("big", 2_200_000, new Paragraph(new Run(new Text("Φωτογραφίες"))));

        // Cancel answers the replace question, which is the only message shown, and the editor
        // keeps its HTML.
        Assert.Equal(new[] { L.T("Replace the message in the editor with the Word document?") }, await Import(form, big, DialogResult.Cancel));
        Assert.Equal("<p>Κρατήστε με</p>", await editor.GetHtmlAsync());

        var broken = Path.GetTempFileName() + ".docx";
        File.WriteAllText(broken, "not a zip");
        // With OK the replace question is answered first, so the last message is the error, and
        // only the text before the placeholder is compared.
        Assert.StartsWith(Start("Could not read the file: {0}"), (await Import(form, broken)).Last());
        Assert.Equal(L.T("The document is empty."), (await Import(form, Docx("empty"))).Last());
        Assert.Equal("<p>Κρατήστε με</p>", await editor.GetHtmlAsync());

        var said = await Import(form, big);
        Assert.StartsWith(Start("The document's pictures make the message {0}; an email can carry up to {1}. Use smaller pictures (in Word: Compress Pictures) and import it again."), said.Last());
        Assert.False(await editor.IsEmptyAsync());
        Assert.Equal("Θέμα", Ui.Get<TextBox>(form, "_subject").Text);   // a subject already typed stays
    });

    /// <summary>
    /// Gives the localized text up to its first placeholder. Both arguments are filled with a NUL
    /// and the string is cut there, so "Could not read the file: {0}" yields "Could not read the
    /// file: ".
    /// </summary>
    private static string Start(string text) => L.F(text, "\0", "\0").Split('\0')[0];

    private static string Docx(string name, int pictureBytes = 0, params OpenXmlElement[] body)
    {
        // A new GUID folder for each file lets the file keep exactly the given name, which the
        // form shows, without clashing with other files.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name + ".docx");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        main.Document = new Document(new Body(body));
        // Without a picture the document holds only the given body elements, and Docx("empty") has
        // none.
        if (pictureBytes == 0) return path;
        var image = main.AddImagePart(ImagePartType.Png);
        image.FeedData(new MemoryStream(new byte[pictureBytes]));
        // An inline drawing whose blip points at the image part through its relationship id; the
        // Uri marks the graphic data as a picture.
        main.Document.Body!.Append(new Paragraph(new Run(new Drawing(new Wp.Inline(new A.Graphic(new A.GraphicData(
            new Pic.Picture(new Pic.BlipFill(new A.Blip { Embed = main.GetIdOfPart(image) })))
            { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))))));
        return path;
    }

    /// <summary>ImportWord, its dialogs answered as a person would: the file picked, each message box
    /// answered with the reply; returns the messages shown.</summary>
    private static async Task<List<string>> Import(MainForm form, string file, DialogResult reply = DialogResult.OK)
    {
        var said = new List<string>();
        var answered = new HashSet<Form>();
        // The timer ticks every 50 ms on the UI thread, so it keeps running while ImportWord
        // awaits its modal dialogs.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // HashSet.Add returns false for a form already answered, so each modal is handled
            // once. ToList copies OpenForms before any click closes a dialog.
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && answered.Add(f)).ToList())
                if (dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic) is { } text)
                {
                    said.Add((string)text.GetValue(dialog)!);
                    ((Button)(reply == DialogResult.OK ? dialog.AcceptButton : dialog.CancelButton ?? dialog.AcceptButton)!).PerformClick();
                }
                else
                {
                    // Any other modal is taken to be the file dialog: the path goes into its first
                    // editable combo box, and the accept button opens the file.
                    All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                    ((Button)dialog.AcceptButton!).PerformClick();
                }
        };
        timer.Start();
        await Ui.CallAsync(form, "ImportWord");
        return said;
    }

    /// <summary>
    /// A pre-order walk that yields the control itself, then every descendant, depth first.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(All).Prepend(c);
}
