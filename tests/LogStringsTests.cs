/*
 * Checks the exact text behind each LogStrings property, including the {0} placeholders that
 * callers fill by string formatting. A changed resource text therefore fails this test.
 */
using Microsoft.StyleCop;
using Xunit;

namespace MockObjects.Tests
{
    public class LogStringsTests
    {
        /// <summary>
        /// One fact covers all nine texts, and Assert.Equal throws on the first mismatch, so the
        /// texts after it go unchecked in that run.
        /// </summary>
        [Fact]
        public void LogTextsComeFromEmbeddedResources()
        {
            Assert.Equal("Loading assembly {0}.", LogStrings.LoadingAssembly);
            Assert.Equal("Attempting to load add-in initialization XML from path {0}.", LogStrings.AttemptingToLoadAddInInitializationXmlFromPath);
            Assert.Equal("Could not find add-in initialization XML.", LogStrings.CouldNotFildAddInInitializationXml);
            Assert.Equal("Creating an instance of type {0}.", LogStrings.CreatingAnInstanceOfType);
            Assert.Equal("Discovered source analyzer type {0}.", LogStrings.DiscoveredSourceAnalyzerType);
            Assert.Equal("Discovered source parser type {0}.", LogStrings.DiscoveredSourceParserType);
            Assert.Equal("Failed to load add-in initialization XML.", LogStrings.FailedToLoadAddInInitializationXml);
            Assert.Equal("Loading add-ins from path {0}.", LogStrings.LoadAddInsFromPath);
            Assert.Equal("The type {0} does not contain the add-in attribute.", LogStrings.TheTypeDoesNotContainTheStyleCopAddInAttribute);
        }
    }
}
