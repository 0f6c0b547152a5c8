// Stand-in for the mMDM client library's repository (Belnelia.Enterprise.Repository), not the
// real library. In the XML datastore a component holds its collections and definitions:
//   <component name="Equipment">
//     <collection name="Equipment">            (timesliced="false" marks a plain collection)
//       <definition id="100053" name="Tank-101">
//         <slice begin="2024-01-01T00:00:00Z" Capacity="500" />   (other attributes are its values)
// A definition's slices are ordered by their begin times.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Belnelia.Enterprise.Repository
{
	/// <summary>
	/// Set as the Version component's TimesliceMode parameter; the default allows merging.
	/// </summary>
	public enum TimesliceMode { MultipleTimeslice, SingleTimeslice }

	public interface IRepositoryController
	{
		string Name { get; }

		IRepository GetRepository(Hashtable settings, bool load);
	}

	public interface IRepository
	{
		IEnumerable<IRepositoryItemCollection> Collections { get; }

		/// <summary>
		/// Writes every change back to the datastore file.
		/// </summary>
		void Update();
	}

	public interface IRepositoryItemCollection
	{
		string Name { get; }
	}

	/// <summary>
	/// A timesliced collection; it enumerates its definitions.
	/// </summary>
	public interface IGenericTimespanElementCollection : IRepositoryItemCollection, IEnumerable
	{
		/// <summary>
		/// Gives a TimespanElementBuilder for the element's slice that begins at the time.
		/// </summary>
		object Modify(ITimespanElement element, DateTime time);

		void Replace(object oldItem, object newItem);
	}

	public interface IRepositoryItem
	{
	}

	public interface ITimespanElement
	{
		string Name { get; }

		DateTime TimeBegin { get; }

		DateTime LifetimeBegin { get; }

		/// <summary>
		/// The timeslices, oldest to newest; null for a timeslice itself.
		/// </summary>
		IList<ITimespanElement> Elements { get; }
	}

	public class RepositoryControllerBase : ComponentBase
	{
		internal RepositoryControllerBase(XElement component) : base(component)
		{
		}

		/// <summary>
		/// Gives the component's collections without their definitions.
		/// </summary>
		public IRepository CreateEmptyRepository()
		{
			XElement empty = new XElement(Element);
			empty.Descendants("definition").Remove();
			return new Repository(empty);
		}

		public override IRepository GetRepository(Hashtable settings, bool load)
		{
			return new Repository(Element);
		}
	}

	internal class Repository : IRepository
	{
		private readonly XElement component;

		internal Repository(XElement component)
		{
			this.component = component;
		}

		public IEnumerable<IRepositoryItemCollection> Collections => component.Elements("collection")
			.Select(c => (bool?)c.Attribute("timesliced") == false ? new RepositoryItemCollection(c) : new TimespanElementCollection(c))
			.ToList();

		public void Update()
		{
			XDocument datastore = component.Document;
			datastore.Save(new Uri(datastore.BaseUri).LocalPath);
		}
	}

	internal class RepositoryItemCollection : IRepositoryItemCollection
	{
		protected readonly XElement Element;

		internal RepositoryItemCollection(XElement collection)
		{
			Element = collection;
		}

		public string Name => (string)Element.Attribute("name");

		internal TimespanElement Find(string attribute, string value)
		{
			XElement definition = Element.Elements("definition").FirstOrDefault(d => (string)d.Attribute(attribute) == value);
			return definition == null ? null : new TimespanElement(definition);
		}
	}

	internal class TimespanElementCollection : RepositoryItemCollection, IGenericTimespanElementCollection
	{
		internal TimespanElementCollection(XElement collection) : base(collection)
		{
		}

		public IEnumerator GetEnumerator()
		{
			return Element.Elements("definition").Select(d => new TimespanElement(d)).ToList().GetEnumerator();
		}

		public object Modify(ITimespanElement element, DateTime time)
		{
			return new TimespanElementBuilder(new XElement(((TimespanElement)element).Element), time);
		}

		public void Replace(object oldItem, object newItem)
		{
			((TimespanElement)oldItem).Element.ReplaceWith(((TimespanElement)newItem).Element);
		}
	}

	/// <summary>
	/// A definition: its name and id attributes, and its slices.
	/// </summary>
	internal class TimespanElement : IRepositoryItem, ITimespanElement
	{
		internal readonly XElement Element;

		internal TimespanElement(XElement definition)
		{
			Element = definition;
		}

		public string Name => (string)Element.Attribute("name");

		public DateTime TimeBegin => LifetimeBegin;

		public DateTime LifetimeBegin => Elements[0].TimeBegin;

		public IList<ITimespanElement> Elements => Timeslice.Ordered(Element)
			.Select(s => (ITimespanElement)new Timeslice(this, s)).ToList();
	}

	internal class Timeslice : ITimespanElement
	{
		private readonly TimespanElement definition;
		private readonly XElement slice;

		internal Timeslice(TimespanElement definition, XElement slice)
		{
			this.definition = definition;
			this.slice = slice;
		}

		public string Name => definition.Name;

		public DateTime TimeBegin => Begin(slice);

		public DateTime LifetimeBegin => definition.LifetimeBegin;

		public IList<ITimespanElement> Elements => null;

		internal static DateTime Begin(XElement slice) => (DateTime)slice.Attribute("begin");

		internal static IEnumerable<XElement> Ordered(XElement definition) => definition.Elements("slice").OrderBy(Begin);
	}

	/// <summary>
	/// Builds a changed copy of a definition, starting from the slice it was made for.
	/// </summary>
	public class TimespanElementBuilder
	{
		internal readonly XElement Slice;

		internal TimespanElementBuilder(XElement definition, DateTime time)
		{
			Slice = definition.Elements("slice").First(s => Timeslice.Begin(s) == time);
			TimespanBuilder = new TimespanBuilder(definition);
		}

		/// <summary>
		/// The builder of the definition's whole timespan.
		/// </summary>
		public TimespanBuilder TimespanBuilder { get; }

		public object Create()
		{
			return new TimespanElement(TimespanBuilder.Definition);
		}
	}

	public class TimespanBuilder
	{
		internal readonly XElement Definition;

		internal TimespanBuilder(XElement definition)
		{
			Definition = definition;
		}

		/// <summary>
		/// Moves the slice's begin to the time, dropping the older slices that it then covers.
		/// </summary>
		/// <returns>True when the timespan changed.</returns>
		public bool ChangeTimes(TimespanElementBuilder sliceBuilder, DateTime begin)
		{
			DateTime current = Timeslice.Begin(sliceBuilder.Slice);
			if (current == begin)
			{
				return false;
			}
			Definition.Elements("slice").Where(s => Timeslice.Begin(s) >= begin && Timeslice.Begin(s) < current).Remove();
			sliceBuilder.Slice.SetAttributeValue("begin", begin);
			return true;
		}

		/// <summary>
		/// Folds the slice into the one before it: the slice keeps its values and takes that one's begin.
		/// </summary>
		/// <returns>True when there was a slice before it.</returns>
		public bool MergeLeft(TimespanElementBuilder sliceBuilder)
		{
			XElement previous = Timeslice.Ordered(Definition).LastOrDefault(s => Timeslice.Begin(s) < Timeslice.Begin(sliceBuilder.Slice));
			if (previous == null)
			{
				return false;
			}
			sliceBuilder.Slice.SetAttributeValue("begin", Timeslice.Begin(previous));
			previous.Remove();
			return true;
		}
	}
}
