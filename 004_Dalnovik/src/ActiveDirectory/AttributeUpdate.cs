using System;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;
using Dalnovik.Diagnostics;

namespace Dalnovik.ActiveDirectory
{
	/// <summary>
	/// <para>This class represents a change that should be made to an attribute.</para>
	/// <para>An empty or null string value leaves the attribute unchanged.</para>
	/// </summary>
	public class AttributeUpdate
	{
		private readonly string _attributeName;
		private readonly AttributeType _attributeType;
		private readonly object _value;

		private AttributeUpdate(string attributeName)
		{
			_attributeName = attributeName;
		}

		/// <summary>
		/// Set the value of a <see cref="String"/> type field
		/// </summary>
		/// <param name="attributeName">The name of the field to be changed (set)</param>
		/// <param name="value">The value</param>
		public AttributeUpdate(string attributeName, string value) : this(attributeName)
		{
			_value = value;
			_attributeType = AttributeType.String;
		}

		/// <summary>
		/// Set the value of a <see cref="String"/> array field
		/// </summary>
		/// <param name="attributeName">The name of the field to be changed (set)</param>
		/// <param name="values">The value(s), may be a single value or a set</param>
		public AttributeUpdate(string attributeName, string[] values) : this(attributeName)
		{
			_value = values;
			_attributeType = AttributeType.StringArray;
		}

		/// <summary>
		/// Set the value of a <see cref="Int64"/> type field
		/// </summary>
		/// <param name="attributeName">The name of the field to be changed (set)</param>
		/// <param name="value">The value</param>
		public AttributeUpdate(string attributeName, long value) : this(attributeName)
		{
			// Invariant culture keeps the number free of group separators, e.g. 1234567 becomes
			// "1234567".
			_value = value.ToString(CultureInfo.InvariantCulture);
			_attributeType = AttributeType.String;
		}

		/// <summary>
		/// Set the value of a <see cref="Guid"/> array field
		/// </summary>
		/// <param name="attributeName">The name of the field to be changed (set)</param>
		/// <param name="value">The value</param>
		public AttributeUpdate(string attributeName, Guid value) : this(attributeName)
		{
			// Stored as raw bytes in Guid.ToByteArray order, not as the textual form.
			_value = value.ToByteArray();
			_attributeType = AttributeType.ByteArray;
		}

		/// <summary>
		/// Set the value of a <see cref="Boolean"/> type field
		/// </summary>
		/// <param name="attributeName">The name of the field to be changed (set)</param>
		/// <param name="value">The value</param>
		public AttributeUpdate(string attributeName, bool value) : this(attributeName)
		{
			// Produces "TRUE" or "FALSE", the upper-case form directory booleans expect.
			_value = value.ToString(CultureInfo.InvariantCulture).ToUpperInvariant();
			_attributeType = AttributeType.String;
		}

		#region Translators

		/// <summary>
		/// Every modification replaces all existing values of the attribute with the new ones.
		/// </summary>
		public DirectoryAttributeModification ToDirectoryAttributeModification()
		{
			DirectoryAttributeModification result = null;
			switch (_attributeType)
			{
				case AttributeType.String:
					string stringObj = (string)_value;
					// An empty or null string returns null, which callers filter out, leaving the
					// attribute untouched.
					if (string.IsNullOrEmpty(stringObj))
					{
						// disable attribute update
						break;
					}
					else
					{
						result = new DirectoryAttributeModification
						{
							Name = _attributeName,
							Operation = DirectoryAttributeOperation.Replace
						};
						result.Add(stringObj);
						Tracer.Log(LogLevels.Verbose, "Adding string attribute '{0}': '{1}'", _attributeName, _value);
					}
					break;
				case AttributeType.ByteArray:
					result = new DirectoryAttributeModification
					{
						Name = _attributeName,
						Operation = DirectoryAttributeOperation.Replace
					};
					byte[] byteArray = (byte[])_value;
					result.Add(byteArray);
					// The length logged is the byte count of the value.
					Tracer.Log(LogLevels.Verbose, "Adding byte array attribute '{0}' ({1} bytes)", _attributeName, byteArray.Length);

					break;
				case AttributeType.StringArray:
					// An empty array replaces the attribute with no values, which is not skipped
					// as in the add path.
					result = new DirectoryAttributeModification
					{
						Name = _attributeName,
						Operation = DirectoryAttributeOperation.Replace
					};
					string[] stringArray = (string[])_value;
					foreach (string stringObj1 in stringArray)
					{
						result.Add(stringObj1);
					}
					// The count logged is the number of strings, despite the word in the message.
					Tracer.Log(LogLevels.Verbose, "Adding string array attribute '{0}' ({1} bytes)", _attributeName, stringArray.Length);
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			return result;
		}

		/// <summary>
		/// Returns null for empty input of any kind so Add can skip it, unlike the modification
		/// path for arrays.
		/// </summary>
		public DirectoryAttribute ToDirectoryAttributeAdd()
		{
			switch (_attributeType)
			{
				case AttributeType.String:
					string stringObj = _value as string;
					if (string.IsNullOrEmpty(stringObj))
					{
						return null;
					}
					return new DirectoryAttribute(_attributeName, stringObj);
				case AttributeType.ByteArray:
					byte[] byteArray = _value as byte[];
					if (byteArray == null)
					{
						return null;
					}
					return new DirectoryAttribute(_attributeName, byteArray);
				case AttributeType.StringArray:
					string[] stringArray = _value as string[];
					if (stringArray == null || !stringArray.Any())
					{
						return null;
					}
					DirectoryAttribute result = new DirectoryAttribute(_attributeName);
					foreach (string stringObj1 in stringArray)
					{
						result.Add(stringObj1);
					}
					return result;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		#endregion

		public override string ToString()
		{
			return _attributeName ?? base.ToString();
		}

		/// <summary>
		/// Types of attributes
		/// </summary>
		private enum AttributeType
		{
			String,
			ByteArray,
			StringArray
		}
	}
}
