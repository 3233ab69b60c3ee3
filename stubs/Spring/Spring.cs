// Stand-in for Spring.NET (Spring.Core), which is not served as a package here.
// A small but real object container for the XML the project's configs use: <objects> files
// (xmlns="http://www.springframework.net") with <object id type parent abstract singleton
// init-method factory-method>, <property name value|ref>, <constructor-arg>, <list>, <dictionary>,
// <ref>, <value> and inline <object>s. XmlApplicationContext builds one from files,
// ContextRegistry one from the running program's config file.
// Written from the project's callers; only what they use is here.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using Spring.Core;
using Spring.Core.IO;
using Spring.Core.TypeResolution;
using Spring.Objects;
using Spring.Objects.Factory;
using Spring.Objects.Factory.Support;
using Spring.Objects.Factory.Xml;

namespace Spring.Objects
{
	/// <summary>
	/// Base of the container's exceptions.
	/// </summary>
	public class ObjectsException : Exception
	{
		public ObjectsException(string message) : base(message)
		{
		}

		public ObjectsException(string message, Exception inner) : base(message, inner)
		{
		}
	}
}

namespace Spring.Objects.Factory
{
	/// <summary>
	/// Thrown for an id that no read file defines.
	/// </summary>
	public class NoSuchObjectDefinitionException : ObjectsException
	{
		public NoSuchObjectDefinitionException(string name) : base("No object named '" + name + "' is defined")
		{
		}
	}

	/// <summary>
	/// Thrown for a config file that can't be read or holds something the container doesn't know.
	/// </summary>
	public class ObjectDefinitionStoreException : ObjectsException
	{
		public ObjectDefinitionStoreException(string message) : base(message)
		{
		}

		public ObjectDefinitionStoreException(string message, Exception inner) : base(message, inner)
		{
		}
	}

	/// <summary>
	/// Thrown when an object can't be made: its type, constructor, a property or its init method failed.
	/// </summary>
	public class ObjectCreationException : ObjectsException
	{
		public ObjectCreationException(string message) : base(message)
		{
		}

		public ObjectCreationException(string message, Exception inner) : base(message, inner)
		{
		}
	}
}

namespace Spring.Core
{
	/// <summary>
	/// Thrown when a config value can't be turned into the type a property or argument needs.
	/// </summary>
	public class TypeMismatchException : ObjectsException
	{
		public TypeMismatchException(string message) : base(message)
		{
		}

		public TypeMismatchException(string message, Exception inner) : base(message, inner)
		{
		}
	}

	/// <summary>
	/// Turns a resolved config value into the type a property or argument needs: text into
	/// numbers, bools and enums (names in any case); anything else must already fit.
	/// </summary>
	internal static class ValueConverter
	{
		internal static object Convert(object value, Type target, string what)
		{
			Type type = Nullable.GetUnderlyingType(target) ?? target;
			if (value == null)
			{
				if (type == target && target.IsValueType)
				{
					throw new TypeMismatchException("Cannot give null to " + what + " of type " + target.FullName);
				}
				return null;
			}
			if (type.IsInstanceOfType(value))
			{
				return value;
			}
			string text = value as string;
			if (text != null && (type.IsEnum || type.IsPrimitive || type == typeof(decimal)))
			{
				try
				{
					if (type.IsEnum)
					{
						return Enum.Parse(type, text.Trim(), true);
					}
					return System.Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
				}
				catch (Exception e)
				{
					throw new TypeMismatchException("Cannot convert '" + text + "' to " + type.FullName + " for " + what, e);
				}
			}
			throw new TypeMismatchException("Cannot give a " + value.GetType().FullName + " to " + what + " of type " + target.FullName);
		}
	}
}

namespace Spring.Core.TypeResolution
{
	/// <summary>
	/// Finds a type by the name a config gives, e.g. "Ns.Type, Assembly" or "Ns.Outer+Inner, Assembly":
	/// first Type.GetType, then the loaded assemblies, then Assembly.Load of the named assembly.
	/// </summary>
	public static class TypeResolver
	{
		private static readonly Dictionary<string, Type> cache = new Dictionary<string, Type>();

		internal static Type Resolve(string name)
		{
			lock (cache)
			{
				Type type;
				if (!cache.TryGetValue(name, out type))
				{
					type = Find(name.Trim());
					if (type == null)
					{
						throw new TypeLoadException("Could not load type '" + name + "'");
					}
					cache[name] = type;
				}
				return type;
			}
		}

		private static Type Find(string name)
		{
			try
			{
				Type type = Type.GetType(name, false);
				if (type != null)
				{
					return type;
				}
			}
			catch (Exception)
			{
				// a name Type.GetType can't take; the searches below may still find it
			}

			int comma = name.IndexOf(',');
			string typeName = comma < 0 ? name : name.Substring(0, comma).Trim();
			string assemblyName = comma < 0 ? null : name.Substring(comma + 1).Trim();
			string simpleName = assemblyName == null ? null : assemblyName.Split(',')[0].Trim();
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (simpleName == null || string.Equals(assembly.GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase))
				{
					Type type = assembly.GetType(typeName, false);
					if (type != null)
					{
						return type;
					}
				}
			}
			if (assemblyName != null)
			{
				try
				{
					return Assembly.Load(assemblyName).GetType(typeName, false);
				}
				catch (Exception)
				{
					// no such assembly: reported by the caller as a type that can't be loaded
				}
			}
			return null;
		}
	}
}

namespace Spring.Core.IO
{
	/// <summary>
	/// Opens the &lt;objects&gt; element a resource name points at: a file path (plain, relative to
	/// the current directory, or with "file://"), or "config://spring/objects" for the element at
	/// that path under &lt;configuration&gt; in the running program's config file.
	/// </summary>
	public static class ConfigResource
	{
		private const string DefaultContextResource = "config://spring/objects";

		internal static XmlElement LoadObjects(string uri)
		{
			XmlElement element;
			if (uri.StartsWith("config://", StringComparison.OrdinalIgnoreCase))
			{
				element = LoadAppConfig().DocumentElement;
				foreach (string part in uri.Substring("config://".Length).Split('/'))
				{
					if (element != null && part.Length > 0)
					{
						element = Child(element, part);
					}
				}
			}
			else
			{
				element = Load(FilePath(uri)).DocumentElement;
			}
			if (element == null || element.LocalName != "objects")
			{
				throw new ObjectDefinitionStoreException("'" + uri + "' holds no <objects> element");
			}
			return element;
		}

		/// <summary>
		/// The resource uris of /configuration/spring/context in the program's config file.
		/// </summary>
		internal static string[] ContextResources()
		{
			XmlElement spring = Child(LoadAppConfig().DocumentElement, "spring");
			XmlElement context = spring == null ? null : Child(spring, "context");
			if (context == null)
			{
				throw new ObjectDefinitionStoreException("The program's config file has no <spring><context> section");
			}
			List<string> uris = new List<string>();
			foreach (XmlNode node in context.ChildNodes)
			{
				XmlElement resource = node as XmlElement;
				if (resource != null && resource.LocalName == "resource" && resource.HasAttribute("uri"))
				{
					uris.Add(resource.GetAttribute("uri"));
				}
			}
			if (uris.Count == 0)
			{
				uris.Add(DefaultContextResource);
			}
			return uris.ToArray();
		}

		private static string FilePath(string uri)
		{
			if (uri.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
			{
				uri = uri.Substring("file://".Length);
				// file:///C:/dir/x.xml names a Windows drive
				if (uri.Length > 2 && uri[0] == '/' && uri[2] == ':')
				{
					uri = uri.Substring(1);
				}
			}
			else if (uri.Contains("://"))
			{
				throw new ObjectDefinitionStoreException("Unsupported resource '" + uri + "': give a file path or config://");
			}
			return Path.GetFullPath(uri);
		}

		private static XmlDocument LoadAppConfig()
		{
			string file = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			if (file == null || !File.Exists(file))
			{
				throw new ObjectDefinitionStoreException("The program's config file '" + file + "' does not exist");
			}
			return Load(file);
		}

		private static XmlDocument Load(string path)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(path);
				return doc;
			}
			catch (Exception e)
			{
				if (e is XmlException || e is IOException || e is UnauthorizedAccessException)
				{
					throw new ObjectDefinitionStoreException("Could not read '" + path + "': " + e.Message, e);
				}
				throw;
			}
		}

		private static XmlElement Child(XmlElement parent, string localName)
		{
			foreach (XmlNode node in parent.ChildNodes)
			{
				if (node is XmlElement && node.LocalName == localName)
				{
					return (XmlElement)node;
				}
			}
			return null;
		}
	}
}

namespace Spring.Objects.Factory.Support
{
	/// <summary>
	/// One &lt;object&gt; as read. Values (of properties, constructor arguments, list items and
	/// dictionary entries) are kept as read: a string (literal text), an ObjectReference, an inline
	/// ObjectDefinition, a List&lt;object&gt; (&lt;list&gt;), a List&lt;DictionaryEntry&gt;
	/// (&lt;dictionary&gt;) or null (&lt;null/&gt;).
	/// </summary>
	public sealed class ObjectDefinition
	{
		internal string Id;
		internal string TypeName;
		internal string Parent;
		internal bool IsAbstract;
		internal bool IsSingleton = true;
		internal string InitMethod;
		internal string FactoryMethod;
		internal List<object> ConstructorArgs = new List<object>();
		internal List<KeyValuePair<string, object>> Properties = new List<KeyValuePair<string, object>>();
	}

	/// <summary>
	/// A ref to another object of the same context, by id.
	/// </summary>
	internal sealed class ObjectReference
	{
		internal readonly string Name;

		internal ObjectReference(string name)
		{
			Name = name;
		}
	}

	/// <summary>
	/// The objects of one context: the definitions by id (a later one with the same id replaces the
	/// earlier one but keeps its place), the singletons made so far, and the making of an object.
	/// </summary>
	public sealed class DefaultObjectFactory
	{
		private readonly object sync = new object();
		private readonly Dictionary<string, ObjectDefinition> definitions = new Dictionary<string, ObjectDefinition>();
		private readonly List<string> order = new List<string>();
		private readonly Dictionary<string, object> singletons = new Dictionary<string, object>();
		private readonly List<string> inCreation = new List<string>();

		internal void Register(ObjectDefinition definition)
		{
			if (!definitions.ContainsKey(definition.Id))
			{
				order.Add(definition.Id);
			}
			definitions[definition.Id] = definition;
		}

		/// <summary>
		/// Makes every non-abstract singleton, in the order the files define them.
		/// </summary>
		internal void CreateSingletons()
		{
			foreach (string id in order)
			{
				ObjectDefinition definition = definitions[id];
				if (!definition.IsAbstract && definition.IsSingleton)
				{
					GetObject(id);
				}
			}
		}

		internal object GetObject(string name)
		{
			lock (sync)
			{
				object instance;
				ObjectDefinition definition;
				if (name != null && singletons.TryGetValue(name, out instance))
				{
					return instance;
				}
				if (name == null || !definitions.TryGetValue(name, out definition))
				{
					throw new NoSuchObjectDefinitionException(name);
				}
				if (definition.IsAbstract)
				{
					throw new ObjectCreationException("Object '" + name + "' is abstract and can't be made");
				}
				if (inCreation.Contains(name))
				{
					throw new ObjectCreationException("Object '" + name + "' refers back to itself (circular reference)");
				}
				inCreation.Add(name);
				try
				{
					instance = Create(definition);
				}
				finally
				{
					inCreation.Remove(name);
				}
				if (definition.IsSingleton)
				{
					singletons[name] = instance;
				}
				return instance;
			}
		}

		private object Create(ObjectDefinition own)
		{
			string what = own.Id == null ? "an inline object" : "object '" + own.Id + "'";
			try
			{
				ObjectDefinition definition = Merge(own, 0);
				if (definition.TypeName == null)
				{
					throw new ObjectDefinitionStoreException("no type is given");
				}
				Type type = TypeResolver.Resolve(definition.TypeName);

				object[] args = new object[definition.ConstructorArgs.Count];
				for (int i = 0; i < args.Length; i++)
				{
					args[i] = Resolve(definition.ConstructorArgs[i]);
				}
				object instance;
				if (definition.FactoryMethod != null)
				{
					List<MethodBase> methods = new List<MethodBase>();
					foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
					{
						if (method.Name == definition.FactoryMethod && !method.ContainsGenericParameters)
						{
							methods.Add(method);
						}
					}
					instance = Invoke(methods, args, "static method " + type.FullName + "." + definition.FactoryMethod);
					if (instance == null)
					{
						throw new ObjectCreationException("factory method " + definition.FactoryMethod + " returned null");
					}
				}
				else
				{
					List<MethodBase> constructors = new List<MethodBase>(type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));
					instance = Invoke(constructors, args, "constructor of " + type.FullName);
				}

				foreach (KeyValuePair<string, object> property in definition.Properties)
				{
					SetProperty(instance, property.Key, Resolve(property.Value));
				}

				if (definition.InitMethod != null)
				{
					MethodInfo init = instance.GetType().GetMethod(definition.InitMethod, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
					if (init == null)
					{
						throw new ObjectCreationException("type " + instance.GetType().FullName + " has no method " + definition.InitMethod + "()");
					}
					init.Invoke(instance, null);
				}
				return instance;
			}
			catch (Exception e)
			{
				Exception cause = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
				throw new ObjectCreationException("Error creating " + what + ": " + cause.Message, cause);
			}
		}

		/// <summary>
		/// The definition with its parents' settings: the type, init and factory method and
		/// constructor arguments come from the nearest that gives them; the properties are the
		/// parents' first (less those the child sets itself), then the child's, each in file order.
		/// Abstract and singleton are the object's own.
		/// </summary>
		private ObjectDefinition Merge(ObjectDefinition child, int depth)
		{
			if (child.Parent == null)
			{
				return child;
			}
			ObjectDefinition parentDefinition;
			if (!definitions.TryGetValue(child.Parent, out parentDefinition))
			{
				throw new NoSuchObjectDefinitionException(child.Parent);
			}
			if (depth > 50)
			{
				throw new ObjectDefinitionStoreException("the parents of '" + child.Parent + "' form a loop");
			}
			ObjectDefinition parent = Merge(parentDefinition, depth + 1);

			ObjectDefinition merged = new ObjectDefinition();
			merged.Id = child.Id;
			merged.IsAbstract = child.IsAbstract;
			merged.IsSingleton = child.IsSingleton;
			merged.TypeName = child.TypeName ?? parent.TypeName;
			merged.InitMethod = child.InitMethod ?? parent.InitMethod;
			merged.FactoryMethod = child.FactoryMethod ?? parent.FactoryMethod;
			merged.ConstructorArgs = child.ConstructorArgs.Count > 0 ? child.ConstructorArgs : parent.ConstructorArgs;
			merged.Properties = new List<KeyValuePair<string, object>>();
			foreach (KeyValuePair<string, object> property in parent.Properties)
			{
				if (!child.Properties.Exists(p => p.Key == property.Key))
				{
					merged.Properties.Add(property);
				}
			}
			merged.Properties.AddRange(child.Properties);
			return merged;
		}

		/// <summary>
		/// A value as read, made real: refs are looked up (and made if need be), inline objects made
		/// anew, lists become ArrayLists and dictionaries Hashtables; text stays text.
		/// </summary>
		private object Resolve(object value)
		{
			if (value is ObjectReference)
			{
				return GetObject(((ObjectReference)value).Name);
			}
			if (value is ObjectDefinition)
			{
				return Create((ObjectDefinition)value);
			}
			List<object> items = value as List<object>;
			if (items != null)
			{
				ArrayList list = new ArrayList();
				foreach (object item in items)
				{
					list.Add(Resolve(item));
				}
				return list;
			}
			List<DictionaryEntry> entries = value as List<DictionaryEntry>;
			if (entries != null)
			{
				Hashtable dictionary = new Hashtable();
				foreach (DictionaryEntry entry in entries)
				{
					dictionary[entry.Key] = Resolve(entry.Value);
				}
				return dictionary;
			}
			return value;
		}

		/// <summary>
		/// Calls the candidate with as many parameters as there are arguments that takes them all,
		/// preferring one whose parameter types match the arguments' own types.
		/// </summary>
		private static object Invoke(List<MethodBase> candidates, object[] args, string what)
		{
			MethodBase best = null;
			object[] bestArgs = null;
			int bestScore = -1;
			foreach (MethodBase candidate in candidates)
			{
				ParameterInfo[] parameters = candidate.GetParameters();
				if (parameters.Length != args.Length)
				{
					continue;
				}
				object[] converted = new object[args.Length];
				int score = 0;
				try
				{
					for (int i = 0; i < args.Length; i++)
					{
						Type type = parameters[i].ParameterType;
						if (args[i] != null && args[i].GetType() == type)
						{
							score += 2;
						}
						else if (type.IsInstanceOfType(args[i]))
						{
							score += 1;
						}
						converted[i] = ValueConverter.Convert(args[i], type, "argument " + (i + 1) + " of " + what);
					}
				}
				catch (TypeMismatchException)
				{
					continue;
				}
				if (score > bestScore)
				{
					best = candidate;
					bestArgs = converted;
					bestScore = score;
				}
			}
			if (best == null)
			{
				throw new ObjectCreationException("no " + what + " takes the " + args.Length + " argument(s) given");
			}
			ConstructorInfo constructor = best as ConstructorInfo;
			return constructor != null ? constructor.Invoke(bestArgs) : best.Invoke(null, bestArgs);
		}

		/// <summary>
		/// Calls the setter of the named property (public or not, with or without a getter),
		/// matching the name exactly first, then in any case.
		/// </summary>
		private static void SetProperty(object target, string name, object value)
		{
			MethodInfo setter = FindSetter(target.GetType(), name, StringComparison.Ordinal) ?? FindSetter(target.GetType(), name, StringComparison.OrdinalIgnoreCase);
			if (setter == null)
			{
				throw new ObjectCreationException("type " + target.GetType().FullName + " has no settable property '" + name + "'");
			}
			Type type = setter.GetParameters()[0].ParameterType;
			setter.Invoke(target, new object[] { ValueConverter.Convert(value, type, "property '" + name + "'") });
		}

		private static MethodInfo FindSetter(Type type, string name, StringComparison comparison)
		{
			for (Type t = type; t != null; t = t.BaseType)
			{
				foreach (PropertyInfo property in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (string.Equals(property.Name, name, comparison) && property.GetIndexParameters().Length == 0)
					{
						MethodInfo setter = property.GetSetMethod(true);
						if (setter != null)
						{
							return setter;
						}
					}
				}
			}
			return null;
		}
	}
}

namespace Spring.Objects.Factory.Xml
{
	/// <summary>
	/// Reads the &lt;object&gt;s of an &lt;objects&gt; element into a factory. Elements are known
	/// by their local name; the Spring namespace isn't checked.
	/// </summary>
	public static class XmlObjectDefinitionReader
	{
		internal static void Read(XmlElement objects, DefaultObjectFactory factory, string source)
		{
			foreach (XmlElement element in Elements(objects))
			{
				if (element.LocalName == "object")
				{
					ObjectDefinition definition = ReadObject(element, source);
					if (definition.Id == null)
					{
						throw new ObjectDefinitionStoreException("An <object> in " + source + " has no id");
					}
					factory.Register(definition);
				}
				else if (element.LocalName != "description")
				{
					throw Unknown(element, source);
				}
			}
		}

		private static ObjectDefinition ReadObject(XmlElement element, string source)
		{
			ObjectDefinition definition = new ObjectDefinition();
			definition.Id = Attribute(element, "id");
			definition.TypeName = Attribute(element, "type");
			definition.Parent = Attribute(element, "parent");
			definition.IsAbstract = string.Equals(Attribute(element, "abstract"), "true", StringComparison.OrdinalIgnoreCase);
			definition.IsSingleton = !string.Equals(Attribute(element, "singleton"), "false", StringComparison.OrdinalIgnoreCase);
			definition.InitMethod = Attribute(element, "init-method");
			definition.FactoryMethod = Attribute(element, "factory-method");
			foreach (XmlElement child in Elements(element))
			{
				switch (child.LocalName)
				{
					case "property":
						string name = Attribute(child, "name");
						if (name == null)
						{
							throw new ObjectDefinitionStoreException("A <property> in " + source + " has no name");
						}
						definition.Properties.Add(new KeyValuePair<string, object>(name, ReadValue(child, "value", "ref", source)));
						break;
					case "constructor-arg":
						definition.ConstructorArgs.Add(ReadValue(child, "value", "ref", source));
						break;
					case "description":
						break;
					default:
						throw Unknown(child, source);
				}
			}
			return definition;
		}

		/// <summary>
		/// The value of a property, constructor-arg or entry: its value or ref attribute, or its
		/// first child element.
		/// </summary>
		private static object ReadValue(XmlElement element, string valueAttribute, string refAttribute, string source)
		{
			string value = Attribute(element, valueAttribute);
			if (value != null)
			{
				return value;
			}
			string reference = Attribute(element, refAttribute);
			if (reference != null)
			{
				return new ObjectReference(reference);
			}
			foreach (XmlElement child in Elements(element))
			{
				return ReadElement(child, source);
			}
			throw new ObjectDefinitionStoreException("A <" + element.LocalName + "> in " + source + " has no value");
		}

		private static object ReadElement(XmlElement element, string source)
		{
			switch (element.LocalName)
			{
				case "value":
					return element.InnerText;
				case "null":
					return null;
				case "ref":
					string name = Attribute(element, "object") ?? Attribute(element, "local");
					if (name == null)
					{
						throw new ObjectDefinitionStoreException("A <ref> in " + source + " names no object");
					}
					return new ObjectReference(name);
				case "object":
					return ReadObject(element, source);
				case "list":
					List<object> items = new List<object>();
					foreach (XmlElement child in Elements(element))
					{
						items.Add(ReadElement(child, source));
					}
					return items;
				case "dictionary":
					List<DictionaryEntry> entries = new List<DictionaryEntry>();
					foreach (XmlElement entry in Elements(element))
					{
						string key = Attribute(entry, "key");
						if (entry.LocalName != "entry" || key == null)
						{
							throw new ObjectDefinitionStoreException("A <dictionary> in " + source + " holds something other than <entry key=...>");
						}
						entries.Add(new DictionaryEntry(key, ReadValue(entry, "value", "value-ref", source)));
					}
					return entries;
				default:
					throw Unknown(element, source);
			}
		}

		private static List<XmlElement> Elements(XmlElement parent)
		{
			List<XmlElement> elements = new List<XmlElement>();
			foreach (XmlNode node in parent.ChildNodes)
			{
				if (node is XmlElement)
				{
					elements.Add((XmlElement)node);
				}
			}
			return elements;
		}

		private static string Attribute(XmlElement element, string name)
		{
			XmlAttribute attribute = element.Attributes[name];
			return attribute == null ? null : attribute.Value;
		}

		private static Exception Unknown(XmlElement element, string source)
		{
			return new ObjectDefinitionStoreException("Unknown element <" + element.LocalName + "> in " + source);
		}
	}
}

namespace Spring.Context
{
	/// <summary>
	/// A container of configured objects.
	/// </summary>
	public interface IApplicationContext
	{
		/// <summary>
		/// The object with this id (the same one each time for a singleton); throws
		/// NoSuchObjectDefinitionException for an unknown id.
		/// </summary>
		object GetObject(string name);
	}
}

namespace Spring.Context.Support
{
	/// <summary>
	/// A context read from &lt;objects&gt; files.
	/// </summary>
	public class XmlApplicationContext : IApplicationContext
	{
		private readonly DefaultObjectFactory factory = new DefaultObjectFactory();

		/// <summary>
		/// Reads the files in turn (a later one may refer to the objects of an earlier one and
		/// replace them by id), then makes every non-abstract singleton in file order, calling
		/// its init method.
		/// </summary>
		public XmlApplicationContext(params string[] files)
		{
			if (files == null || files.Length == 0)
			{
				throw new ArgumentException("No config file given", "files");
			}
			foreach (string file in files)
			{
				if (file == null)
				{
					throw new ArgumentNullException("files", "A config file name is null");
				}
				XmlObjectDefinitionReader.Read(ConfigResource.LoadObjects(file), factory, file);
			}
			factory.CreateSingletons();
		}

		public object GetObject(string name)
		{
			return factory.GetObject(name);
		}
	}

	/// <summary>
	/// The program's own context, built once from the &lt;spring&gt;&lt;context&gt; resources of
	/// its config file (read as plain XML) and shared by every caller.
	/// </summary>
	public static class ContextRegistry
	{
		private static readonly object sync = new object();
		private static IApplicationContext context;
		private static bool building;

		public static IApplicationContext GetContext()
		{
			lock (sync)
			{
				if (context == null)
				{
					// only the building thread can get here while building (the others wait on the lock)
					if (building)
					{
						throw new InvalidOperationException("ContextRegistry.GetContext() was called by an object of the context it is building");
					}
					building = true;
					try
					{
						context = new XmlApplicationContext(ConfigResource.ContextResources());
					}
					finally
					{
						building = false;
					}
				}
				return context;
			}
		}
	}
}
