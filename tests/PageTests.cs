/*
 * Checks the page's label tables. Every language in the application's private localizationMapping
 * table must give the same label keys as en-US, in the same order, and no label may be empty.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI.CollaborateBrowser;
using Newtonsoft.Json.Linq;
using Xunit;
using static CollaborateBrowser.Tests.Cloud;

namespace CollaborateBrowser.Tests
{
    public class PageTests
    {
        [Fact]
        public void EveryLanguageOfTheTableHasTheLabelsOfThePage()
        {
            // The field is read by reflection. If it is renamed, GetField gives null and the test
            // fails with a NullReferenceException.
            var table = (IDictionary)typeof(CollaborateBrowserApplication).GetField("localizationMapping", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            ScriptHelper page = Page();
            page.CurrentLanguage = "en-US";
            string[] keys = JObject.Parse(page.loadTranslations()).Properties().Select(p => p.Name).ToArray();

            foreach (string language in table.Values)
            {
                page.CurrentLanguage = language;
                JObject labels = JObject.Parse(page.loadTranslations());
                // Assert.Equal compares the key sequences in order, so a reordered table fails
                // too.
                Assert.Equal(keys, labels.Properties().Select(p => p.Name));
                Assert.All(labels.Properties(), p => Assert.False(string.IsNullOrEmpty((string)p.Value)));
            }
            // The shared page is left set to de-DE after this test.
            page.CurrentLanguage = "de-DE";
            Assert.Equal("Anmelden", (string)JObject.Parse(page.loadTranslations())["signIn"]);
        }
    }
}
