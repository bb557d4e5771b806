using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cuistot.Tests
{
    public class ExecutionTests : IClassFixture<CuistotHost>
    {
        private readonly CuistotHost m_host;

        public ExecutionTests(CuistotHost host)
        {
            m_host = host;
        }

        [Fact]
        public async Task Recipe_WithVariablesSectionsAndFileInstructions_RunsToItsResult()
        {
            var dir = Path.Combine(m_host.Root, "cooked");
            var recipe = $@"// variables, conditional sections, file and directory instructions
var $dir = ""{dir}""
var $content = """"
var $exists = ""false""
CreateDirectory ""make the folder"" Path: $dir
WriteFile ""write"" Path: ""{dir}/a.txt"" Content: ""version 1.2.3""
CopyFile ""copy"" Source: ""{dir}/a.txt"" Destination: ""{dir}/b.txt""
MoveFile ""move"" Source: ""{dir}/b.txt"" Destination: ""{dir}/c.txt""
MoveFile ""move onto itself"" Source: ""{dir}/c.txt"" Destination: ""{dir}/c.txt""
FileExists ""check"" Path: ""{dir}/c.txt"" Output: $exists
ReadFile ""read"" Path: ""{dir}/c.txt"" Output: $content
Section ""when the copy exists"" IfAll $exists {{
    StringReplace ""bump"" Source: $content Match: ""1.2.3"" ReplaceWith: ""2.0.0"" Output: $content
    WriteFile ""write the bump"" Path: ""{dir}/d.txt"" Content: $content
}}
Section ""when it does not"" NotIfAll $exists {{
    WriteFile ""never"" Path: ""{dir}/never.txt"" Content: ""no""
}}
DeleteFile ""delete"" Path: ""{dir}/a.txt""
CreateFile ""empty file"" Path: ""{dir}/e.txt""
WaitUntilFileExists ""wait for it"" Path: ""{dir}/e.txt"" Exists: ""true"" Timeout: ""5""
CopyDirectory ""copy the folder"" Source: $dir Destination: ""{dir}-copy""
MoveDirectory ""move it"" Source: ""{dir}-copy"" Destination: ""{dir}-moved""
DirectoryExists ""moved?"" Path: ""{dir}-moved"" Output: $exists
DeleteDirectory ""delete the folder"" Path: ""{dir}-moved"" Recursive: ""true""
";
            var package = await m_host.CookAsync("families", recipe);

            Assert.True(6 /* Succeeded */ == (int)package["status"], package.ToString());
            Assert.Equal("version 2.0.0", File.ReadAllText(Path.Combine(dir, "d.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "never.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "a.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "e.txt")));
            Assert.False(Directory.Exists(dir + "-copy") || Directory.Exists(dir + "-moved"));
        }

        [Fact]
        public async Task Variable_OfAnEnclosingScope_IsNotTakenForOneOfASiblingSection()
        {
            var dir = Path.Combine(m_host.Root, "scopes");
            Directory.CreateDirectory(dir);
            // Section "first" is instruction 1; the fillers make "second" instruction 10, whose scope name starts with the first's.
            var recipe = $@"Section ""first"" {{
    var $v = ""first""
}}
var $v = ""root""
var $filler1 = ""x""
var $filler2 = ""x""
Section ""second"" {{
    WriteFile ""read in the sibling"" Path: ""{dir}/seen.txt"" Content: $v
    $v = ""changed""
}}
WriteFile ""read after"" Path: ""{dir}/after.txt"" Content: $v
";
            var package = await m_host.CookAsync("scopes", recipe);

            Assert.True(6 /* Succeeded */ == (int)package["status"], package.ToString());
            Assert.Equal("root", File.ReadAllText(Path.Combine(dir, "seen.txt")));
            Assert.Equal("changed", File.ReadAllText(Path.Combine(dir, "after.txt")));
        }

        [Fact]
        public async Task Payload_IsExpandedAloneForTheRun_ThenCleanedUp()
        {
            var dir = Path.Combine(m_host.Root, "payloads");
            var recipe = $@"var $payload = """"
var $sibling = """"
CreateDirectory ""out"" Path: ""{dir}""
FileExists ""payload file"" Path: ""data/tool.txt"" Output: $payload
FileExists ""file of a folder named alike"" Path: ""database/other.txt"" Output: $sibling
WriteFile ""keep"" Path: ""{dir}/payload.txt"" Content: $payload
WriteFile ""keep"" Path: ""{dir}/sibling.txt"" Content: $sibling
";
            var package = await m_host.CookAsync("payloads", recipe,
                payloads: "[{\"Path\":\"data\",\"RunTimeExpand\":true,\"RunTimeCleanup\":true}]",
                entries: new[] { ("Root/data/tool.txt", "tool"), ("Root/database/other.txt", "other") });

            Assert.True(6 /* Succeeded */ == (int)package["status"], package.ToString());
            Assert.Equal("True", File.ReadAllText(Path.Combine(dir, "payload.txt")), ignoreCase: true);
            Assert.Equal("False", File.ReadAllText(Path.Combine(dir, "sibling.txt")), ignoreCase: true);
            // The cookbook's end removes the payload expanded for the run.
            var expanded = Path.Combine(m_host.Root, "storage", (string)package["packageId"], "Root", "data");
            for (var i = 0; i < 60 && Directory.Exists(expanded); i++)
            {
                await Task.Delay(500);
            }

            Assert.False(Directory.Exists(expanded));
        }

        [Fact]
        public async Task Package_PausedByAReboot_ResumesWhenCuistotStartsAgain()
        {
            var first = new CuistotHost();
            var after = Path.Combine(first.Root, "after.txt");
            var log = Path.Combine(first.Root, "Cuistot.log");
            var recipe = $@"WriteFile ""before"" Path: ""{first.Root}/before.txt"" Content: ""1""
Reboot ""restart"" Force: ""true"" Timeout: ""0""
WriteFile ""after"" Path: ""{after}"" Content: ""2""
";
            // The reboot pauses the execution of its cookbook until Cuistot starts again.
            await first.CookAsync("resumed", recipe, finished: () => File.Exists(log) && File.ReadAllText(log).Contains("was paused"));
            first.Dispose();
            Assert.False(File.Exists(after));

            using var second = new CuistotHost(first);
            var cookbooks = JObject.Parse(await second.Client.GetStringAsync("api/v1/cookbooks"));
            var package = await second.WaitForPackageAsync((string)cookbooks["cookbooks"].Single(c => (string)c["description"] == "cookbook of resumed")["cookbookId"]);

            Assert.True(6 /* Succeeded */ == (int)package["status"], package.ToString());
            Assert.Equal(2 /* ExecutionStatus.Success */, (int)package["packageExecution"]["status"]);
            Assert.Equal("2", File.ReadAllText(after));
        }

        [Fact]
        public async Task Cookbook_PausedByAReboot_LetsTheNextCookbookRun()
        {
            using var host = new CuistotHost();
            var log = Path.Combine(host.Root, "Cuistot.log");
            var next = Path.Combine(host.Root, "next.txt");
            await host.CookAsync("pausing", "Reboot \"restart\" Force: \"true\" Timeout: \"0\"\n",
                finished: () => File.Exists(log) && File.ReadAllText(log).Contains("was paused"));

            var package = await host.CookAsync("next", $"WriteFile \"w\" Path: \"{next}\" Content: \"x\"\n");

            Assert.True(6 /* Succeeded */ == (int)package["status"], package.ToString());
            Assert.Equal("x", File.ReadAllText(next));
        }

        [Fact]
        public async Task Package_WithABrokenSignature_IsNotRun()
        {
            var marker = Path.Combine(m_host.Root, "unsigned-ran.txt");
            var package = await m_host.CookAsync("tampered", $"WriteFile \"w\" Path: \"{marker}\" Content: \"x\"\n",
                path =>
                {
                    var bytes = File.ReadAllBytes(path);
                    bytes[10] ^= 0xFF;
                    File.WriteAllBytes(path, bytes);
                });

            Assert.Equal(7 /* Failed */, (int)package["status"]);
            Assert.False(File.Exists(marker));
        }
    }
}
