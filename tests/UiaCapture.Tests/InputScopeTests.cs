using Xunit;

namespace UiaCapture.Tests;

public class InputScopeTests
{
    // The sensitive-name rule that keeps getFocusedField, writeNative and focusApp away from secrets.
    [Fact]
    public void SensitiveNameMatch_MatchesWholeWordsOnly()
    {
        Assert.Equal("pin", InputScope.SensitiveNameMatch("OptionalPin"));             // camelCase boundary
        Assert.Equal("password", InputScope.SensitiveNameMatch("confirm_new-PASSWORD")); // punctuation, case
        Assert.Equal("social security", InputScope.SensitiveNameMatch("Social Security Number"));
        Assert.Equal("2fa", InputScope.SensitiveNameMatch("Enter 2FA code"));           // digit then capitals
        Assert.Null(InputScope.SensitiveNameMatch("spinner"));                         // a word that holds "pin"
        Assert.Null(InputScope.SensitiveNameMatch("Search the web"));
    }
}
