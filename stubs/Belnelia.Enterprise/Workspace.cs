// Stand-in for the mMDM client library's workspace (Belnelia.Enterprise.Workspace), not the real
// library: the workspace is one XML datastore file,
//   <datastore readOnly="false"><component name="..."> ... </component></datastore>
// with the components described in Enterprise.cs and Repository.cs.
using System;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Belnelia.Enterprise.Repository;

namespace Belnelia.Enterprise.Workspace
{
	public interface IWorkspace
	{
		bool IsWorkspaceReadOnly { get; }

		/// <summary>
		/// The components by name; each is an IRepositoryController.
		/// </summary>
		Hashtable ComponentNameList { get; }
	}

	internal class DatastoreWorkspace : IWorkspace, IComponentServices
	{
		private static readonly Regex identifierFormat = new Regex(@"^([^.(]+)\.([^.(]+)(?:\.(.+)|\((?:""(.+)""|(\d+))\))?$");

		private readonly XElement datastore;

		internal DatastoreWorkspace(string path)
		{
			datastore = XDocument.Load(path, LoadOptions.SetBaseUri).Root;
			foreach (XElement component in datastore.Elements("component"))
			{
				ComponentNameList[(string)component.Attribute("name")] = new RepositoryControllerBase(component);
			}
		}

		public bool IsWorkspaceReadOnly => (bool?)datastore.Attribute("readOnly") == true;

		public Hashtable ComponentNameList { get; } = new Hashtable();

		public object ParseIdentifier(Hashtable workspaceSettings, string identifier, DateTime time,
			out object workspace, out object identifiedRepositoryObject, out object identifiedObjectRepository)
		{
			workspace = identifiedRepositoryObject = identifiedObjectRepository = null;
			Match match = identifierFormat.Match(identifier);
			IRepository repository = match.Success ?
				(ComponentNameList[match.Groups[1].Value] as IRepositoryController)?.GetRepository(workspaceSettings, true) : null;
			RepositoryItemCollection collection = repository?.Collections
				.FirstOrDefault(c => c.Name == match.Groups[2].Value) as RepositoryItemCollection;
			if (collection == null)
			{
				return null;
			}
			workspace = identifiedObjectRepository = repository;
			identifiedRepositoryObject = collection;
			if (match.Groups[5].Success)
			{
				return collection.Find("id", match.Groups[5].Value);
			}
			string name = match.Groups[3].Success ? match.Groups[3].Value : match.Groups[4].Value;
			return name == "" ? collection : collection.Find("name", name);
		}
	}
}
