/*
 * Checks two native-backed classes. INIOperation must store values under the name "settings" in
 * settings.ini in the current directory and read them back by full path. TransparentText must
 * accept appended text once its form is shown.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace DigitalWM.Tests
{
    // INIOperation and TransparentText call kernel32, served here by stubs/kernel32.
    public class NativeTests
    {
        [Fact]
        public void IniValuesAreWrittenAndReadBack()
        {
            // The current directory is process-wide, so it is restored in finally; the
            // assembly-wide switch-off of parallel tests keeps other tests from seeing the change.
            string saved = Directory.GetCurrentDirectory();
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            try
            {
                Directory.SetCurrentDirectory(folder);
                string file = Path.Combine(folder, "settings.ini");
                INIOperation.SetValue("first", "1", "settings");
                // A non-ASCII value checks that text survives the write and read without being
                // garbled.
                INIOperation.SetValue("second", "二", "settings");
                // Rewriting a key must replace its line, not add another, as the single "first="
                // match shows.
                INIOperation.SetValue("first", "3", "settings");

                Assert.Equal("3", INIOperation.GetValue("first", file));
                Assert.Equal("二", INIOperation.GetValue("second", file));
                Assert.Single(Regex.Matches(File.ReadAllText(file), "first="));
                // Both a missing key and a missing file are expected to read as an empty string,
                // not null or an exception.
                Assert.Equal("", INIOperation.GetValue("third", file));
                Assert.Equal("", INIOperation.GetValue("first", Path.Combine(folder, "missing.ini")));
            }
            finally
            {
                Directory.SetCurrentDirectory(saved);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TransparentTextTakesTextOnAForm()
        {
            using (var form = new Form())
            {
                var text = new TransparentText();
                form.Controls.Add(text);
                // Showing the form creates the window handles, which the assertion below requires.
                form.Show();
                text.AppendText("水印");

                Assert.True(text.IsHandleCreated);
                Assert.Equal("水印", text.Text);
            }
        }
    }
}
