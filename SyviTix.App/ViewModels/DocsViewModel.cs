using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Input;
using SyviTix.Core;

namespace SyviTix.App.ViewModels;

/// <summary>
/// The “what is SyviTix, and how do I set it up?” window.
///
/// The text is compiled into the executable as a resource (SyviTix.Docs.md),
/// so it is always there and never out of step with the version installed.
/// </summary>
public sealed class DocsViewModel : ObservableObject
{
    private readonly SynContext _ctx;

    public DocsViewModel(SynContext ctx)
    {
        _ctx = ctx;
        Markdown = LoadMarkdown();
        OpenFileCommand = new RelayCommand(OpenFile);
    }

    public string Markdown { get; }

    public ICommand OpenFileCommand { get; }

    public const string ResourceName = "SyviTix.Docs.md";

    public static string LoadMarkdown()
    {
        // Uses the executing assembly, so the resource must be embedded in the same assembly as
        // this class under exactly ResourceName.
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
        // A missing resource gives placeholder text instead of an exception, so the window still
        // opens.
        if (s is null)
            return "# Documentation\n\nThe documentation is missing from this build.";
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    private void OpenFile()
    {
        try
        {
            // Written to a fixed temp file name, replacing any earlier copy each time.
            Directory.CreateDirectory(_ctx.Paths.Temp);
            var path = Path.Combine(_ctx.Paths.Temp, "SyviTix-Documentation.md");
            File.WriteAllText(path, Markdown);
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                Ui.OpenInEditor(path);
            }
        }
        catch (Exception ex)
        {
            Ui.Error("Could not open the documentation file:\n" + ex.Message);
        }
    }
}
