// Stand-in for EA's interop assembly (Interop.EA), which is EA's own and ships only with EA.
// It holds only the types and members that the add-in uses, so that the add-in builds and runs
// without EA; the example plays EA's part and fills them.
using System.Collections;
using System.Collections.Generic;

namespace EA
{

	/// <summary>
	/// The kinds of item that EA names in its events
	/// </summary>
	public enum ObjectType
	{
		otNone,
		otPackage,
		otElement,
		otDiagram,
		otConnector,
		otAttribute,
		otMethod,
		otParameter
	}

	/// <summary>
	/// The model that EA has open
	/// </summary>
	public class Repository
	{
		public string InstanceGUID { get; set; }

		public string ProjectGUID { get; set; }

		public string ConnectionString { get; set; }
	}

	/// <summary>
	/// An element of the model
	/// </summary>
	public class Element
	{
		public string ElementGUID { get; set; }

		public string Name { get; set; }
	}

	/// <summary>
	/// One named value that EA hands to an event
	/// </summary>
	public class EventProperty
	{
		public string Name { get; set; }

		public string Description { get; set; }

		public ObjectType ObjectType { get; set; }

		public object Value { get; set; }
	}

	/// <summary>
	/// The values that EA hands to an event, filled when it is made
	/// </summary>
	public class EventProperties : IEnumerable
	{
		private readonly List<EventProperty> items;

		public EventProperties(params EventProperty[] items)
		{
			this.items = new List<EventProperty>(items);
		}

		public IEnumerator GetEnumerator()
		{
			return this.items.GetEnumerator();
		}
	}
}
