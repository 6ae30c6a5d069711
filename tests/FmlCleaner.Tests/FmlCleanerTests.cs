/*
 * Tests FmlCleaner end to end on real files in a temporary folder. Each test writes an input with
 * Write, runs Execute with "?" as the replacement, and then checks the rewritten file along with
 * the cleaner's count, list, flag and error message. The cases cover raw characters and character
 * references, a declared code page, line breaks in attachment titles, backups, the per-file limit,
 * refused inputs and GetParameterValue. AssertRefused checks that Execute fails on a refused file
 * and leaves it as it was.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Evveto.Fml.Cleaner.Tests
{
    // One class, so that the tests run one at a time: FmlCleaner's working copy has one fixed name.
    public class FmlCleanerTests : IDisposable
    {
        /// <summary>
        /// This declaration has no encoding attribute, and GetParameterValue returns an empty
        /// string for it, as a test below asserts.
        /// </summary>
        private const string Header = "<?xml version=\"1.0\"?>";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("fmlcleaner-tests").FullName;

        public void Dispose()
        {
            // The delete is recursive, so backups and the "old" subfolder go with the folder.
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void ExecuteReplacesCharactersAndReferences()
        {
            // U+0001 is a raw control character and &#x1F; is a reference to one; neither is
            // allowed in XML 1.0.
            string path = this.Write("a.fml", Header + "\r\n<doc>\r\n<p>a\u0001b</p>\r\n<p>0123456789&#x1F;xyz</p>\r\n</doc>\r\n");
            FmlCleaner cleaner = new FmlCleaner();

            Assert.True(cleaner.Execute(path, "?"));

            // The CRLF line ends and the declaration survive, and each offender becomes a single
            // "?".
            Assert.Equal(Header + "\r\n<doc>\r\n<p>a?b</p>\r\n<p>0123456789?xyz</p>\r\n</doc>\r\n", File.ReadAllText(path));
            Assert.True(cleaner.IllegalCharactersFound);
            // The count is two: one raw character plus one reference.
            Assert.Equal(2, cleaner.TotalIllegalCharacters);
            Assert.StartsWith("\u0001, Error: ", cleaner.IllegalCharactersList);
            // Each entry starts with the offending text, either the character itself or the
            // reference as written, followed by ", Error: ", and entries are separated by
            // Environment.NewLine.
            Assert.Contains(Environment.NewLine + "&#x1F;, Error: ", cleaner.IllegalCharactersList);

            // Only the reported character or reference is replaced, not its legal neighbours.
            string mixed = this.Write("m.fml", Header + "\n<doc><a t=\"x<y\"/><p>&#x09;&#x1F;&#x0A;</p></doc>");
            Assert.True(cleaner.Execute(mixed, "?"));
            // The "<" inside the attribute value is replaced, while the tab and line feed
            // references are legal and stay untouched.
            Assert.Equal(Header + "\n<doc><a t=\"x?y\"/><p>&#x09;?&#x0A;</p></doc>", File.ReadAllText(mixed));
        }

        [Fact]
        public void ExecuteSavesInTheDeclaredEncoding()
        {
            // windows-1252 and Latin-1 share the byte 0xE9 for 'é'.
            string path = Path.Combine(this.folder, "w.fml");
            File.WriteAllBytes(path, Encoding.Latin1.GetBytes("<?xml version=\"1.0\" encoding=\"windows-1252\"?>\n<p>caf\u00e9\u0001</p>"));

            Assert.True(new FmlCleaner().Execute(path, "?"));

            // Comparing bytes shows the file was written back in windows-1252, since UTF-8 would
            // need two bytes for é.
            Assert.Equal(Encoding.Latin1.GetBytes("<?xml version=\"1.0\" encoding=\"windows-1252\"?>\n<p>caf\u00e9?</p>"), File.ReadAllBytes(path));
        }

        [Fact]
        public void ExecuteReplacesLineBreaksInAttachments()
        {
            // &#13;&#10; is a CR LF pair inside the title attribute of an attach element.
            string path = this.Write("t.fml", Header + "\n<doc><attachments><attach title=\"a&#13;&#10;b\" /></attachments></doc>");
            FmlCleaner cleaner = new FmlCleaner();

            Assert.True(cleaner.Execute(path, "?"));

            // The pair of references becomes a single "?", so the count is 1.
            Assert.Equal(Header + "\n<doc><attachments><attach title=\"a?b\" /></attachments></doc>", File.ReadAllText(path));
            Assert.Equal(1, cleaner.TotalIllegalCharacters);
            Assert.Contains("Name: 'title'", cleaner.IllegalCharactersList);
            // Title line breaks are counted and listed, yet they leave IllegalCharactersFound
            // false.
            Assert.False(cleaner.IllegalCharactersFound);

            string declared = Path.Combine(this.folder, "tw.fml");
            // This case combines a declared code page with an attachment title.
            File.WriteAllBytes(declared, Encoding.Latin1.GetBytes("<?xml version=\"1.0\" encoding=\"windows-1252\"?>\n<doc><attachments><attach title=\"caf\u00e9&#10;\" /></attachments></doc>"));
            Assert.True(cleaner.Execute(declared, "?"));
            Assert.Equal(Encoding.Latin1.GetBytes("<?xml version=\"1.0\" encoding=\"windows-1252\"?>\n<doc><attachments><attach title=\"caf\u00e9?\" /></attachments></doc>"), File.ReadAllBytes(declared));
        }

        [Fact]
        public void ExecuteBacksUpTheOriginal()
        {
            string original = Header + "\n<p>\u0001</p>";

            new FmlCleaner().Execute(this.Write("beside.fml", original), "?");
            string backup = Assert.Single(Directory.GetFiles(this.folder, "beside.fml.backup-*"));
            // The backup name ends in eight digits, then "T", then six digits.
            Assert.Matches(@"\.backup-\d{8}T\d{6}$", backup);
            Assert.Equal(original, File.ReadAllText(backup));

            // The backup folder name is resolved inside the file's own folder.
            FmlCleaner separate = new FmlCleaner { BackupMasterFileSeparateFolder = true, BackupMasterFileFolderName = "old" };
            separate.Execute(this.Write("separate.fml", original), "?");
            Assert.Single(Directory.GetFiles(Path.Combine(this.folder, "old"), "separate.fml.backup-*"));

            new FmlCleaner { BackupMasterFile = false }.Execute(this.Write("none.fml", original), "?");
            // Only two backups exist, from the first two runs; turning BackupMasterFile off made
            // none.
            Assert.Equal(2, Directory.GetFiles(this.folder, "*.backup-*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void ExecuteStopsAtTheLimitForEachFile()
        {
            string path = this.Write("l.fml", Header + "\n<p>\u0001</p>\n<p>\u0002</p>");
            FmlCleaner cleaner = new FmlCleaner { ProcessUptoMaximumIllegalCharacters = 1 };

            Assert.True(cleaner.Execute(path, "?"));
            // With a limit of 1, the second character stays raw, yet Execute still returns true.
            Assert.Equal(Header + "\n<p>?</p>\n<p>\u0002</p>", File.ReadAllText(path));
            Assert.StartsWith("1 Maximun illegal characters limit reached", cleaner.ErrorMessage);

            string next = this.Write("n.fml", Header + "\n<p>\u0001</p>");
            // The same cleaner cleans the next file in full, so the limit counts each file
            // separately.
            Assert.True(cleaner.Execute(next, "?"));
            Assert.Equal(Header + "\n<p>?</p>", File.ReadAllText(next));
        }

        [Fact]
        public void ExecuteRefusesWhatItCannotClean()
        {
            FmlCleaner cleaner = new FmlCleaner();
            string missing = Path.Combine(this.folder, "missing.fml");
            Assert.False(cleaner.Execute(missing, "?"));
            // A missing file yields false and a message that names the path.
            Assert.Equal(string.Format("File '{0}' not found.", missing), cleaner.ErrorMessage);

            this.AssertRefused(cleaner, "<p>\u0001</p>", "No XML header information found");
            this.AssertRefused(cleaner, "<?xml version=\"1.0\" encoding=\"foo\"?>\n<p>\u0001</p>",
                "Following error received on loading the file. \n\nSystem does not support the specified encoding");
            // A file with nothing to clean also yields false and is left as written.
            this.AssertRefused(cleaner, Header + "\n<p>clean</p>", string.Empty);

            // A file another program holds locked is refused and kept.
            string locked = this.Write("locked.fml", Header + "\n<p>\u0001</p>");
            // FileShare.None blocks every other open until the using block ends.
            using (new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.False(cleaner.Execute(locked, "?"));
            }
            Assert.True(File.Exists(locked));
            // A refused locked file keeps its content and gets no backup.
            Assert.Empty(Directory.GetFiles(this.folder, "*.backup-*"));
        }

        [Fact]
        public void GetParameterValueReadsQuotedAndUnquotedValues()
        {
            FmlCleaner cleaner = new FmlCleaner();

            Assert.Equal("windows-1252", cleaner.GetParameterValue("<?xml version=\"1.0\" encoding=\"windows-1252\"?>", "encoding"));
            // An unquoted value runs up to the next ";".
            Assert.Equal("latin1", cleaner.GetParameterValue("text/xml; charset=latin1; x=y", "charset"));
            Assert.Equal(string.Empty, cleaner.GetParameterValue(Header, "encoding"));
            // A null text throws ArgumentNullException rather than returning an empty string.
            Assert.Throws<ArgumentNullException>(() => cleaner.GetParameterValue(null, "encoding"));
        }

        [Fact]
        public void SaveWritesTheCleanedTextElsewhere()
        {
            FmlCleaner cleaner = new FmlCleaner();
            cleaner.Execute(this.Write("s.fml", Header + "\n<p>\u0001</p>"), "?");
            string copy = Path.Combine(this.folder, "copy.fml");

            // Save writes the text cleaned by the last Execute to another path.
            cleaner.Save(copy);

            Assert.Equal(Header + "\n<p>?</p>", File.ReadAllText(copy));
        }

        private string Write(string name, string text)
        {
            string path = Path.Combine(this.folder, name);
            // File.WriteAllText writes UTF-8 without a byte order mark, matching how the files are
            // read back.
            File.WriteAllText(path, text);
            return path;
        }

        private void AssertRefused(FmlCleaner cleaner, string text, string message)
        {
            // Every call reuses "refused.fml" and overwrites the previous one.
            string path = this.Write("refused.fml", text);
            Assert.False(cleaner.Execute(path, "?"));
            Assert.StartsWith(message, cleaner.ErrorMessage);
            Assert.Equal(text, File.ReadAllText(path));
        }
    }
}
