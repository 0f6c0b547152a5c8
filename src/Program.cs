using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using log4net;
using log4net.Core;
using Belnelia.Enterprise;
using Belnelia.Enterprise.Workspace;
using Belnelia.Enterprise.Repository;

namespace Belnelia.BELRELIO.AdminTool
{
	class Program
	{
		#region Private_Data

		// This is the name of the log for this application
		private static readonly ILog diagnosticLog = LogManager.GetLogger(typeof(Program));

		// Max lines of stdio that will be logged when constructing a complete log of operation
		private const int MAX_LOG_LINES = 25;

		#endregion

		#region Entry_Point
		/// <summary>
		/// The main entry point of the program.
		/// </summary>
		/// <param name="args">Command-line args passed in.</param>
		/// <returns>Return code of 0 to indicate success and non-zero to indicate a failure.</returns>
		static int Main(string[] args)
		{
			// AppName is set before configuring log4net, so that layouts referring to it can
			// resolve it.
			GlobalContext.Properties["AppName"] = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
			// The config file beside the executable is watched, so logging changes made while the
			// tool runs take effect without a restart.
			log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(Assembly.GetEntryAssembly().Location + ".config"));
			LogHelper.Entering(diagnosticLog, Level.Debug);

			bool displayHelp = false;

			// Parse command line arguments
			string invalidEntries = "";
			string selectorSpec = "";
			bool mergeAll = false;
			bool mergeLast = false;
			bool pauseAfterOperation = false;
			bool listCollections = false;
			bool listOnly = false;
			bool silentMode = false;
			foreach (string arg in args)
			{
				string currArg = arg.Trim();
				if (string.IsNullOrEmpty(currArg) == false)
				{
					// Switches may start with '/' or '-' and are matched without regard to case.
					// Any other token is taken as the selectorSpec.
					if (currArg[0] == '/' || currArg[0] == '-')
					{
						// Note: the ': bool validArg' code below is for future extensibility;
						// it isn't really used other than to indicate an unrecognized option
						bool validArg = false;

						if (currArg.Length > 1)
						{
							string processArg = currArg.Substring(1).ToLower();
							if (processArg.Length == 1)
							{
								if (processArg == "?" || processArg == "h")
								{
									displayHelp = true;
									validArg = true;
								}
								else if (processArg == "l")
								{
									listOnly = true;
									validArg = true;
								}
								else if (processArg == "p")
								{
									pauseAfterOperation = true;
									validArg = true;
								}
								else if (processArg == "c")
								{
									listCollections = true;
									validArg = true;
								}
								else if (processArg == "s")
								{
									silentMode = true;
									validArg = true;
								}
							}
							else if (processArg.Length == 2)
							{
								if (processArg == "ma")
								{
									mergeAll = true;
									validArg = true;
								}
								else if (processArg == "ml")
								{
									mergeLast = true;
									validArg = true;
								}
							}
						}
						// An unrecognised switch adds an error instead of being ignored. That
						// keeps ExecuteCommand from running with a partly understood command line.
						if (validArg == false)
						{
							invalidEntries += string.Format("An invalid command line argument was specified. \"{0}\" is not valid.", currArg);
						}
						else if (mergeAll && mergeLast)
						{
							invalidEntries += "Conflicting arguments were specified. The arguments /MA and /ML are mutually exclusive.";
						}
					}
					else
					{
						if (string.IsNullOrEmpty(selectorSpec))
						{
							selectorSpec = currArg;
						}
						else
						{
							// Only one selectorSpec is accepted. Any further non-switch token
							// marks the run as invalid, and nothing is executed.
							invalidEntries += "Either more than one selectorSpec was specified or invalid command line syntax was specified.";
						}
					}
				}
			}

			if (silentMode == false)
			{
				// Log the program version information
				System.Diagnostics.FileVersionInfo appFileVersion = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileVersionInfo;
				Console.WriteLine("BelneLia mMDM Administration Tool Version {0}.", appFileVersion.FileVersion);
				Console.WriteLine("Copyright (C) Contoso Systems, Inc. All rights reserved.\n");
			}

			if (displayHelp == false)
			{
				if (string.IsNullOrEmpty(invalidEntries))
				{
					// Execute the primary operation
					try
					{
						if (string.IsNullOrEmpty(selectorSpec) == false)
						{
							// A run with no selectorSpec performs no merge. It may only list
							// collections when /C is given.
							ExecuteCommand(selectorSpec, mergeAll, listOnly, silentMode);
						}
						// In silent mode the collection list is suppressed too, since it is
						// written only to standard output.
						if (listCollections && silentMode == false)
						{
							ListCollections();
						}
					}
					catch (Exception ex)
					{
						// Up to two levels of inner exception are reported. OpenDefaultWorkspace
						// wraps connection failures, so the real cause is usually the inner one.
						if (ex.InnerException == null)
						{
							invalidEntries = string.Format("{0}\n{1}", ex.Message, ex.StackTrace);
						}
						else if (ex.InnerException.InnerException == null)
						{
							invalidEntries = string.Format("{0}\n{1}\n  Inner error: {2}\n{3}",
								ex.Message, ex.StackTrace, ex.InnerException.Message, ex.InnerException.StackTrace);
						}
						else
						{
							invalidEntries = string.Format("{0}\n{1}\n  Inner error: {2}\n{3}\n    Inner error: {4}\n{5}",
								ex.Message, ex.StackTrace, ex.InnerException.Message, ex.InnerException.StackTrace,
								ex.InnerException.InnerException.Message, ex.InnerException.InnerException.StackTrace);
						}
					}
				}
				if (string.IsNullOrEmpty(invalidEntries) == false)
				{
					Console.Error.WriteLine("An error occurred. {0}", invalidEntries);
					diagnosticLog.ErrorFormat("An error occurred. {0}", invalidEntries);
				}
			}
			else
			{
				Console.WriteLine("Contoso mMDM utility for advanced automated operations.\n\n" +
					"Syntax: QuaveVik.exe [selectorSpec] [[/MA] or [/ML]] [/L] [/?]\n" +
					"  where selectorSpec is a specfication that determines to which definitions\n" +
					"  in mMDM to apply this command. It can specify all definitions for a given\n" +
					"  collection, or specific definitions by name or ID. Wildcards are NOT\n" +
					"  supported.  Use double quotes if there are spaces or special characters.\n" +
					"\n" +
					"  DISCLAIMER! This tool can modify mMDM data via merging timeslices,\n" +
					"  which can result in loss of data. Backup your database, if needed.\n" +
					"\n" +
					"  Sample selectorSpec arguments:\n" +
					"    To select all definitions in the Equipment collection.\n" +
					"        Equipment.Equipment\n" +
					"    To select a specific definition by name or ID.\n" +
					"        Equipment.Equipment.Tank-101\n" +
					"        \"Equipment.Equipment.Oven 1-H\"\n" +
					"        Equipment.Equipment(100053)\n" +
					"        Equipment.Equipment(\"\"Tank-101\"\")\n" +
					"        \"Equipment.Equipment(\"\"Oven 1-M\"\")\"\n" +
					"    /MA - merge all timeslices into the latest one, resulting in one\n" +
					"          slice having the BeginTime of the oldest slice. Data for all\n" +
					"          other slices will be lost.\n" +
					"    /ML - merge the latest timeslice into the previous slice resulting\n" +
					"          in the loss of the previous slice. Thus, the BeginTime of the\n" +
					"          latest slice will equal that of the previous slice.\n" +
					"    /L  - lists the steps that would be taken by the command, but no\n" +
					"          data will actually be updated.\n" +
					"    /C  - lists the collection names suitable for selectorSpec.\n" +
					"    /S  - silent; no progress messages output, except for errors.\n" +
					"    /P  - pauses after operationto wait for user to press a key.");
			}

			if (pauseAfterOperation)
			{
				if (silentMode == false)
				{
					Console.WriteLine("\nPress any key to continue...");
				}
				// The pause happens even in silent mode, but the prompt is not shown, so the key
				// press is awaited without a message.
				Console.ReadKey(true);
			}

			LogHelper.Exiting(diagnosticLog, Level.Debug);

			// Return 0 to indicate success, return 1 to indicate failure
			return string.IsNullOrEmpty(invalidEntries) ? 0 : 1;
		}
		#endregion

		#region Private_Methods

		/// <summary>
		/// Method is used to list all possible collections to standard output.
		/// </summary>
		private static void ListCollections()
		{
			IWorkspace ws = OpenDefaultWorkspace();
			SortedList list = new SortedList();
			foreach (IRepositoryController rc in ws.ComponentNameList.Values)
			{
				IRepository repo = null;
				// For RepositoryControllerBase, an empty repository is enough to list collection
				// names without loading any data.
				if (rc is RepositoryControllerBase)
				{
					repo = ((RepositoryControllerBase)rc).CreateEmptyRepository();
				}
				else
				{
					repo = rc.GetRepository(null, true);
				}
				if (repo != null)
				{
					string rcName = rc.Name;
					foreach (IRepositoryItemCollection c in repo.Collections)
					{
						// Only timesliced collections are listed, because only those are valid
						// targets for merging. The named components and collections are excluded
						// explicitly.
						if (c is IGenericTimespanElementCollection &&
							rcName != "UnitOfMeasure" && rcName != "Version" && c.Name != "Alias" &&
							c.Name != "GlobalData" && c.Name != "CalculationEngine")
						{
							// SortedList orders the names and throws on a duplicate key. The
							// rcName + "." + c.Name combination is assumed to be unique.
							list.Add(rcName + "." + c.Name, null);
						}
					}
				}
			}

			string buffer = "";
			foreach (string key in list.Keys)
			{
				buffer += "\n  \"" + key + "\"";
			}
			Console.WriteLine("Collection name list:{0}", buffer);
		}

		/// <summary>
		/// This is the main app function that merges consecutive database timeslices.
		/// </summary>
		/// <param name="identifier">An identifier string that specifies the targeted mMDM definition or collection.</param>
		/// <param name="mergeAll">True if all timeslices should be collapsed into the last timeslice.
		/// If false, only the last timeslice should be kept and merged with the previous
		/// timeslice.</param>
		/// <param name="listOnly">True says to log what to do but don't actually do it.</param>
		/// <param name="silentMode">True says do not output anything to stdout.</param>
		private static void ExecuteCommand(string identifier, bool mergeAll, bool listOnly, bool silentMode)
		{
			string methodName = "";
			int methodCounter = 0;
			if (diagnosticLog.IsDebugEnabled)
			{
				methodName = MethodInfo.GetCurrentMethod().Name +
					(MethodInfo.GetCurrentMethod().IsStatic ? " (static)" : "");
				methodCounter = LogHelper.Entering(diagnosticLog, Level.Debug, null, methodName);
			}

			// Get a workspace so we can use it to get resolver services
			IWorkspace ws = OpenDefaultWorkspace();
			if (ws.IsWorkspaceReadOnly == false)
			{
				// Merging goes ahead only when the configured mode equals default(TimesliceMode).
				// GetTimesliceMode also returns that default when no Version component or no
				// TimesliceMode parameter exists, so a missing setting is handled the same as the
				// default mode.
				if (GetTimesliceMode(ws) == default(TimesliceMode))
				{
					// Get a new workspace with default values used for a Resolver workspace
					// This is required for the ParseIdentifier method requirements
					if (ws is IComponentServices)
					{
						// Resolve the provided identifier to a repository object
						Hashtable resolverWorkspaceSettings = new Hashtable();
						object workspace, identifiedRepositoryObject, identifiedObjectRepository;
						object objectIdentified = ((IComponentServices)ws).
							ParseIdentifier(resolverWorkspaceSettings, identifier, DateTime.UtcNow,
							out workspace, out identifiedRepositoryObject, out identifiedObjectRepository);
						// ParseIdentifier returns null when the spec matches nothing, and that
						// becomes an error rather than an empty run.
						if (objectIdentified != null)
						{
							// Get a list of repository items to merge
							List<IRepositoryItem> items = new List<IRepositoryItem>();
							// Work continues only when the resolved container is a timesliced
							// collection. The spec may name either a single definition or a whole
							// collection, and the collection case is expanded into its items.
							if (identifiedRepositoryObject is IGenericTimespanElementCollection)
							{
								if (objectIdentified is IRepositoryItem)
								{
									items.Add(objectIdentified as IRepositoryItem);
								}
								else if (objectIdentified is IGenericTimespanElementCollection)
								{
									foreach (IRepositoryItem item in (IGenericTimespanElementCollection)objectIdentified)
									{
										items.Add(item);
									}
								}

								// Iterate through all of the items to determine which need to be processed
								string logEntry = "";
								string diagnosticLogEntry = "";
								logEntry += string.Format("Initial settings: Mode: {0}, List Only: {1}.\n",
									mergeAll ? "MergeAll" : "MergeLast", listOnly.ToString());
								logEntry += string.Format("Found {0} items via spec \"{1}\".\n", items.Count, identifier);
								int numItemsUpdated = 0;
								List<IRepositoryItem> identifiedItems = new List<IRepositoryItem>();
								foreach (IRepositoryItem item in items)
								{
									ITimespanElement te = item as ITimespanElement;
									if (te != null)
									{
										// A null Elements is counted as zero slices. Only items
										// with two or more slices have anything to merge.
										int count = te.Elements == null ? 0 : te.Elements.Count();
										if (count > 1)
										{
											identifiedItems.Add(item);
											logEntry += string.Format("  Found {0} slices for item \"{1}\".\n", count, te.Name);
											// Once the buffered text runs past MAX_LOG_LINES
											// lines, it is flushed to the console and to the log,
											// and the buffer restarts, so each line is written
											// once. The diagnostic buffer restarts as
											// "Log continuing.".
											if (logEntry.Split('\n').Length > MAX_LOG_LINES)
											{
												if (silentMode == false)
												{
													Console.WriteLine(logEntry);
												}
												diagnosticLogEntry += logEntry;
												diagnosticLog.Info(diagnosticLogEntry);
												diagnosticLogEntry = "Log continuing.\n";
												logEntry = "";
											}
										}
									}
								}
								logEntry += string.Format("Found {0} items having multiple timeslices.\n", identifiedItems.Count);

								// Iterate through and process the list, if applicable
								foreach (IRepositoryItem item in identifiedItems)
								{
									ITimespanElement te = item as ITimespanElement;
									// listOnly is checked before MergeTimeslices, so in list-only
									// mode no item is modified and numItemsUpdated stays zero.
									if (listOnly == false && MergeTimeslices(te,
										identifiedRepositoryObject as IGenericTimespanElementCollection,
										mergeAll, silentMode, ref logEntry, ref diagnosticLogEntry))
									{
										numItemsUpdated++;
									}
								}

								// Commit our changes
								if (numItemsUpdated>0)
								{
									(workspace as IRepository).Update();
								}

								// Log final status
								logEntry += string.Format("\nUpdated {0} definitions in collection {1}.\nOperation complete.",
									numItemsUpdated, ((IGenericTimespanElementCollection)identifiedRepositoryObject).Name);
								if (silentMode == false)
								{
									Console.WriteLine(logEntry);
								}
								diagnosticLogEntry += logEntry;
								diagnosticLog.Info(diagnosticLogEntry);
							}
							else
							{
								throw new ApplicationException("The current operation is invalid because the selected item(s) are not of " +
									"a type that can be timesliced.");
							}
						}
						else
						{
							throw new ApplicationException(string.Format("No definitions were found that match the selectorSpec of \"{0}\".",
								identifier));
						}
					}
					else
					{
						throw new ApplicationException("The workspace does not support the IComponentServices interface as expected.");
					}
				}
				else
				{
					throw new ApplicationException("The current operation is invalid because the mMDM system is configured for " +
						"single timeslice mode.");
				}
			}
			else
			{
				throw new ApplicationException("The current operation is invalid because the workspace is configured as read-only.");
			}

			if (diagnosticLog.IsDebugEnabled)
			{
				LogHelper.Exiting(diagnosticLog, Level.Debug, null, methodName, methodCounter);
			}
		}

		/// <summary>
		/// Helper method for merging of timeslices.
		/// </summary>
		/// <param name="elem">Timeslice element for which to merge.</param>
		/// <param name="coll">Collection of items being merged.</param>
		/// <param name="mergeAll">Whether to merge all timeslices or just the latest two.</param>
		/// <param name="silentMode">Suppress logging if in silent mode.</param>
		/// <param name="standardLogEntry">Log entry meant for the standard console output.</param>
		/// <param name="diagnosticLogEntry">Log entry that is a lot more verbose, though not always used.</param>
		/// <returns>True if the timeslices were merged.</returns>
		private static bool MergeTimeslices(ITimespanElement elem, IGenericTimespanElementCollection coll,
			bool mergeAll, bool silentMode, ref string standardLogEntry, ref string diagnosticLogEntry)
		{
			// The last entry of Elements is taken as the newest slice, and its TimeBegin picks the
			// slice to modify. This assumes Elements is ordered oldest to newest and has at least
			// two entries, which ExecuteCommand checks before calling.
			ITimespanElement newestSlice = elem.Elements[elem.Elements.Count() - 1];
			TimespanElementBuilder leftBuilder = coll.Modify(elem, newestSlice.TimeBegin) as TimespanElementBuilder;
			TimespanBuilder builder = leftBuilder.TimespanBuilder;
			bool result = false;
			if (mergeAll)
			{
				// MergeAll moves the begin time of the newest slice back to LifetimeBegin, so that
				// one slice spans the whole lifetime. MergeLast instead folds only the newest
				// slice into the one before it.
				result = builder.ChangeTimes(leftBuilder, elem.LifetimeBegin);
			}
			else
			{
				result = builder.MergeLeft(leftBuilder);
			}

			if (result)
			{
				// The builder's changes affect the collection only after Create builds a new item
				// and Replace swaps it in for the old one. Nothing is written to the database
				// until the workspace Update call in ExecuteCommand.
				IRepositoryItem newItem = (IRepositoryItem)leftBuilder.Create();
				coll.Replace(elem, newItem);
				standardLogEntry += string.Format("  Performed operation \"{0}\" on definition {1}.\n",
					mergeAll ? "MergeAll" : "MergeLast", elem.Name);
				// This is the same overflow flush as in ExecuteCommand. It works on the shared
				// buffers passed by ref, so the line count includes the text not yet flushed.
				if (standardLogEntry.Split('\n').Length > MAX_LOG_LINES)
				{
					if (silentMode == false)
					{
						Console.WriteLine(standardLogEntry);
					}
					diagnosticLogEntry += standardLogEntry;
					diagnosticLog.Info(diagnosticLogEntry);
					diagnosticLogEntry = "Log continuing.\n";
					standardLogEntry = "";
				}
			}
			return result;
		}

		/// <summary>
		/// This function physically gets a workspace for the Direct Database datastore as configured via
		/// the default workspace.
		/// </summary>
		/// <returns>The mMDM workspace connection object.</returns>
		private static IWorkspace OpenDefaultWorkspace()
		{
			string methodName = "";
			int methodCounter = 0;
			if (diagnosticLog.IsDebugEnabled)
			{
				methodName = MethodInfo.GetCurrentMethod().Name +
					(MethodInfo.GetCurrentMethod().IsStatic ? " (static)" : "");
				methodCounter = LogHelper.Entering(diagnosticLog, Level.Debug, null, methodName);
			}
			IWorkspace ws = null;
			AliasConfiguration aliasConfig = new AliasConfiguration(ConfigurationType.User);
			string alias = "";
			IAliasDefinition aliasDefinition = aliasConfig.GetDefaultWorkspace(WorkspaceConnectionType.UserConnection);
			if (aliasDefinition != null)
			{
				alias = aliasDefinition.Name.Trim();
			}
			// A missing default alias, or one made only of whitespace, stops the run here before
			// any connection is attempted.
			if (string.IsNullOrEmpty(alias) == false)
			{
				// First Open Connection and Get Workspace
				try
				{
					Connection conn = new Connection();
					conn.Open(alias);
					ws = conn.Workspace;
					if (ws == null)
					{
						throw new ApplicationException("A null workspace object was unexpectedly returned.");
					}
				}
				catch (Exception x)
				{
					// Any failure while opening, including a null workspace, is wrapped with the
					// alias name so that the error identifies which workspace failed.
					throw new ApplicationException("Error opening mMDM workspace \"" + alias + "\".", x);
				}
			}
			else
			{
				throw new ApplicationException("Cannot continue because no database workspace has been configured for mMDM.  " +
					"Please use the mMDM Administrator tool to configure a Direct Database datastore type.");
			}
			if (diagnosticLog.IsDebugEnabled)
			{
				LogHelper.Exiting(diagnosticLog, Level.Debug, null, methodName, methodCounter);
			}
			return ws;
		}

		/// <summary>
		/// This function gets the time slice mode from the provided workspace object.
		/// </summary>
		/// <param name="ws">The workspace from which to get the timeslice mode.</param>
		/// <returns>The configured timeslice mode, or the default mode if none is configured.</returns>
		private static TimesliceMode GetTimesliceMode(IWorkspace ws)
		{
			TimesliceMode result = default(TimesliceMode);
			// Get the timeslice mode of the workspace
			object version = ws.ComponentNameList["Version"];
			if (version != null)
			{
				if (version is ComponentBase)
				{
					IComponentSpecification specification = (version as ComponentBase).ComponentSpecification;
					if (specification != null)
					{
						object rawTimesliceMode = specification.
							GetConfigurationParameterValue("TimesliceMode");
						// A parameter missing or of a different type leaves the default mode in
						// place.
						if (rawTimesliceMode is TimesliceMode)
						{
							result = (TimesliceMode)rawTimesliceMode;
						}
					}
				}
			}
			return result;
		}

		#endregion
	}
}
