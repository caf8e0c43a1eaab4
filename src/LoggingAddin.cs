/*
 * A COM-visible add-in that answers each EA callback by logging the call and then returning a
 * fixed value, without acting on the model. The constructor points NLog at an NLog.config file
 * beside the add-in assembly, unless an XML configuration is already loaded. Each handler passes
 * its own arguments to LogCall, which reads the calling method's name and parameter names from the
 * stack and pairs them by position with those values. GetStringValue turns EventProperties,
 * Repository and Element objects into indented brace blocks, masking any password in the
 * repository connection string. Each entry goes to the NLog logger and to the Debug output, and
 * any exception raised while logging is caught inside LogCall.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

using EA;
using NLog;
using NLog.Config;

using Debug = System.Diagnostics.Debug;


namespace LL.EALogging
{

	/// <summary>
	/// EA Add-In class that logs every call it receives from EA
	/// </summary>
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
	public class LoggingAddin
	{
		/// <summary>
		/// Assigned once in the constructor, after the configuration check, so it is created under
		/// whichever configuration is in effect by then; LogCall writes every entry through it at
		/// Debug level.
		/// </summary>
		private readonly Logger logger;

		public LoggingAddin()
		{
			// The configuration is replaced only when none exists or the current one is not
			// XML-based; an XML configuration loaded earlier is kept as it is.
			if (LogManager.Configuration == null || !(LogManager.Configuration is XmlLoggingConfiguration))
			{
				// Uses the directory of this assembly, so NLog.config is looked for next to the
				// add-in DLL rather than in the current working directory.
				var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				LogManager.Configuration = new XmlLoggingConfiguration(Path.Combine(dir, "NLog.config"));
				// Makes loggers that were created before this point switch to the configuration
				// just loaded.
				LogManager.ReconfigExistingLoggers();
			}

			this.logger = LogManager.GetCurrentClassLogger();
		}

		#region Interface for EA_Add-ins

		public string EA_Connect(Repository repository)
		{
			// Every handler passes its arguments in the same order and number as its own
			// parameters, because LogCall matches values to the reflected parameter names by
			// index.
			LogCall(repository);

			return string.Empty;
		}

		public void EA_Disconnect()
		{
			LogCall();
		}

		public object EA_GetMenuItems(Repository repository, String location, String menuName)
		{
			LogCall(repository, location, menuName);

			// Returns null after logging, so this add-in supplies no menu items of its own.
			return null;
		}

		public void EA_GetMenuState(Repository repository, String location, String menuName, String itemName,
										 ref bool isEnabled, ref bool isChecked)
		{
			// The ref flags are logged by value and never assigned, so EA gets them back
			// unchanged.
			LogCall(repository, location, menuName, itemName, isEnabled, isChecked);
		}

		public void EA_MenuClick(Repository repository, String location, String menuName, String itemName)
		{
			LogCall(repository, location, menuName, itemName);
		}

		/// <summary>
		/// An EA Add-In can implement a line item in an Output tab
		/// </summary>
		/// <param name="repository"></param>
		/// <param name="tabName"></param>
		/// <param name="lineText"></param>
		/// <param name="id"></param>
		public void EA_OnOutputItemClicked(Repository repository, string tabName, string lineText, long id)
		{
			// The long id is boxed into the params array, and GetStringValue renders it through
			// ToString.
			LogCall(repository, tabName, lineText, id);
		}

		/// <summary>
		/// An EA Add-In can implement a line item in an Output tab
		/// </summary>
		/// <param name="repository"></param>
		/// <param name="tabName"></param>
		/// <param name="lineText"></param>
		/// <param name="id"></param>
		public void EA_OnOutputItemDoubleClicked(Repository repository, string tabName, string lineText, long id)
		{
			LogCall(repository, tabName, lineText, id);
		}

		public void EA_ShowHelp(Repository repository, string location, string menuName, string itemName)
		{
			LogCall(repository, location, menuName, itemName);
		}

		public string EA_OnRetrieveModelTemplate(Repository repository, string location)
		{
			LogCall(repository, location);

			return string.Empty;
		}

		public void EA_OnTabChanged(Repository repository, string tabName, int diagramId)
		{
			// For example, a call with tabName "Diagram" and diagramId 5 logs the lines "tabName =
			// Diagram" and "diagramId = 5".
			LogCall(repository, tabName, diagramId);
		}

		// file events
		public void EA_FileOpen(Repository repository)
		{
			LogCall(repository);
		}

		public void EA_FileClose(Repository repository)
		{
			LogCall(repository);
		}

		public void EA_FileNew(Repository repository)
		{
			LogCall(repository);
		}

		public void EA_OnPostCloseDiagram(Repository repository, int diagramId)
		{
			LogCall(repository, diagramId);
		}

		public void EA_OnPostOpenDiagram(Repository repository, int diagramId)
		{
			LogCall(repository, diagramId);
		}

		public void EA_OnPreExitInstance(Repository repository)
		{
			LogCall(repository);
		}

		public void EA_OnPostInitialized(Repository repository)
		{
			LogCall(repository);
		}

		public bool EA_OnPostTransform(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			// Returns true, the same value every Pre handler below returns.
			return true;
		}

		public bool EA_OnPreDeleteAttribute(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return true;
		}

		public bool EA_OnPreDeleteMethod(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return true;
		}

		public bool EA_OnPreDeleteElement(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return true;
		}

		public bool EA_OnPreDeleteConnector(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return true;
		}

		public bool EA_OnPreDeleteDiagram(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return true;
		}

		public bool EA_OnPreDeletePackage(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return true;
		}

		public bool EA_OnPreDeleteGlossaryTerm(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return true;
		}

		public bool EA_OnPreNewElement(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return true;
		}

		public bool EA_OnPreNewConnector(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return true;
		}

		public bool EA_OnPreNewDiagram(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return true;
		}

		public bool EA_OnPreNewDiagramObject(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return true;
		}

		public bool EA_OnPreNewAttribute(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return true;
		}

		public bool EA_OnPreNewMethod(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return true;
		}

		public bool EA_OnPreNewPackage(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return true;
		}

		public bool EA_OnPreNewGlossaryTerm(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return true;
		}

		/// <summary>
		/// Returns true like the other Pre handlers, so that EA goes on with the drop itself.
		/// </summary>
		public bool EA_OnPreDropFromTree(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return true;
		}

		public bool EA_OnPostNewElement(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			// Returns false, which is also what each EA_OnPostNew handler below returns, while
			// EA_OnPostTransform and EA_OnPostActivateTechnology return true.
			return false;
		}

		public bool EA_OnPostNewConnector(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return false;
		}

		public bool EA_OnPostNewDiagram(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return false;
		}

		public bool EA_OnPostNewDiagramObject(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return false;
		}

		public bool EA_OnPostNewAttribute(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return false;
		}

		public bool EA_OnPostNewMethod(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return false;
		}

		public bool EA_OnPostNewPackage(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return false;
		}

		public bool EA_OnPostNewGlossaryTerm(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return false;
		}

		/// <summary>
		/// Returns an empty string.
		/// </summary>
		public object EA_OnInitializeTechnologies(Repository repository)
		{
			LogCall(repository);

			// http://sparxsystems.com/enterprise_architect_user_guide/9.3/automation/add-ins-and-mdg-technologies.html

			return string.Empty;
		}

		/// <summary>
		/// Passing false to Obsolete means callers of this method get a compiler warning, not an
		/// error.
		/// </summary>
		[System.Obsolete("Deprecated - refers to deleting a technology through the Resources window; this process is no longer recommended. See Deploy An MDG Technology for information of recommended methods for using technologies.", false)]
		public bool EA_OnPreDeleteTechnology(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return true;
		}

		[System.Obsolete("Deprecated - refers to deleting a technology through the Resources window; this process is no longer recommended. See Deploy An MDG Technology for information of recommended methods for using technologies.", false)]
		public void EA_OnDeleteTechnology(Repository repository, EventProperties info)
		{
			LogCall(repository, info);
		}

		[System.Obsolete("Deprecated - refers to importing a technology into the Resources window; this process is no longer recommended. See Deploy An MDG Technology for information of recommended methods for using technologies.", false)]
		public void EA_OnImportTechnology(Repository repository, EventProperties info)
		{
			LogCall(repository, info);
		}

		public bool EA_OnPreActivateTechnology(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return true;
		}

		public bool EA_OnPostActivateTechnology(Repository repository, EventProperties info)
		{
			LogCall(repository, info);

			return true;
		}

		public void EA_OnContextItemChanged(Repository repository, string guid, ObjectType objectType)
		{
			// The ObjectType enum value falls through to ToString in GetStringValue and is logged
			// by its member name.
			LogCall(repository, guid, objectType);
		}

		public bool EA_OnContextItemDoubleClicked(Repository repository, string guid, ObjectType objectType)
		{
			LogCall(repository, guid, objectType);

			return false;
		}

		public void EA_OnNotifyContextItemModified(Repository repository, string guid, ObjectType objectType)
		{
			LogCall(repository, guid, objectType);
		}

		public object EA_QueryAvailableCompartments(Repository repository)
		{
			LogCall(repository);

			return string.Empty;
		}

		public object EA_GetCompartmentData(Repository repository, string compartment, string guid, ObjectType objectType)
		{
			LogCall(repository, compartment, guid, objectType);

			return string.Empty;
		}

		public void EA_OnInitializeUserRules(Repository repository)
		{
			LogCall(repository);
		}

		public void EA_OnRunElementRule(Repository repository, string ruleId, EA.Element element)
		{
			// The element is logged only by its GUID and Name, through the Element branch of
			// GetStringValue.
			LogCall(repository, ruleId, element);
		}

		public void EA_OnRunPackageRule(Repository repository, string ruleId, long packageId)
		{
			LogCall(repository, ruleId, packageId);
		}

		public void EA_OnRunDiagramRule(Repository repository, string ruleId, long diagramId)
		{
			LogCall(repository, ruleId, diagramId);
		}

		public void EA_OnRunConnectorRule(Repository repository, string ruleId, long connectorId)
		{
			LogCall(repository, ruleId, connectorId);
		}

		public void EA_OnRunAttributeRule(Repository repository, string ruleId, string attributeGuid, long objectId)
		{
			LogCall(repository, ruleId, attributeGuid, objectId);
		}

		public void EA_OnRunMethodRule(Repository repository, string ruleId, string methodGuid, long objectId)
		{
			LogCall(repository, ruleId, methodGuid, objectId);
		}

		public void EA_OnRunParameterRule(Repository repository, string ruleId, string parameterGuid, string methodGuid, long objectId)
		{
			LogCall(repository, ruleId, parameterGuid, methodGuid, objectId);
		}

		public bool EA_AddInLicenseValidate(Repository repository, string addinKey)
		{
			LogCall(repository, addinKey);

			return false;
		}

		public string EA_AddinLicenseGetDescription(Repository repository, string addinKey)
		{
			LogCall(repository, addinKey);

			return string.Empty;
		}

		public string EA_GetSharedAddinName(Repository repository)
		{
			LogCall(repository);

			return string.Empty;
		}

		public void EA_OnAttributeTagEdit(Repository repository, int objecId, ref string tagName, ref string tagValue, ref string tagNotes)
		{
			// The tag strings are passed by ref, but only their current values are logged, and
			// none is reassigned.
			LogCall(repository, objecId, tagName, tagValue, tagNotes);
		}

		public void EA_OnConnectorTagEdit(Repository repository, int objecId, ref string tagName, ref string tagValue, ref string tagNotes)
		{
			LogCall(repository, objecId, tagName, tagValue, tagNotes);
		}

		public void EA_OnElementTagEdit(Repository repository, int objecId, ref string tagName, ref string tagValue, ref string tagNotes)
		{
			LogCall(repository, objecId, tagName, tagValue, tagNotes);
		}

		public void EA_OnMethodTagEdit(Repository repository, int objecId, ref string tagName, ref string tagValue, ref string tagNotes)
		{
			LogCall(repository, objecId, tagName, tagValue, tagNotes);
		}

		#endregion

		/// <summary>
		/// Outputs details to the Debug output
		/// </summary>
		/// <param name="parameterListIn">List of parameters being used</param>
		private void LogCall(params object[] parameterListIn)
		{
			// Everything is wrapped so that an exception from reflection, a COM property read or
			// the logger is caught here and never propagates back to the EA callback.
			try
			{
				StringBuilder builder = new StringBuilder();
				// Passing false skips file and line information, since only the method is needed.
				StackTrace st = new StackTrace(false);
				var frames = st.GetFrames();
				if (frames != null)
				{
					// Frame 0 is LogCall itself and frame 1 is its caller, so
					// Take(2).LastOrDefault selects the caller. For example, when EA_MenuClick
					// calls LogCall, the frames begin [LogCall, EA_MenuClick], and the last of the
					// first two is EA_MenuClick.
					var frame = frames.Take(2).LastOrDefault();
					if (frame != null)
					{
						builder.Append("Call: ");
						builder.AppendLine(frame.GetMethod().Name);

						// The parameter names come from the caller's signature, so ref parameters
						// are listed under their declared names as well.
						ParameterInfo[] parameterList = frame.GetMethod().GetParameters();
						if (parameterList.Length > 0)
						{
							builder.AppendLine("\tParameters:");
							// Each name is paired with parameterListIn at the same index. If fewer
							// values are passed than the caller declares, the indexing throws, the
							// catch below handles it, and nothing is logged for that call.
							builder.Append("\t\t").AppendLine(string.Join(Environment.NewLine + "\t\t", parameterList.Select((parameter, index) => (parameter.Name + " = " + GetStringValue(parameterListIn[index]))).ToArray()));
						}
						else
						{
							builder.AppendLine("No Parameters");
						}
					}
					else
					{
						builder.AppendLine("No StackTrace Available");
					}
				}
				else
				{
					builder.AppendLine("No StackTrace Available");
				}

				// The same text is written twice: to NLog, where the configured rules decide
				// whether Debug level is kept, and to Debug.WriteLine, which is compiled in only
				// when DEBUG is defined.
				logger.Debug(builder);
				Debug.WriteLine(builder);
			}
			catch (Exception ex)
			{
				ex.ToString();
			}
		}

		/// <summary>
		/// The value is tested against the types in a fixed order: EventProperties, then
		/// Repository, then Element, then null, and finally any other value, which is rendered with
		/// ToString.
		/// </summary>
		private string GetStringValue(object value)
		{
			EventProperties eventProperties = value as EventProperties;
			if (eventProperties != null)
			{
				StringBuilder builder = new StringBuilder();
				builder.AppendLine("{");

				int i = 0;
				// Each property is numbered from 0. The three and four tab indents nest the
				// property under the two tab parameter lines that LogCall writes.
				foreach (EventProperty item in eventProperties)
				{
					builder.Append("\t\t\t").Append("Item: ").AppendLine(i.ToString());
					builder.Append("\t\t\t\t").Append("Name: '").Append(item.Name).AppendLine("'");
					builder.Append("\t\t\t\t").Append("Description: '").Append(item.Description).AppendLine("'");
					builder.Append("\t\t\t\t").Append("ObjectType: '").Append(item.ObjectType.ToString()).AppendLine("'");
					// Recursive call: a property value can itself be null, which gives {NULL}, or
					// one of the other handled types.
					builder.Append("\t\t\t\t").Append("Value: '").Append(GetStringValue(item.Value)).AppendLine("'");
					i++;
				}

				builder.Append("\t\t\t}");

				return builder.ToString();
			}
			else
			{
				Repository repository = value as Repository;
				if (repository != null)
				{
					StringBuilder builder = new StringBuilder();
					builder.AppendLine("{");

					builder.Append("\t\t\t").Append("InstanceGuid: '").Append(repository.InstanceGUID).AppendLine("'");
					builder.Append("\t\t\t").Append("ProjectGuid: '").Append(repository.ProjectGUID).AppendLine("'");
					// The connection string is passed through MaskPassword before it is logged, so
					// a password it contains is not written out.
					builder.Append("\t\t\t").Append("Project: '").Append(MaskPassword(repository.ConnectionString)).AppendLine("'");

					builder.Append("\t\t\t}");

					return builder.ToString();
				}
				else
				{
					Element element = value as Element;
					if (element != null)
					{
						StringBuilder builder = new StringBuilder();
						builder.AppendLine("{");

						builder.Append("\t\t\t").Append("Guid: '").Append(element.ElementGUID).AppendLine("'");
						builder.Append("\t\t\t").Append("Name: '").Append(element.Name).AppendLine("'");

						builder.Append("\t\t\t}");

						return builder.ToString();
					}
					else if (value == null)
					{
						return "{NULL}";
					}
					else
					{
						return value.ToString();
					}
				}
			}
		}

		/// <summary>
		/// Returns null or empty input unchanged. Otherwise the regex, which is case-insensitive,
		/// finds the key password or pwd, allows spaces around the equals sign, and replaces the
		/// value up to the next semicolon with ***, keeping the key's original spelling through $1.
		/// For example, "Server=x;PWD = secret;DB=y" becomes "Server=x;PWD=***;DB=y".
		/// </summary>
		private static string MaskPassword(string connectionString)
		{
			if (string.IsNullOrEmpty(connectionString))
			{
				return connectionString;
			}

			return Regex.Replace(connectionString, @"(?i)\b(password|pwd)\s*=\s*[^;]*", "$1=***");
		}
	}
}
