/*
 * Drives the system.* commands through TestEngine.Query the way a command-server client sends
 * them: a query with no value reads (GET) and one with a value, even an empty one, writes (SET),
 * and each test checks the returned status and text. Get insists on status 0 and returns the text,
 * while Status returns only the code so refusals can be compared against ErrorCodes. No licence is
 * installed, so commands that change projects, tools or processes are refused. Their work is done
 * directly instead: Behind runs ProjectHelper calls on the execution manager, and the tests add
 * tools and processes to the engine's collections themselves.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ObmeRel.Camera.Providers;
using ObmeRel.Processes;
using ObmeRel.System;
using ObmeRel.System.Commands.System;
using ObmeRel.Tools;
using ObmeRel.Tools.Wrappers;
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Core.Logging;
using Xunit;

namespace ObmeRelTests
{
    /// <summary>The system.* commands, sent as a client sends them to the command server.</summary>
    public class SystemCommandTests
    {
        /// <summary>
        /// The engine from WithStandInCamera has two cameras, numbered from 1: camera 1 reports the
        /// name "Emulation Camera 1" and camera 2 reports the type DirectShow.
        /// </summary>
        [Fact]
        public void CameraQueriesDescribeTheCameras()
        {
            using (var engine = TestEngine.WithStandInCamera())
            {
                Assert.Equal("2", Get(engine, "system.cameracount"));
                Assert.Equal("Emulation Camera 1", Get(engine, "system.cameraname 1"));
                Assert.Equal("DirectShow", Get(engine, "system.cameratype 2"));
                // cameraresolution is the index of the current entry of cameraresolutions.
                var resolutions = Get(engine, "system.cameraresolutions 2").Split(' ');
                // If the list reads "a b c" and cameraresolution answers "1", then resolutions[1]
                // is "b", and the frame width and height joined by "x" must equal that entry.
                Assert.Equal(3, resolutions.Length);
                Assert.Equal(resolutions[int.Parse(Get(engine, "system.cameraresolution 2"))],
                    Get(engine, "system.cameraframewidth 2") + "x" + Get(engine, "system.cameraframeheight 2"));
                Assert.StartsWith("Emulation Camera 1;Image Size: 640 x 480;", Get(engine, "system.camerainfo 1"));
                Assert.Equal("8", Get(engine, "system.getcalibrationmethods"));

                // Leaving out the camera number fails the query with InternalError. Camera 9 does
                // not exist, yet it still answers with status 0 and a placeholder name.
                Assert.Equal(ErrorCodes.InternalError, Status(engine, "system.cameraname"));
                Assert.Equal("Unknown Camera 9", Get(engine, "system.cameraname 9"));
            }
        }

        [Fact]
        public void CameraAliasIsKeptPerCameraAndAcquireTakesAPicture()
        {
            using (var engine = TestEngine.WithStandInCamera())
            {
                // The value's first word picks the camera and the rest, spaces included, is the
                // alias. Camera 1 keeps an empty alias, so aliases are stored per camera.
                Assert.Equal(ErrorCodes.Success, Status(engine, "system.cameraalias", "2 Left side"));
                Assert.Equal("Left side", Get(engine, "system.cameraalias 2"));
                Assert.Equal(string.Empty, Get(engine, "system.cameraalias 1"));

                // Camera 2 is first filled with white. A pixel that is no longer white after the
                // acquire shows the image was replaced by a new picture rather than kept.
                engine.LoadImage(g => g.Clear(Color.White), 2);
                Assert.Equal(ErrorCodes.Success, Status(engine, "system.cameraacquire", "2"));
                using (var image = SavedImage(engine, 2))
                {
                    Assert.NotEqual(Color.White.ToArgb(), image.GetPixel(0, 0).ToArgb());
                }

                // cameraacquire is a SET only.
                Assert.Equal(ErrorCodes.SubstitutionFailed, Status(engine, "system.cameraacquire 2"));
            }
        }

        [Fact]
        public void ImageCommandsLoadAndSaveTheCameraImage()
        {
            using (var engine = new TestEngine())
            {
                var file = Path.Combine(engine.Root, "part.bmp");
                // A 640x480 white picture with a black 40x30 block at drawing columns 100..139 and
                // rows 50..79 is written to disk and then loaded into camera 1.
                using (var bitmap = new Bitmap(640, 480, PixelFormat.Format24bppRgb))
                {
                    using (var graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.Clear(Color.White);
                        graphics.FillRectangle(Brushes.Black, 100, 50, 40, 30);
                    }

                    bitmap.Save(file, ImageFormat.Bmp);
                }

                Assert.Equal(ErrorCodes.Success, Status(engine, "system.loadimage", "1 " + file));
                using (var saved = SavedImage(engine, 1))
                {
                    // Pixel (120, 60) lies inside the block and pixel (120, 420) lies far below
                    // it. Reading both back through saveimage shows the loaded file, in its own
                    // row order, became the camera image.
                    Assert.Equal(Color.Black.ToArgb(), saved.GetPixel(120, 60).ToArgb());
                    Assert.Equal(Color.White.ToArgb(), saved.GetPixel(120, 420).ToArgb());
                }

                // Naming a file that does not exist gives InternalError rather than success.
                Assert.Equal(ErrorCodes.InternalError, Status(engine, "system.loadimage", "1 " + Path.Combine(engine.Root, "none.bmp")));
            }
        }

        [Fact]
        public void ToolCommandsRunTheToolAndAnswerItsResults()
        {
            using (var engine = new TestEngine())
            {
                // Two 20x20 squares, at columns 270..289 and 350..369 and rows 230..249. Both
                // centres sit on row 239.5, and because 479 - 239.5 = 239.5 the y value is the
                // same whichever way rows are counted.
                engine.LoadImage(g =>
                {
                    g.FillRectangle(Brushes.Black, 270, 230, 20, 20);
                    g.FillRectangle(Brushes.Black, 350, 230, 20, 20);
                });
                var blob = engine.CreateTool<FindBlob>(1, "Blob1");
                Assert.Equal("Blob1", Get(engine, "system.listtools"));

                Assert.Equal(ErrorCodes.Success, Status(engine, "system.runtool", "Blob1"));
                // With a count of 2, index 1 answers and index 2 is out of range. So toolresult
                // indexes run from 0 to count - 1, and index 1 is the square centred at x 359.5
                // (350 + 9.5).
                Assert.Equal("2", Get(engine, "system.toolresultcount Blob1"));
                Assert.Equal("359.5 239.5 0", Get(engine, "system.toolresult Blob1 1"));
                // The answered result becomes the tool's selected one (ResultSelect counts from 1).
                Assert.Equal(359.5f, blob.Result.ResultXPos);
                // tooltime answers exactly one number.
                Assert.Single(TestEngine.Numbers(Get(engine, "system.tooltime Blob1")));

                // An unknown tool name is reported as MissingVisionTool, not as a general failure.
                Assert.Equal(ErrorCodes.MissingVisionTool, Status(engine, "system.runtool", "Blob2"));
                Assert.Equal(ErrorCodes.VisionToolResultIndexOutOfRange, Status(engine, "system.toolresult Blob1 2"));
            }
        }

        [Fact]
        public void ProjectIsSavedBehindTheLicenceCheck()
        {
            using (var engine = new TestEngine())
            {
                var blob = engine.CreateTool<FindBlob>(1, "Blob1");
                engine.Processes.Add(new VisionProcess { Name = "P1", VisionTools = { blob } });
                // Saving writes one file per tool (<name>.tool) and one per process
                // (<name>.process) into a folder named after the project under ProjectDirectory.
                SaveAs(engine, "Line1");
                var directory = Path.Combine(engine.System.ProjectDirectory, "Line1");
                Assert.True(File.Exists(Path.Combine(directory, "Blob1.tool")) && File.Exists(Path.Combine(directory, "P1.process")));
                Assert.Equal("Line1", Get(engine, "system.listprojects"));
                Assert.Equal(directory, Get(engine, "system.projectpath Line1"));
                Assert.Equal("Line1", Get(engine, "system.projectname"));
                Assert.Equal("False", Get(engine, "system.isactiveprojectmodified"));
                // Changing a tool property is enough to mark the active project as modified, and
                // saving it clears that mark again.
                blob.Threshold = 77;
                Assert.Equal("True", Get(engine, "system.isactiveprojectmodified"));
                Behind(engine, helper => helper.SaveActiveProject());
                Assert.Equal("False", Get(engine, "system.isactiveprojectmodified"));

                // closeproject is sent as a SET with an empty value. Afterwards the project name
                // and the tool list are both empty, and asking for the path of a project that was
                // never saved gives ProjectNotFound.
                Assert.Equal(ErrorCodes.Success, Status(engine, "system.closeproject", string.Empty));
                Assert.Equal(string.Empty, Get(engine, "system.projectname"));
                Assert.Equal(string.Empty, Get(engine, "system.listtools"));
                Assert.Equal(ErrorCodes.ProjectNotFound, Status(engine, "system.projectpath Line2"));
            }
        }

        [Fact]
        public void ProjectChangesAreRefusedWithoutALicenceAndTheirWorkRunsBehindTheCheck()
        {
            using (var engine = new TestEngine())
            {
                // This runs before any project is saved, so exportproject is refused with
                // NoProjectLoaded, a check made before the licence check.
                Assert.Equal(ErrorCodes.NoProjectLoaded, Status(engine, "system.exportproject", "out"));
                engine.CreateTool<FindBlob>(1, "Blob1");
                SaveAs(engine, "Line1");
                // Saving under a name that already exists is refused with ProjectAlreadyExists
                // before the licence is looked at.
                Assert.Equal(ErrorCodes.ProjectAlreadyExists, Status(engine, "system.saveas", "Line1"));
                // A path whose last part (after a backslash) names the project.
                var exported = Path.Combine(engine.Root, "export\\Line2");
                foreach (var command in new[] { "save", "saveas Line2", "exportproject " + exported, "importproject " + exported, "deleteproject Line2", "loadproject Line1" })
                {
                    // Each status is paired with its command, so a failed assertion names the
                    // command that answered wrongly.
                    Assert.Equal((command, ErrorCodes.VISIONLIB_NO_LICENSE), (command, SetSystem(engine, command)));
                }

                // ExportProject, ImportProject and DeleteProject after their check.
                SetActiveProject(engine, "Line1");
                Behind(engine, helper =>
                {
                    helper.ExportActiveProject(exported);
                    helper.ImportProject(exported);
                });
                // listprojects gives no fixed order, so the names are sorted before being
                // compared.
                Assert.Equal("Line1,Line2", string.Join(",", Get(engine, "system.listprojects").Split(',').OrderBy(p => p)));
                Assert.True(File.Exists(Path.Combine(engine.System.ProjectDirectory, "Line2", "Blob1.tool")));
                Behind(engine, helper => helper.DeleteProject("Line2"));
                Assert.Equal("Line1", Get(engine, "system.listprojects"));
            }
        }

        [Fact]
        public void ToolAndProcessChangesAreRefusedWithoutALicenceAfterTheirOwnChecks()
        {
            using (var engine = new TestEngine())
            {
                var blob = engine.CreateTool<FindBlob>(1, "Blob1");
                engine.Processes.Add(new VisionProcess { Name = "P1", VisionTools = { blob } });
                // The first six entries pass their own checks and reach the licence refusal. The
                // rest fail earlier, each with an error code specific to the mistake.
                var expected = new[]
                {
                    ("createtool FindBlob 1 Blob2", ErrorCodes.VISIONLIB_NO_LICENSE),
                    ("copytool Blob1 Blob2", ErrorCodes.VISIONLIB_NO_LICENSE),
                    ("deletetool Blob1", ErrorCodes.VISIONLIB_NO_LICENSE),
                    ("createprocess P2", ErrorCodes.VISIONLIB_NO_LICENSE),
                    ("copyprocess P1 P2", ErrorCodes.VISIONLIB_NO_LICENSE),
                    ("deleteprocess P1", ErrorCodes.VISIONLIB_NO_LICENSE),
                    // The mistakes the commands catch before the licence check.
                    ("createtool FindBlob one Blob2", ErrorCodes.InternalError),
                    ("copytool Blob3 Blob2", ErrorCodes.InvalidToolName),
                    ("deletetool Blob3", ErrorCodes.InvalidToolName),
                    ("createprocess P1", ErrorCodes.InvalidArgument),
                    ("copyprocess P3 P2", ErrorCodes.InvalidArgument),
                    ("deleteprocess P3", ErrorCodes.InvalidProcessName),
                    ("updateprocess P3 Blob1", ErrorCodes.InvalidProcessName),
                };
                // Each entry is sent as SET system.<command> with the rest of the text as its
                // value.
                foreach (var (command, status) in expected)
                {
                    Assert.Equal((command, status), (command, SetSystem(engine, command)));
                }

                // After all the refusals the engine still has only Blob1 and P1, so none of the
                // refused commands changed anything.
                Assert.Equal("Blob1", Get(engine, "system.listtools"));
                Assert.Equal("P1", Get(engine, "system.listprocesses"));
                Assert.Equal(ErrorCodes.InvalidProcessName, Status(engine, "system.listprocess P3"));
            }
        }

        [Fact]
        public void UpdateProcessSetsTheToolsOfAProcessInOrder()
        {
            using (var engine = new TestEngine())
            {
                engine.CreateTool<FindBlob>(1, "Blob1");
                engine.CreateTool<FindBlob>(1, "Blob2");
                // CreateProcess's work after its check.
                engine.Processes.Add(new VisionProcess { Name = "P1" });
                Assert.Equal(string.Empty, Get(engine, "system.listprocess P1"));
                // Unknown names are skipped.
                Assert.Equal(ErrorCodes.Success, Status(engine, "system.updateprocess", "P1 Blob2 Blob3 Blob1"));
                Assert.Equal("Blob2,Blob1", Get(engine, "system.listprocess P1"));
            }
        }

        [Fact]
        public void CreateToolAndCopyToolWorkBehindTheLicenceCheck()
        {
            using (var engine = new TestEngine())
            {
                // Every type tooltypes offers is one createtool can create.
                var command = new CreateDeleteSystemCommand(engine.LogService, engine.System);
                // tooltypes separates its names with spaces.
                foreach (var name in Get(engine, "system.tooltypes").Split(' '))
                {
                    // FindCompatibleTypeName is a non-public instance method, so it is called by
                    // reflection. The full type name it returns is looked up in VisionSystem's
                    // assembly and must be a concrete IVisionTool.
                    var type = typeof(VisionSystem).Assembly.GetType((string)Invoke(command, "FindCompatibleTypeName", name));
                    Assert.True(type != null && !type.IsAbstract && typeof(IVisionTool).IsAssignableFrom(type), name);
                }

                // CopyVisionTool's work after its check.
                var blob = engine.CreateTool<FindBlob>(1, "Blob1");
                blob.Threshold = 77;
                // The clone keeps the threshold of 77 set on the original, which the later
                // Blob2.threshold query confirms once the clone is added under its new name.
                var copy = blob.Clone();
                copy.Name = "Blob2";
                engine.System.AddVisionTool(copy);
                Assert.Equal("FindBlob", Get(engine, "system.tooltype Blob2"));
                Assert.Equal("77", Get(engine, "Blob2.threshold"));
            }
        }

        [Fact]
        public void SerializeCommandsDescribeToolTypesAndProperties()
        {
            using (var engine = new TestEngine())
            {
                var types = Get(engine, "system.tooltypes").Split(' ');
                // Exactly 21 tool types are offered.
                Assert.Equal(21, types.Length);
                Assert.Contains("FindBlob", types);
                Assert.Contains("Acquire", types);
                // Types marked Browsable(false) are not offered.
                Assert.DoesNotContain("Finder", types);

                engine.CreateTool<FindBlob>(1, "Blob1");
                Assert.Equal("FindBlob", Get(engine, "system.tooltype Blob1"));
                var properties = Get(engine, "system.toolproperties Blob1").Split(' ');
                Assert.Contains("threshold", properties);
                // Every property name that toolproperties lists must also be readable with a
                // tool-property GET.
                Assert.All(properties, p => Assert.Equal(0, engine.Query("Blob1." + p).Status));
                // The answer starts with a space and gives bracketed fields in a fixed order:
                // Type, EnumValues (separated by spaces), Description and Category.
                Assert.Equal(" Type[ObjectType] EnumValues[LIGHT_OBJECT DARK_OBJECT] Description[Object Color (Dark or Light)] Category[3. Operation]",
                    Get(engine, "system.toolpropertyinfo Blob1 objectcolor"));

                Assert.Equal(ErrorCodes.MissingVisionTool, Status(engine, "system.tooltype Blob2"));
                Assert.Equal(ErrorCodes.MissingProperty, Status(engine, "system.toolpropertyinfo Blob1 colour"));
            }
        }

        [Fact]
        public void VersionCommandsAnswerTheVersions()
        {
            using (var engine = new TestEngine())
            {
                Assert.Equal(VisionSystem.ProtocolVersion.ToString(), Get(engine, "system.protocolversion"));
                Assert.Equal(typeof(VisionSystem).Assembly.GetName().Version.ToString(), Get(engine, "system.engineversion"));
                // engineversion can only be read: a SET is refused with InternalError.
                Assert.Equal(ErrorCodes.InternalError, Status(engine, "system.engineversion", "5.0.0.0"));
            }
        }

        [Fact]
        public void LicenceCommandsReportTheRefusingLicence()
        {
            using (var engine = new TestEngine())
            {
                // A fresh engine is unlicensed and has an empty licence text. The network names
                // and system identifier are answered exactly as the LicenseManager holds them,
                // with the names joined by commas.
                Assert.Equal("False", Get(engine, "system.islicensed"));
                Assert.Equal(string.Empty, Get(engine, "system.getlicense"));
                Assert.Equal(string.Join(",", engine.System.LicenseManager.NetworkNames), Get(engine, "system.getnetworknames"));
                Assert.Equal(engine.System.LicenseManager.SystemIdentifier, Get(engine, "system.getserverlicenseidentifier"));

                // A key the manager rejects gives LicenseInvalid, and the engine stays unlicensed.
                Assert.Equal(ErrorCodes.LicenseInvalid, Status(engine, "system.installlicense", "AAAA-BBBB-CCCC"));
                Assert.Equal("False", Get(engine, "system.islicensed"));
                Assert.Equal(ErrorCodes.InternalError, Status(engine, "system.changelicensenetwork", "no-such-network"));
            }
        }

        [Fact]
        public void AcquisitionSettingsCommandsKeepLevelsAndApplyTheCameraValues()
        {
            using (var engine = TestEngine.WithStandInCamera())
            {
                // The levels start at gain 100, contrast 120 and average white 0. A value that is
                // not a number gives InternalError and leaves the level at 120.
                Assert.Equal("100", Get(engine, "system.aqu_settings_gain_level"));
                Assert.Equal(ErrorCodes.Success, Status(engine, "system.aqu_settings_gain_level", "50"));
                Assert.Equal("50", Get(engine, "system.aqu_settings_gain_level"));
                Assert.Equal(ErrorCodes.InternalError, Status(engine, "system.aqu_settings_contrast_level", "high"));
                Assert.Equal("120", Get(engine, "system.aqu_settings_contrast_level"));
                Assert.Equal("0", Get(engine, "system.aqu_settings_average_white_level"));

                // apply copies the camera's values into the acquire tool (named in any case).
                engine.CreateTool<Acquire>(2, "Acq1");
                // The acquire tool's brightness is set to 10 first, so the 128 read back after
                // apply can only have come from the camera.
                Assert.Equal(ErrorCodes.Success, Status(engine, "Acq1.brightness", "10"));
                Assert.Equal(ErrorCodes.Success, Status(engine, "system.aqu_settings_apply", "ACQ1"));
                Assert.Equal("128", Get(engine, "Acq1.brightness"));
                Assert.Equal(ErrorCodes.ToolNotFoundError, Status(engine, "system.aqu_settings_apply", "Acq2"));

                // The auto-set starts, then ends with ArgumentError: its own tools are refused without a licence.
                Assert.Equal("1", Get(engine, "system.aqu_settings_auto_set 2"));
                var status = "1";
                // The status is polled up to 100 times, 50 ms apart (about five seconds), until it
                // stops answering "1". The final value is the integer form of an ErrorCodes
                // member.
                for (var i = 0; i < 100 && status == "1"; i++)
                {
                    Thread.Sleep(50);
                    status = Get(engine, "system.aqu_settings_auto_set_status");
                }

                Assert.Equal(((int)ErrorCodes.ArgumentError).ToString(), status);
            }
        }

        [Fact]
        public void HelpListsEverySystemCommandWithItsDescription()
        {
            using (var engine = new TestEngine())
            {
                // The trailing ';' is trimmed first, so Split returns no empty last entry.
                var entries = Get(engine, "system.help").TrimEnd(';').Split(';');
                // Each entry is a command name padded with spaces, then '-' and a description. The
                // name is the text before the first '-', with the padding removed.
                var names = entries.Select(e => e.Substring(0, e.IndexOf('-')).TrimEnd()).ToArray();
                // Exactly 61 distinct command names are listed.
                Assert.Equal(61, names.Distinct().Count());
                Assert.Contains("cameracount              -Returns the number of cameras available: system.cameracount", entries);
                Assert.Contains("loadimage", names);
                Assert.Contains("createtool", names);
                Assert.Contains("aqu_settings_apply", names);
                Assert.Equal("help                     -Return the available commands for the category", entries.Last());
                Assert.DoesNotContain(entries, e => e.EndsWith("-not implemented"));
                // version is not a system command, so it is refused with UNKNOWN_COMMAND.
                Assert.Equal(ErrorCodes.UNKNOWN_COMMAND, Status(engine, "system.version"));
            }
        }

        private static string Get(TestEngine engine, string query)
        {
            var reply = engine.Query(query);
            // The failure message names the query and the status it got, so a failing test shows
            // which command went wrong.
            Assert.True(reply.Status == 0, query + " answered " + reply.Status);
            return reply.Value;
        }

        /// <summary>
        /// A null value makes the query a GET and any other value, empty included, makes it a SET.
        /// The returned status is cast to ErrorCodes for comparison.
        /// </summary>
        private static ErrorCodes Status(TestEngine engine, string name, string value = null) => (ErrorCodes)engine.Query(name, value).Status;

        /// <summary>SET system.&lt;command&gt; with the arguments that follow the command's name.</summary>
        private static ErrorCodes SetSystem(TestEngine engine, string command)
        {
            // A limit of two parts keeps spaces inside the arguments: "saveas Line2" becomes
            // "saveas" and "Line2". A bare "save" is sent with an empty value so it is still a
            // SET.
            var parts = command.Split(new[] { ' ' }, 2);
            return Status(engine, "system." + parts[0], parts.Length > 1 ? parts[1] : string.Empty);
        }

        private static Bitmap SavedImage(TestEngine engine, int camera)
        {
            var file = Path.Combine(engine.Root, "saved" + camera + ".bmp");
            // saveimage writes the camera's image to saved<camera>.bmp under engine.Root, where it
            // is read back.
            Assert.Equal(ErrorCodes.Success, Status(engine, "system.saveimage", camera + " " + file));
            using (var bitmap = new Bitmap(file))
            {
                // The image is copied before the file-backed Bitmap is disposed. GDI+ keeps a file
                // locked while a Bitmap loaded from it is alive, so the copy releases
                // saved<camera>.bmp while the caller keeps the pixels.
                return new Bitmap(bitmap);
            }
        }

        /// <summary>Project work as VisionSystem runs it after its check: on the execution thread.</summary>
        private static void Behind(TestEngine engine, Action<ProjectHelper> work)
        {
            var helper = new ProjectHelper(engine.LogService, engine.System);
            // The helper is built on the test thread and handed to the execution manager through
            // the lambda.
            engine.System.ExecutionManager.Invoke(() => work(helper));
        }

        /// <summary>What SaveProjectAs does after its check.</summary>
        private static void SaveAs(TestEngine engine, string project)
        {
            // The active project name is set before saving, and projectname later answers with it.
            SetActiveProject(engine, project);
            Behind(engine, helper => helper.SaveActiveProjectAs(project));
        }

        /// <summary>
        /// ActiveProject is set through reflection with PropertyInfo.SetValue rather than by a
        /// command, since the commands that would set it are refused without a licence.
        /// </summary>
        private static void SetActiveProject(TestEngine engine, string project) => typeof(VisionSystem).GetProperty("ActiveProject").SetValue(engine.System, project);

        /// <summary>
        /// Finds a non-public instance method by name on the target's own type and calls it with
        /// the given arguments. It is used here for FindCompatibleTypeName.
        /// </summary>
        private static object Invoke(object target, string name, params object[] arguments) => target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, arguments);
    }
}
