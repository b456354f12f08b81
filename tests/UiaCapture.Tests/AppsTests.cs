using Xunit;

namespace UiaCapture.Tests;

public class AppsTests
{
    // appInfo: what a chosen file is identified as, and which files are refused.
    [Fact]
    public void AppInfo_IdentifiesExecutablesAndRefusesTheRest()
    {
        var dir = Directory.CreateTempSubdirectory("uiacapture-");
        try
        {
            // A managed assembly carries a FileDescription (its title), which names the app.
            var described = Path.Combine(dir.FullName, "Editor.exe");
            File.Copy(typeof(Apps).Assembly.Location, described);
            var app = Apps.AppInfo(described);
            Assert.NotNull(app);
            Assert.Equal("editor", app.AppId);
            Assert.Equal("UiaCapture", app.Name);
            Assert.Equal(described, app.Path);

            // No version resource: the base name stands in.
            var plain = Path.Combine(dir.FullName, "Plain Tool.EXE");
            File.WriteAllText(plain, "not a program");
            Assert.Equal("Plain Tool", Apps.AppInfo(plain)?.Name);
            Assert.Equal("plain tool", Apps.AppInfo(plain)?.AppId);

            var document = Path.Combine(dir.FullName, "notes.txt");
            File.WriteAllText(document, "text");
            Assert.Null(Apps.AppInfo(document));
            Assert.Null(Apps.AppInfo(Path.Combine(dir.FullName, "missing.exe")));
            Assert.Null(Apps.AppInfo("  "));
        }
        finally { dir.Delete(true); }
    }
}
