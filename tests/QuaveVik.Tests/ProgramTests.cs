/*
 * Each test writes only the configuration it needs through WriteAlias or WriteDatastore, then
 * calls Run, which starts the built tool as a separate dotnet process and returns its exit code
 * and both output streams. The tests then check that result and the datastore file. Slices reads a
 * definition back in a short text form, so that the effect of a merge can be compared as a string.
 * xUnit creates a new instance for every test, so each test gets its own temporary folder, which
 * Dispose removes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace QuaveVik.Tests
{
	/// <summary>
	/// Runs the built tool as a user does, on an alias file and datastore written into a
	/// temporary configuration folder.
	/// </summary>
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// Format template: {0} becomes the readOnly attribute and {1} the Version component's
		/// TimesliceMode value. Equipment.Equipment holds definitions with three, two and one
		/// slices, six in all. Notes is marked timesliced="false".
		/// </summary>
		private const string Datastore = @"<datastore readOnly=""{0}"">
  <component name=""Material""><collection name=""Material"" /><collection name=""GlobalData"" /><collection name=""CalculationEngine"" /></component>
  <component name=""Equipment"">
    <collection name=""Equipment"">
      <definition id=""100053"" name=""Tank-101""><slice begin=""2023-01-01T00:00:00Z"" v=""1"" /><slice begin=""2024-01-01T00:00:00Z"" v=""2"" /><slice begin=""2025-01-01T00:00:00Z"" v=""3"" /></definition>
      <definition id=""100054"" name=""Oven 1-H""><slice begin=""2024-03-01T00:00:00Z"" v=""1"" /><slice begin=""2025-06-01T00:00:00Z"" v=""2"" /></definition>
      <definition id=""100055"" name=""Mixer 7""><slice begin=""2024-05-01T00:00:00Z"" v=""1"" /></definition>
    </collection>
    <collection name=""Notes"" timesliced=""false""><definition id=""1"" name=""Note"" /></collection>
    <collection name=""Alias"" />
  </component>
  <component name=""Version""><parameter name=""TimesliceMode"" value=""{1}"" /><collection name=""Version"" /></component>
  <component name=""UnitOfMeasure""><collection name=""UnitOfMeasure"" /></component>
</datastore>";

		/// <summary>
		/// Run points XDG_CONFIG_HOME here; .NET on Unix takes SpecialFolder.ApplicationData from
		/// it, so the tool looks for mMDM/aliases.xml inside this folder.
		/// </summary>
		private readonly string configHome = Directory.CreateTempSubdirectory("quavevik").FullName;

		private string DatastorePath => Path.Combine(configHome, "mMDM", "plant.xml");

		public void Dispose()
		{
			Directory.Delete(configHome, true);
		}

		/// <summary>
		/// An empty defaultType leaves the alias without the UserConnection default. The mMDM
		/// folder is created first because WriteAllText does not create folders.
		/// </summary>
		private void WriteAlias(string defaultType = "UserConnection")
		{
			Directory.CreateDirectory(Path.GetDirectoryName(DatastorePath));
			File.WriteAllText(Path.Combine(configHome, "mMDM", "aliases.xml"),
				$"<aliases><alias name=\"Plant\" datastore=\"plant.xml\" default=\"{defaultType}\" /></aliases>");
		}

		private void WriteDatastore(bool readOnly = false, string timesliceMode = "MultipleTimeslice")
		{
			WriteAlias();
			File.WriteAllText(DatastorePath, string.Format(Datastore, readOnly ? "true" : "false", timesliceMode));
		}

		private (int ExitCode, string Output, string Error) Run(params string[] args)
		{
			ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "QuaveVik.dll"));
			args.ToList().ForEach(start.ArgumentList.Add);
			start.Environment["XDG_CONFIG_HOME"] = configHome;
			using Process process = Process.Start(start);
			// Standard error is drained on a separate task while standard output is read here, so
			// the child cannot block on a full error pipe while this side waits for output to end.
			var error = process.StandardError.ReadToEndAsync();
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return (process.ExitCode, output, error.Result);
		}

		/// <summary>
		/// Gives each slice as year:v in file order; before any run, Tank-101 gives "2023:1 2024:2
		/// 2025:3". Single fails the test if the name is missing or repeated.
		/// </summary>
		private string Slices(string name)
		{
			XElement definition = XDocument.Load(DatastorePath).Descendants("definition").Single(d => (string)d.Attribute("name") == name);
			return string.Join(" ", definition.Elements("slice").Select(s => s.Attribute("begin").Value.Substring(0, 4) + ":" + s.Attribute("v").Value));
		}

		[Fact]
		public void HelpPrintsTheSyntax()
		{
			// No alias or datastore is written, so help must work without any configuration and
			// print nothing to standard error.
			var run = Run("/?");

			Assert.Equal(0, run.ExitCode);
			Assert.Contains("Syntax: QuaveVik.exe [selectorSpec] [[/MA] or [/ML]] [/L] [/?]", run.Output);
			Assert.Equal("", run.Error);
		}

		[Fact]
		public void CollectionListIsSortedAndHoldsOnlyMergeableCollections()
		{
			WriteDatastore();

			var run = Run("/C");

			Assert.Equal(0, run.ExitCode);
			// The list ends the output, in name order, and holds only these two of the template's
			// collections.
			Assert.EndsWith("Collection name list:\n  \"Equipment.Equipment\"\n  \"Material.Material\"\n", run.Output);
		}

		[Fact]
		public void NoDefaultAliasIsAnError()
		{
			// The alias file exists, but no alias is marked as the default for UserConnection.
			WriteAlias(defaultType: "");

			var run = Run("/C");

			Assert.Equal(1, run.ExitCode);
			Assert.StartsWith("An error occurred. Cannot continue because no database workspace has been configured for mMDM.", run.Error);
		}

		[Fact]
		public void MissingDatastoreIsWrappedWithTheAlias()
		{
			// The alias resolves, but plant.xml is never written, so the error must name the alias
			// and carry the file error as its inner error.
			WriteAlias();

			var run = Run("/C");

			Assert.Equal(1, run.ExitCode);
			Assert.StartsWith("An error occurred. Error opening mMDM workspace \"Plant\".", run.Error);
			Assert.Contains("  Inner error: Could not find file '" + DatastorePath + "'.", run.Error);
		}

		[Theory]
		[InlineData("/X", "An invalid command line argument was specified. \"/X\" is not valid.")]
		[InlineData("/ML", "Conflicting arguments were specified. The arguments /MA and /ML are mutually exclusive.")]
		public void InvalidCommandLineRunsNothing(string switchArg, string message)
		{
			WriteDatastore();
			string before = File.ReadAllText(DatastorePath);

			// Both bad switches must be rejected before any work starts: no "Initial settings"
			// line appears and the datastore text stays the same.
			var run = Run("Equipment.Equipment", "/MA", switchArg);

			Assert.Equal(1, run.ExitCode);
			Assert.Equal("An error occurred. " + message + "\n", run.Error);
			Assert.DoesNotContain("Initial settings", run.Output);
			Assert.Equal(before, File.ReadAllText(DatastorePath));
		}

		[Fact]
		public void MergeLastFoldsTheNewestSliceIntoThePreviousOne()
		{
			WriteDatastore();

			var run = Run("Equipment.Equipment.Tank-101", "/ML");

			Assert.Equal(0, run.ExitCode);
			Assert.Contains("Found 1 items having multiple timeslices.\n  Performed operation \"MergeLast\" on definition Tank-101.\n", run.Output);
			Assert.Contains("Updated 1 definitions in collection Equipment.", run.Output);
			// The newest slice keeps v=3 and takes the 2024 begin of the slice it absorbs, so
			// "2023:1 2024:2 2025:3" becomes "2023:1 2024:3".
			Assert.Equal("2023:1 2024:3", Slices("Tank-101"));
		}

		[Fact]
		public void MergeAllLeavesOneSliceFromTheOldestBegin()
		{
			WriteDatastore();

			var run = Run("Equipment.Equipment", "/MA");

			Assert.Equal(0, run.ExitCode);
			Assert.Contains("Updated 2 definitions in collection Equipment.", run.Output);
			// One slice is left per definition, with the newest values and the oldest begin. Mixer
			// 7 already had one slice, so only two definitions count as updated.
			Assert.Equal("2023:3", Slices("Tank-101"));
			Assert.Equal("2024:2", Slices("Oven 1-H"));
			Assert.Equal("2024:1", Slices("Mixer 7"));
		}

		[Fact]
		public void ListOnlyChangesNothing()
		{
			WriteDatastore();
			string before = File.ReadAllText(DatastorePath);

			var run = Run("Equipment.Equipment", "/MA", "/L");

			Assert.Equal(0, run.ExitCode);
			// With /L the two multi-slice definitions are found, but no operation line follows and
			// the file is not saved.
			Assert.Contains("Found 2 items having multiple timeslices.\n\nUpdated 0 definitions in collection Equipment.", run.Output);
			Assert.Equal(before, File.ReadAllText(DatastorePath));
		}

		/// <summary>
		/// The rows cover four selector forms: a dotted name containing a space, a numeric id in
		/// parentheses, a quoted name, and the whole collection. With no switch the last slice is
		/// merged, and each updated definition loses one of the six slices, so 6 - updated slices
		/// remain.
		/// </summary>
		[Theory]
		[InlineData("Equipment.Equipment.Oven 1-H", "Oven 1-H", "2024:2", 1)]
		[InlineData("Equipment.Equipment(100053)", "Tank-101", "2023:1 2024:3", 1)]
		[InlineData("Equipment.Equipment(\"Tank-101\")", "Tank-101", "2023:1 2024:3", 1)]
		[InlineData("Equipment.Equipment", "Tank-101", "2023:1 2024:3", 2)]
		public void SelectorSpecChoosesWhatIsMerged(string spec, string name, string slices, int updated)
		{
			WriteDatastore();

			var run = Run(spec);

			Assert.Equal(0, run.ExitCode);
			Assert.Contains($"Updated {updated} definitions in collection Equipment.", run.Output);
			Assert.Equal(slices, Slices(name));
			Assert.Equal(6 - updated, XDocument.Load(DatastorePath).Descendants("slice").Count());
		}

		/// <summary>
		/// Each row triggers one refusal: a read-only workspace, SingleTimeslice mode, a name that
		/// matches no definition, and a plain collection.
		/// </summary>
		[Theory]
		[InlineData(true, "MultipleTimeslice", "Equipment.Equipment", "The current operation is invalid because the workspace is configured as read-only.")]
		[InlineData(false, "SingleTimeslice", "Equipment.Equipment", "The current operation is invalid because the mMDM system is configured for single timeslice mode.")]
		[InlineData(false, "MultipleTimeslice", "Equipment.Equipment.Nobody", "No definitions were found that match the selectorSpec of \"Equipment.Equipment.Nobody\".")]
		[InlineData(false, "MultipleTimeslice", "Equipment.Notes", "The current operation is invalid because the selected item(s) are not of a type that can be timesliced.")]
		public void RefusedRunChangesNothing(bool readOnly, string timesliceMode, string spec, string message)
		{
			WriteDatastore(readOnly, timesliceMode);
			string before = File.ReadAllText(DatastorePath);

			var run = Run(spec, "/MA");

			Assert.Equal(1, run.ExitCode);
			Assert.StartsWith("An error occurred. " + message + "\n", run.Error);
			Assert.Equal(before, File.ReadAllText(DatastorePath));
		}

		[Fact]
		public void LongRunPrintsEachLineOnce()
		{
			WriteAlias();
			File.WriteAllText(DatastorePath, "<datastore><component name=\"Plant\"><collection name=\"Big\">" +
				string.Concat(Enumerable.Range(0, 30).Select(i => $"<definition id=\"{i}\" name=\"D{i}\">" +
					"<slice begin=\"2024-01-01T00:00:00Z\" v=\"1\" /><slice begin=\"2025-01-01T00:00:00Z\" v=\"2\" /></definition>")) +
				"</collection></component></datastore>");

			var run = Run("Plant.Big");

			// The item lines are those indented by two spaces. 60 of them for 30 definitions means
			// two per definition, and equal distinct and total counts mean no line was printed
			// twice.
			string[] itemLines = run.Output.Split('\n').Where(line => line.StartsWith("  ")).ToArray();
			Assert.Equal(60, itemLines.Distinct().Count());
			Assert.Equal(60, itemLines.Length);
			Assert.Contains("Updated 30 definitions in collection Big.", run.Output);
		}
	}
}
