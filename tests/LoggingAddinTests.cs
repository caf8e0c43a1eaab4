/*
 * Tests call each public LoggingAddin method whose name starts with "EA_" by reflection, with
 * arguments built from its parameter types, and check what it returns and what it writes to
 * EALogging.log in the temp folder. Logged takes the file's length before a call, flushes NLog
 * after it and reads only the bytes added, so each assertion sees only its own call's output. The
 * constructor resets NLog's configuration before it creates the add-in.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

using EA;
using NLog;
using NLog.Config;
using Xunit;

namespace LL.EALogging.Tests
{

	/// <summary>
	/// Creates LoggingAddin and calls its handlers as EA does, with the add-in's own NLog.config,
	/// and reads what reaches the log
	/// </summary>
	public class LoggingAddinTests
	{
		/// <summary>
		/// Logged reads this file, so every log assertion relies on the add-in's NLog.config
		/// writing to this path.
		/// </summary>
		private static readonly string LogFile = Path.Combine(Path.GetTempPath(), "EALogging.log");

		/// <summary>
		/// xUnit builds a new instance for each test, so a test that changes ConnectionString does
		/// not affect the others.
		/// </summary>
		private readonly Repository repository = new Repository { InstanceGUID = "{I}", ProjectGUID = "{P}", ConnectionString = "DSN=x" };

		private readonly LoggingAddin addin;

		public LoggingAddinTests()
		{
			// A configuration that did not come from XML is replaced by the add-in's own.
			LogManager.Configuration = new LoggingConfiguration();
			this.addin = new LoggingAddin();
		}

		[Fact]
		public void LoadsNLogConfigFromItsOwnFolderAndKeepsAHostXmlConfiguration()
		{
			// The add-in's config file sits in the same folder as its assembly.
			string own = Path.Combine(Path.GetDirectoryName(typeof(LoggingAddin).Assembly.Location), "NLog.config");
			Assert.Contains(own, LogManager.Configuration.ToString());

			// Even an empty XML configuration must still be the same instance after a second
			// add-in is created.
			LoggingConfiguration host = XmlLoggingConfiguration.CreateFromXmlString("<nlog />");
			LogManager.Configuration = host;
			new LoggingAddin();
			Assert.Same(host, LogManager.Configuration);
		}

		[Fact]
		public void LogsEveryCallWithEachParameterByName()
		{
			foreach (MethodInfo handler in Handlers())
			{
				object[] arguments = Arguments(handler);
				// Invoke writes ref results back into the array, so the values that were sent are
				// copied first.
				object[] sent = (object[])arguments.Clone();
				string logged = Logged(() => handler.Invoke(this.addin, arguments));

				Assert.Contains("Call: " + handler.Name + Environment.NewLine, logged);
				foreach (ParameterInfo parameter in handler.GetParameters())
				{
					object argument = sent[parameter.Position];
					// Strings and value types are expected in ToString form, so a bool at position
					// 0 appears as "True"; any other object is expected to open an expanded block
					// with "{".
					string value = argument is string || argument is ValueType ? argument.ToString() : "{";
					Assert.Contains("\t\t" + parameter.Name + " = " + value, logged);
				}
			}

			// EA_Disconnect takes no parameters, so its log shows this marker instead.
			Assert.Contains("No Parameters", Logged(() => this.addin.EA_Disconnect()));
		}

		[Fact]
		public void ReturnsWhatEaActsOn()
		{
			foreach (MethodInfo handler in Handlers())
			{
				object result = handler.Invoke(this.addin, Arguments(handler));
				// Bool EA_OnPre handlers must return true, EA_OnPostNew handlers false and string
				// handlers an empty string; the loop does not check any other handler.
				if (handler.ReturnType == typeof(bool) && handler.Name.StartsWith("EA_OnPre"))
				{
					Assert.True((bool)result, handler.Name);
				}
				else if (handler.Name.StartsWith("EA_OnPostNew"))
				{
					Assert.False((bool)result, handler.Name);
				}
				else if (handler.ReturnType == typeof(string))
				{
					Assert.Equal(string.Empty, (string)result);
				}
			}

			// These handlers fall outside the groups above, so each is checked on its own.
			Assert.Null(this.addin.EA_GetMenuItems(this.repository, "MainMenu", string.Empty));
			Assert.False(this.addin.EA_OnContextItemDoubleClicked(this.repository, "{E}", ObjectType.otElement));
			Assert.False(this.addin.EA_AddInLicenseValidate(this.repository, "key"));
		}

		[Fact]
		public void GivesRefValuesBackUnchanged()
		{
			// Equality with the copy shows that the add-in left every ref value as it was sent.
			foreach (MethodInfo handler in Handlers().Where(x => x.GetParameters().Any(y => y.ParameterType.IsByRef)))
			{
				object[] arguments = Arguments(handler);
				object[] sent = (object[])arguments.Clone();
				handler.Invoke(this.addin, arguments);
				Assert.Equal(sent, arguments);
			}
		}

		[Fact]
		public void LogsARepositoryWithItsPasswordMasked()
		{
			// The password key matches despite its case and the spaces around "="; "Pwd = s3cr" is
			// logged as "Pwd=***", while the other pairs keep their text.
			this.repository.ConnectionString = "DSN=x;Pwd = s3cr;UID=a";
			string logged = Logged(() => this.addin.EA_FileOpen(this.repository));
			Assert.Contains("InstanceGuid: '{I}'" + Environment.NewLine + "\t\t\tProjectGuid: '{P}'", logged);
			Assert.Contains("Project: 'DSN=x;Pwd=***;UID=a'", logged);

			this.repository.ConnectionString = "Data Source=shop;PASSWORD=s3cr";
			Assert.Contains("Project: 'Data Source=shop;PASSWORD=***'", Logged(() => this.addin.EA_FileOpen(this.repository)));

			// Null and empty both log as an empty Project value.
			foreach (string empty in new[] { null, string.Empty })
			{
				this.repository.ConnectionString = empty;
				Assert.Contains("Project: ''", Logged(() => this.addin.EA_FileOpen(this.repository)));
			}
		}

		[Fact]
		public void ExpandsEventPropertiesWithTheirElementsAndNulls()
		{
			var element = new Element { ElementGUID = "{E}", Name = "Customer" };
			string logged = Logged(() => this.addin.EA_OnPostNewElement(this.repository, new EventProperties(
				new EventProperty { Name = "ElementID", Description = "The new element", ObjectType = ObjectType.otElement, Value = element },
				new EventProperty { Name = "Stereotype", Description = "None", ObjectType = ObjectType.otNone, Value = null })));

			// The element's own fields sit three tabs deep inside the quoted Value, and a null
			// Value logs as "{NULL}".
			string expected = string.Join(Environment.NewLine,
				"info = {",
				"\t\t\tItem: 0",
				"\t\t\t\tName: 'ElementID'",
				"\t\t\t\tDescription: 'The new element'",
				"\t\t\t\tObjectType: 'otElement'",
				"\t\t\t\tValue: '{",
				"\t\t\tGuid: '{E}'",
				"\t\t\tName: 'Customer'",
				"\t\t\t}'",
				"\t\t\tItem: 1",
				"\t\t\t\tName: 'Stereotype'",
				"\t\t\t\tDescription: 'None'",
				"\t\t\t\tObjectType: 'otNone'",
				"\t\t\t\tValue: '{NULL}'",
				"\t\t\t}");
			Assert.Contains(expected, logged);
		}

		private static MethodInfo[] Handlers()
		{
			return typeof(LoggingAddin).GetMethods().Where(x => x.Name.StartsWith("EA_")).ToArray();
		}

		/// <summary>
		/// One argument for each parameter, each with a value of its own where its type allows
		/// </summary>
		private object[] Arguments(MethodInfo handler)
		{
			// A ref parameter's type is T&, so GetElementType gives T before a value is chosen.
			return handler.GetParameters().Select(x => Argument(x.ParameterType.IsByRef ? x.ParameterType.GetElementType() : x.ParameterType, x.Position)).ToArray();
		}

		private object Argument(Type type, int position)
		{
			if (type == typeof(Repository))
			{
				return this.repository;
			}
			else if (type == typeof(EventProperties))
			{
				return new EventProperties();
			}
			else if (type == typeof(Element))
			{
				return new Element();
			}
			else if (type == typeof(string))
			{
				// The position makes values differ, so the parameter at position 2 gets "text2".
				return "text" + position;
			}
			else if (type == typeof(bool))
			{
				return position % 2 == 0;
			}
			else if (type == typeof(ObjectType))
			{
				return ObjectType.otElement;
			}
			// Other types get their position converted, so an int at position 3 gets 3.
			return Convert.ChangeType(position, type);
		}

		/// <summary>
		/// What the call adds to the log file
		/// </summary>
		private static string Logged(Action call)
		{
			// If the file is missing, reading starts at 0.
			long start = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
			call();
			LogManager.Flush();
			// ReadWrite and Delete sharing let this read open the file while a writer still has it
			// open.
			using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			{
				stream.Position = start;
				return new StreamReader(stream).ReadToEnd();
			}
		}
	}
}
