using ConfigLib;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Base.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SettingsComeFromJsonWithDefaultsAndAreWrittenBack()
        {
            ConfigCorewrap.Dispose();
            File.Delete(Out.File("xunit.console.json"));
            File.WriteAllText(Out.File("xunit.console.json.def"), "{'xunit.console':{'ConfigTests':{'port':554,'name':'def'}}}");
            try
            {
                Assert.Equal(554, "port"._CfgGetInt());
                Assert.Equal("def", "name"._CfgGet());
                "name"._CfgSet("cam");
                "ConfigTests"._CfgSet(5);
                "/other/key"._CfgSet(3);
                Assert.Equal("cam", "name"._CfgGet());
                Assert.Equal(3, ((JToken) "/other/key"._CfgGetObject()).Value<int>());
                Assert.Equal(7, "missing"._CfgGetInt(7));
                Assert.Throws<ConfigException>(() => "missing"._CfgGet());
                ConfigCorewrap.Flush();
                var saved = JObject.Parse(File.ReadAllText(Out.File("xunit.console.json")));
                Assert.Equal("cam", (string) saved["xunit.console"]["ConfigTests"]["name"]);
                Assert.Null(saved["xunit.console"]["ConfigTests"]["port"]);
                Assert.Equal(3, (int) saved["other"]["key"]);
                Assert.Equal(5, (int) saved["xunit.console"]["ConfigTests"]["ConfigTests"]);
                // a user file that cannot be read is kept as it is, not overwritten
                ConfigCorewrap.Dispose();
                File.WriteAllText(Out.File("xunit.console.json"), "{'name':");
                Assert.Equal("def", "name"._CfgGet());
                ConfigCorewrap.Dispose();
                Assert.Equal("{'name':", File.ReadAllText(Out.File("xunit.console.json")));
            }
            finally
            {
                ConfigCorewrap.Dispose();
                File.Delete(Out.File("xunit.console.json.def"));
                File.Delete(Out.File("xunit.console.json"));
            }
        }
    }
}
