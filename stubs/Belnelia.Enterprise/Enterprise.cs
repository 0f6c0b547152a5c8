// Stand-in for the mMDM client library (Belnelia.Enterprise), not the real library: it keeps the
// data in an XML datastore file instead of the mMDM database, and has only the members that the
// admin tool calls. The alias configuration is the XML file mMDM/aliases.xml in the user's
// configuration folder:
//   <aliases><alias name="Plant" datastore="plant.xml" default="UserConnection" /></aliases>
// where datastore is the datastore file, relative to the alias file.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Belnelia.Enterprise.Repository;
using Belnelia.Enterprise.Workspace;

namespace Belnelia.Enterprise
{
	public enum ConfigurationType { User }

	public enum WorkspaceConnectionType { UserConnection }

	public interface IAliasDefinition
	{
		string Name { get; }
	}

	public interface IComponentSpecification
	{
		object GetConfigurationParameterValue(string name);
	}

	public interface IComponentServices
	{
		/// <summary>
		/// Resolves "Component.Collection", "Component.Collection.Name", "Component.Collection(ID)"
		/// or "Component.Collection("Name")" to the collection or definition, or null.
		/// </summary>
		object ParseIdentifier(Hashtable workspaceSettings, string identifier, DateTime time,
			out object workspace, out object identifiedRepositoryObject, out object identifiedObjectRepository);
	}

	/// <summary>
	/// The user's alias configuration.
	/// </summary>
	public class AliasConfiguration
	{
		private readonly string path = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "mMDM", "aliases.xml");

		public AliasConfiguration(ConfigurationType type)
		{
		}

		/// <summary>
		/// Returns the alias marked default for the connection type, or null when none is.
		/// </summary>
		public IAliasDefinition GetDefaultWorkspace(WorkspaceConnectionType type)
		{
			return Find(alias => (string)alias.Attribute("default") == type.ToString());
		}

		internal AliasDefinition Find(Func<XElement, bool> match)
		{
			XElement alias = File.Exists(path) ? XDocument.Load(path).Root.Elements("alias").FirstOrDefault(match) : null;
			return alias == null ? null : new AliasDefinition((string)alias.Attribute("name"),
				Path.Combine(Path.GetDirectoryName(path), (string)alias.Attribute("datastore")));
		}
	}

	internal class AliasDefinition : IAliasDefinition
	{
		internal AliasDefinition(string name, string datastore)
		{
			Name = name;
			Datastore = datastore;
		}

		public string Name { get; }

		internal string Datastore { get; }
	}

	/// <summary>
	/// A connection to the datastore of an alias.
	/// </summary>
	public class Connection
	{
		public IWorkspace Workspace { get; private set; }

		public void Open(string alias)
		{
			AliasDefinition definition = new AliasConfiguration(ConfigurationType.User).Find(a => (string)a.Attribute("name") == alias);
			if (definition == null)
			{
				throw new ArgumentException(string.Format("The alias \"{0}\" is not configured.", alias));
			}
			Workspace = new DatastoreWorkspace(definition.Datastore);
		}
	}

	/// <summary>
	/// A component of the workspace: a datastore element <component name="..."> whose
	/// <parameter name="..." value="..."> children are its configuration.
	/// </summary>
	public abstract class ComponentBase : IRepositoryController
	{
		internal readonly XElement Element;

		internal ComponentBase(XElement component)
		{
			Element = component;
		}

		public string Name => (string)Element.Attribute("name");

		public IComponentSpecification ComponentSpecification => new ComponentSpecification(Element);

		public abstract IRepository GetRepository(Hashtable settings, bool load);
	}

	internal class ComponentSpecification : IComponentSpecification
	{
		private readonly XElement component;

		internal ComponentSpecification(XElement component)
		{
			this.component = component;
		}

		public object GetConfigurationParameterValue(string name)
		{
			string value = (string)component.Elements("parameter")
				.FirstOrDefault(p => (string)p.Attribute("name") == name)?.Attribute("value");
			return value == null || name != "TimesliceMode" ? value : Enum.Parse<TimesliceMode>(value);
		}
	}
}
