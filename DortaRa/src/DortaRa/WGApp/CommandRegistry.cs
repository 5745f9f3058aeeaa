using System.Reflection;
using DortaRa.StdEx;
using DortaRa.WGCore;

namespace DortaRa.WGApp
{
	/// <summary>
	/// The command types a gesture can run, in the order the program registers them; the views
	/// offer them by name and create a new command of the chosen type.
	/// </summary>
	class CommandRegistry
	{
		static readonly CommandRegistry s_instance = new CommandRegistry();

		readonly List<Type> _commandTypes = new List<Type>();

		public static CommandRegistry Instance()
		{
			return s_instance;
		}

		public List<Type> CommandTypes()
		{
			return _commandTypes;
		}

		public IReadOnlyList<Type> GetTypes()
		{
			return _commandTypes;
		}

		/// <summary>
		/// A new command of the type registered at index, with its default settings.
		/// </summary>
		public ICommand Create(int index)
		{
			return Create(_commandTypes[index]);
		}

		/// <summary>
		/// A new command of type with its default settings; the parameterless constructor may be
		/// private.
		/// </summary>
		public ICommand Create(Type type)
		{
			return (ICommand)Activator.CreateInstance(type, nonPublic: true)!;
		}

		/// <summary>
		/// The translation key of a command type: its serialization id, else its class name.
		/// </summary>
		public static string GetName(Type type)
		{
			return type.GetCustomAttribute<SerializationTypeIdAttribute>(false)?.Id ?? type.Name;
		}
	}
}
