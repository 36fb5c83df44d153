using System;
using System.Collections;
using System.IO;
using System.Management;
using Dalnovik.Diagnostics;

namespace Dalnovik.Wmi
{
	/// <summary>
	/// Queries against a scope built as \\computer\namespace, so "." targets the local machine.
	/// </summary>
	public class WmiUtilities
	{
		public static string GetWmiClassPropertyDescription(string computerName, string wmiNamespace, string className, string propertyName)
		{
			Tracer.LogEntrance();

			ManagementScope ms;
			ms = new ManagementScope(string.Format(@"\\{0}\{1}", computerName, wmiNamespace));

			ManagementPath mPath = new ManagementPath(className);
			ManagementClass mc = new ManagementClass(ms, mPath, null);
			// Amended qualifiers are needed because Description is usually an amended, localized
			// qualifier and is otherwise absent.
			mc.Options.UseAmendedQualifiers = true;

			string description;

			try
			{
				description = mc.GetPropertyQualifierValue(propertyName, "Description").ToString();
				if (Tracer.Enabled)
				{
					Tracer.Log("Description found for the WMI class '{0}' and propery '{1}'. Description is '{2}'.", className, propertyName, description);
				}
			}
			catch
			{
				if (Tracer.Enabled)
				{
					Tracer.Log("No Description found for the WMI class '{0}' and property {1}.", className, propertyName);
				}

				description = "";
			}

			Tracer.LogExit();
			return description;
		}

		/// <summary>
		/// Gets the description attribute of a specified wmi class.
		/// </summary>
		/// <param name="computerName">The name of the computer to get the wmi class description from</param>
		/// <param name="wmiNamespace">The wmi namespace which the class is in</param>
		/// <param name="className">The name of the wmi class</param>
		/// <returns>A string representing the description of the specified wmi class</returns>
		public static string GetWmiClassDescription(string computerName, string wmiNamespace, string className)
		{
			Tracer.LogEntrance();
			ManagementScope ms;
			ms = new ManagementScope(string.Format(@"\\{0}\{1}", computerName, wmiNamespace));

			ManagementPath mPath = new ManagementPath(className);
			ManagementClass mc = new ManagementClass(ms, mPath, null);
			mc.Options.UseAmendedQualifiers = true;

			string description;

			try
			{
				description = mc.GetQualifierValue("Description").ToString();
				if (Tracer.Enabled)
				{
					Tracer.Log("Description found for the WMI class '{0}'. Description is '{1}'.", className, description);
				}
			}
			catch (Exception ex)
			{
				if (Tracer.Enabled)
				{
					Tracer.Log("No Description found for the WMI class '{0}'.", className);
				}
				if (Tracer.Enabled)
				{
					Tracer.Log(ex.ToString());
				}

				description = "";
			}

			Tracer.LogExit();
			return description;
		}

		/// <summary>
		/// Gets all the wmi properties of the specified class.
		/// </summary>
		/// <param name="computerName">The computer which the class exists on</param>
		/// <param name="wmiNamespace">The wmi namespace which the class resides in</param>
		/// <param name="className">The name of the wmi class</param>
		/// <returns>A string array containing all of the propertys of the specifed class</returns>
		public static string[] GetAllPropertiesInClass(string computerName, string wmiNamespace, string className)
		{
			Tracer.LogEntrance();

			ManagementScope ms;
			ms = new ManagementScope(string.Format(@"\\{0}\{1}", computerName, wmiNamespace));

			ManagementPath mPath = new ManagementPath(className);
			ManagementClass mc = new ManagementClass(ms, mPath, null);
			mc.Options.UseAmendedQualifiers = true;

			ArrayList propertyList = new ArrayList();
			foreach (PropertyData property in mc.Properties)
			{
				propertyList.Add(property.Name);
			}

			Tracer.LogExit();
			return (string[]) propertyList.ToArray(typeof (string));
		}

		public static string[] GetAllClassesInNamespace(string nameSpace, string className)
		{
			return GetAllClassesInNamespace(".", nameSpace, className);
		}

		/// <summary>
		/// Gets all the wmi classes in the provided wmi namespace.
		/// </summary>
		/// <param name="computerName">The name of the computer to get the namespaces from</param>
		/// <param name="nameSpace">The name of the wmi namespace to use</param>
		/// <param name="className">The wmi classname to use</param>
		/// <returns>A string array of all of the classes in the specified wmi namespace</returns>
		public static string[] GetAllClassesInNamespace(string computerName, string nameSpace, string className)
		{
			Tracer.LogEntrance();

			ArrayList classes = new ArrayList();
			ManagementScope ms = new ManagementScope(string.Format(@"\\{0}\{1}", computerName, nameSpace));

			ManagementPath mPath;

			// A null className starts from the namespace root, so the walk covers every class in
			// the namespace.
			if (className == null)
			{
				mPath = new ManagementPath();
			}
			else
			{
				mPath = new ManagementPath(className);
			}

			ManagementClass mc = new ManagementClass(ms, mPath, null);
			// The starting class is added only if it passes the filter, yet its subclasses are
			// still walked.
			if (IncludeClass(mc))
			{
				classes.Add(mc.ClassPath.ClassName);
			}

			// Recursion goes depth-first through the class tree; each subclass is disposed once
			// its branch is collected.
			foreach (ManagementClass subclass in mc.GetSubclasses())
			{
				classes.AddRange(GetAllClassesInNamespace(computerName, nameSpace, subclass.ClassPath.RelativePath));
				subclass.Dispose();
			}

			Tracer.LogExit();
			return (string[]) classes.ToArray(typeof (string));
		}

		/// <summary>
		/// Excludes unnamed and system (double-underscore) classes, classes from the two
		/// performance-counter providers, and association or abstract classes.
		/// </summary>
		private static bool IncludeClass(ManagementObject cls)
		{
			if (cls.Path.ClassName == "")
			{
				return false;
			}

			if (cls.Path.ClassName.StartsWith("__"))
			{
				return false;
			}

			foreach (QualifierData qualifier in cls.Qualifiers)
			{
				if (string.Compare(qualifier.Name, "Provider", true) == 0)
				{
					if (string.Compare(qualifier.Value.ToString(), "HiPerfCooker_v1", true) == 0)
					{
						return false;
					}
					else if (string.Compare(qualifier.Value.ToString(), "Nt5_GenericPerfProvider_V1", true) == 0)
					{
						return false;
					}
				}
				if (string.Compare(qualifier.Name, "Association", true) == 0)
				{
					return false;
				}
				if (string.Compare(qualifier.Name, "Abstract", true) == 0)
				{
					return false;
				}
			}

			return true;
		}

		public static string[] GetAllWmiNamespaces(string wmiPath)
		{
			return GetAllWmiNamespaces(".", wmiPath);
		}

		public static string[] GetAllWmiSubNamespaces(string wmiPath)
		{
			return GetAllWmiSubNamespaces(".", wmiPath);
		}

		/// <summary>
		/// Gets all the sub wmi namespaces in the provided wmi namespace.
		/// </summary>
		/// <param name="computerName">The name of the computer to get the namespaces from</param>
		/// <param name="wmiPath">The name of the wmi namespace to use</param>
		/// <returns>A string array of all of the namespaces in the provided wmi namespace</returns>
		public static string[] GetAllWmiSubNamespaces(string computerName, string wmiPath)
		{
			// Returns only the direct child namespace names, without the parent path and without
			// recursion.
			Tracer.LogEntrance();

			ArrayList namespaces = new ArrayList();
			ManagementScope ms = new ManagementScope(string.Format(@"\\{0}\{1}", computerName, wmiPath));
			ManagementPath mPath = new ManagementPath("__NAMESPACE");
			ManagementClass mc = new ManagementClass(ms, mPath, null);

			if (Tracer.Enabled)
			{
				Tracer.Log("Adding WMI namespace {0}", wmiPath);
			}

			try
			{
				foreach (ManagementObject objCurrentInstance in mc.GetInstances())
				{
					string namespaceName = objCurrentInstance.Properties["Name"].Value.ToString();

					if (Tracer.Enabled)
					{
						Tracer.Log("Enumerating WMI namespace {0}", namespaceName);
					}

					namespaces.Add(namespaceName);

					objCurrentInstance.Dispose();
				}
			}
			catch (Exception ex)
			{
				Logger.LogExceptionToEventLog(ex);
				// Rethrown after logging, unlike the recursive variant, so callers see connection
				// or access failures.
				throw;
			}
			finally
			{
				mc.Dispose();
			}

			Tracer.LogExit();
			return (string[]) namespaces.ToArray(typeof (string));
		}

		/// <summary>
		/// Gets all the wmi namespaces for the given wmi namespace.
		/// </summary>
		/// <param name="computerName">The name of the computer to get the namespaces from</param>
		/// <param name="wmiPath">The wmi namespace to query</param>
		/// <returns>A string array of all of the namespaces in the provided wmi namespace</returns>
		public static string[] GetAllWmiNamespaces(string computerName, string wmiPath)
		{
			// Returns the starting namespace first, then every descendant as a full path, e.g.
			// root, root\cimv2, root\cimv2\ms_409.
			Tracer.LogEntrance();

			ArrayList namespaces = new ArrayList();
			ManagementScope ms = new ManagementScope(string.Format(@"\\{0}\{1}", computerName, wmiPath));
			ManagementPath mPath = new ManagementPath("__NAMESPACE");
			ManagementClass mc = new ManagementClass(ms, mPath, null);

			if (Tracer.Enabled)
			{
				Tracer.Log("Adding WMI namespace {0}", wmiPath);
			}
			namespaces.Add(wmiPath);

			try
			{
				foreach (ManagementObject objCurrentInstance in mc.GetInstances())
				{
					string namespaceName = objCurrentInstance.Properties["Name"].Value.ToString();

					if (Tracer.Enabled)
					{
						Tracer.Log("Enumerating WMI namespace {0}", namespaceName);
					}

					// Children are listed as bare names, so the parent path is prefixed before
					// recursing.
					namespaces.AddRange(GetAllWmiNamespaces(computerName, String.Format(@"{0}\{1}", wmiPath, namespaceName)));

					objCurrentInstance.Dispose();
				}
			}
			catch (Exception ex)
			{
				Logger.LogExceptionToEventLog(ex);
			}
			finally
			{
				mc.Dispose();
			}

			Tracer.LogExit();
			return (string[]) namespaces.ToArray(typeof (string));
		}
	}
}
