// Plays EA's part in one short session, since EA itself does not run here: creates the add-in
// and calls its handlers as EA would. The add-in's own NLog.config does all the logging.
using System;
using System.Linq;

using EA;

namespace LL.EALogging.Example
{

	public static class Program
	{

		/// <summary>
		/// Opens the model whose connection string is the first argument and adds one element
		/// for each further argument, named by it
		/// </summary>
		public static void Main(string[] args)
		{
			// EA creates the add-in from its ProgId LL.EALogging.LoggingAddin.
			var addin = new LoggingAddin();
			var repository = new Repository
			{
				InstanceGUID = NewGuid(),
				ProjectGUID = NewGuid(),
				ConnectionString = args.Length > 0 ? args[0] : string.Empty
			};

			addin.EA_Connect(repository);
			addin.EA_OnPostInitialized(repository);
			addin.EA_FileOpen(repository);
			addin.EA_GetMenuItems(repository, "MainMenu", string.Empty);
			bool isEnabled = true;
			bool isChecked = false;
			addin.EA_GetMenuState(repository, "MainMenu", "-&EALogging", "About", ref isEnabled, ref isChecked);

			foreach (string name in args.Skip(1))
			{
				var element = new Element { ElementGUID = NewGuid(), Name = name };
				addin.EA_OnPreNewElement(repository, new EventProperties(
					new EventProperty { Name = "Type", Description = "The type of the new element", ObjectType = ObjectType.otElement, Value = "Class" },
					new EventProperty { Name = "Stereotype", Description = "Its stereotype", ObjectType = ObjectType.otElement, Value = string.Empty },
					new EventProperty { Name = "ParentID", Description = "The package it is added to", ObjectType = ObjectType.otPackage, Value = 1 }));
				addin.EA_OnPostNewElement(repository, new EventProperties(
					new EventProperty { Name = "ElementID", Description = "The new element", ObjectType = ObjectType.otElement, Value = element }));
				addin.EA_OnContextItemChanged(repository, element.ElementGUID, ObjectType.otElement);
			}

			addin.EA_FileClose(repository);
			addin.EA_OnPreExitInstance(repository);
			addin.EA_Disconnect();
		}

		private static string NewGuid()
		{
			return Guid.NewGuid().ToString("B").ToUpperInvariant();
		}
	}
}
