/*
 * Exercises the generic JSON configuration parser base through a minimal subclass over a
 * one-property type, with each test working in its own temporary folder that is deleted on
 * dispose. The tests cover a read-modify-write round trip, opening a missing file, opening a file
 * holding JSON null, and saving before any file was opened.
 */
using System;
using System.IO;
using draveza.service.payment.configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace draveza.tests
{
    public class ConfigurationParserBaseTests : IDisposable
    {
        public class Sample
        {
            public string Name { get; set; }
        }

        private class SampleParser : ConfigurationParserBase<Sample>
        {
            public SampleParser() : base(NullLogger<ConfigurationParserBase<Sample>>.Instance)
            {
            }
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder; Dispose
        /// deletes it recursively.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("draveza-parser-").FullName;

        public void Dispose() => Directory.Delete(_folder, true);

        [Fact]
        public void OpenThenSaveWritesTheChangedDocument()
        {
            var file = Path.Combine(_folder, "a.json");
            File.WriteAllText(file, "{\"Name\":\"before\"}");
            var parser = new SampleParser();

            Assert.True(parser.Open(file));
            Assert.Equal("before", parser.Configuration.Name);
            parser.Configuration.Name = "after";
            Assert.True(parser.Save());
            // The saved text is compared exactly, which pins unindented output with no trailing
            // newline.
            Assert.Equal("{\"Name\":\"after\"}", File.ReadAllText(file));
        }

        [Fact]
        public void MissingFileAndNullDocumentFailButKeepThePath()
        {
            var parser = new SampleParser();
            var missing = Path.Combine(_folder, "missing.json");

            Assert.False(parser.Open(missing));
            Assert.Equal(missing, parser.ConfigurationFile);

            var empty = Path.Combine(_folder, "null.json");
            File.WriteAllText(empty, "null");
            Assert.False(parser.Open(empty));
            // A document that deserializes to null makes Open return false and leaves
            // Configuration null.
            Assert.Null(parser.Configuration);
        }

        [Fact]
        public void SaveWithoutAFileFails()
        {
            Assert.False(new SampleParser().Save());
        }
    }
}
