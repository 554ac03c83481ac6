using System.IO;
using System.Windows.Forms;
using LanguageLib;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Base.Tests
{
    public class LanguageTests
    {
        private const string Dictionary = "{'cs':{'Hello':'Ahoj','Bye':'Nashle'},'de':{'Hello':'Hallo'}}";

        [Fact]
        public void TrTranslatesInTheLanguageOfTheUilanguageFileAndRecordsUnknownTexts()
        {
            File.WriteAllText(Out.File("xunit.console.dict"), Dictionary);
            File.WriteAllText(Out.File("uilanguage"), "cs-CZ");
            File.WriteAllText(".translation_build_enabled", "");
            try
            {
                Assert.Equal("Ahoj", "Hello".TR());
                Assert.Equal("Unknown", "Unknown".TR());
                LanguageCorewrap.Flush();
            }
            finally
            {
                File.Delete(".translation_build_enabled");
                File.Delete(Out.File("uilanguage"));
            }
            var saved = JObject.Parse(File.ReadAllText(Out.File("xunit.console.dict")));
            Assert.Equal("Unknown", (string) saved["cs"]["Unknown"]);
            Assert.Equal("Hallo", (string) saved["de"]["Hello"]);
        }

        private class TestForm : Form
        {
            public readonly Button Ok = new Button { Text = "Hello" };
            public readonly GroupBox Group = new GroupBox { Text = "Bye" };
            public readonly MenuStrip Menu = new MenuStrip();
            public readonly ToolStripMenuItem Item = new ToolStripMenuItem("Hello");
            public readonly Label Other = new Label { Text = "Not in dictionary" };

            public TestForm()
            {
                Text = "Bye";
                Group.Controls.Add(new Label { Text = "inside" });
                Menu.Items.Add(Item);
                Controls.AddRange(new Control[] { Ok, Group, Menu, Other });
            }
        }

        [Fact]
        public void FormTextChildControlsAndToolStripItemsAreTranslated()
        {
            File.WriteAllText(Out.File("xunit.console.dict"), Dictionary);
            using (var form = new TestForm())
            {
                LanguageWinform.ProcessControl(form, new LanguageCore("cs", false));
                Assert.Equal(new[] { "Nashle", "Ahoj", "Nashle", "Ahoj", "Not in dictionary" },
                    new[] { form.Text, form.Ok.Text, form.Group.Text, form.Item.Text, form.Other.Text });
            }
        }
    }
}
