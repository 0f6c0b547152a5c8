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

		private readonly string configHome = Directory.CreateTempSubdirectory("quavevik").FullName;

		private string DatastorePath => Path.Combine(configHome, "mMDM", "plant.xml");

		public void Dispose()
		{
			Directory.Delete(configHome, true);
		}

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
			var error = process.StandardError.ReadToEndAsync();
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return (process.ExitCode, output, error.Result);
		}

		[Fact]
		public void HelpPrintsTheSyntax()
		{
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
			Assert.EndsWith("Collection name list:\n  \"Equipment.Equipment\"\n  \"Material.Material\"\n", run.Output);
		}

		[Fact]
		public void NoDefaultAliasIsAnError()
		{
			WriteAlias(defaultType: "");

			var run = Run("/C");

			Assert.Equal(1, run.ExitCode);
			Assert.StartsWith("An error occurred. Cannot continue because no database workspace has been configured for mMDM.", run.Error);
		}

		[Fact]
		public void MissingDatastoreIsWrappedWithTheAlias()
		{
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

			var run = Run("Equipment.Equipment", "/MA", switchArg);

			Assert.Equal(1, run.ExitCode);
			Assert.Equal("An error occurred. " + message + "\n", run.Error);
			Assert.DoesNotContain("Initial settings", run.Output);
			Assert.Equal(before, File.ReadAllText(DatastorePath));
		}
	}
}
