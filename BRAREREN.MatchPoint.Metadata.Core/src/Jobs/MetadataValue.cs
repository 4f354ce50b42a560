using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using Microsoft.SharePoint.Client.Taxonomy;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BRAREREN.MatchPoint.Metadata.Core.Jobs
{
	/// <summary>
	/// Value of a metadata field
	/// </summary>
	public class MetadataValue : IMetadataField
	{
		/// <summary>
		/// Precision used when comparing numbers
		/// </summary>
		private const double Precision = 1e-06;

		/// <summary>
		/// Gets or sets the name of the field
		/// </summary>
		public string FieldName { get; set; }

		/// <summary>
		/// Gets or sets the actual value of the field in the target
		/// </summary>
		public object Value { get; set; }

		/// <summary>
		/// Gets a value indicating whether this value represents more than one logical value
		/// </summary>
		public bool IsMultiValue
		{
			get
			{
				// A string array counts as multi-valued even when the field type says otherwise.
				return FieldType == FieldType.MultiChoice
						|| FieldType == FieldType.MultiPerson
						|| FieldType == FieldType.MultiTaxonomy
						|| Value is string[];
			}
		}

		/// <summary>
		/// The type of the field that is being set
		/// </summary>
		public FieldType FieldType { get; private set; } = FieldType.String;

		/// <summary>
		/// Default constructor to support serialization
		/// </summary>
		public MetadataValue()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MetadataValue" /> class
		/// </summary>
		/// <param name="fieldName">The name of the field</param>
		/// <param name="value">The value of the field</param>
		private MetadataValue(string fieldName, object value)
		{
			this.FieldName = fieldName;
			this.Value = value;
		}

		/// <summary>
		/// Returns a string representation of the object
		/// </summary>
		/// <returns>A string with the description of the object</returns>
		public override string ToString()
		{
			var actualValue = this.GetValueAsString();

			// GetValueAsString already returns "null" for a null value, so the fallback here is
			// never reached.
			return $"{this.FieldName} ({this.FieldType}): {actualValue ?? "null"}";
		}

		/// <summary>
		/// Gets the value of the field as string
		/// </summary>
		/// <returns>The value as string</returns>
		private string GetValueAsString()
		{
			return GetValueAsString(this);
		}

		/// <summary>
		/// Gets the value of the field as string
		/// </summary>
		/// <returns>The value as string</returns>
		private static string GetValueAsString(MetadataValue metadataValue)
		{
			if (metadataValue.IsMultiValue)
			{
				// A multi-value type holding something other than an object sequence falls back to
				// plain string conversion.
				if (metadataValue.Value is IEnumerable<object> enumerable)
				{
					return "[" + string.Join(", ", enumerable.Select(GetSimpleValueAsString)) + "]";
				}
			}

			return GetSimpleValueAsString(metadataValue.Value);
		}

		/// <summary>
		/// Gets the value of the field as string
		/// </summary>
		/// <returns>The value as string</returns>
		private static string GetSimpleValueAsString(object value)
		{
			// It is highly probable that we are dealing with basic scalar types so lets keep
			// it simple with conversion to string or presenting "null"

			if (value != null)
			{
				return Convert.ToString(value);
			}

			return "null";
		}

		/// <summary>
		/// Compare this value to the target values collection
		/// </summary>
		/// <param name="targetValues">The collection of values applicable to the target</param>
		/// <returns>A value indicating the status of the value</returns>
		public ValueAvailability GetValueAvailability(params MetadataValue[] targetValues)
		{
			// Only the first holder value with the same field name is considered; a null array
			// counts as missing.
			var existingMetadata = targetValues?.FirstOrDefault(v => v.FieldName == this.FieldName);

			// If the metadata value has no target value, the metadata is simply missing
			if (existingMetadata == null)
			{
				return ValueAvailability.Missing;
			}

			// If target value and metadata value are the same, with this we can tell that the metadata exists
			if (AreEqual(this, existingMetadata))
			{
				return ValueAvailability.AvailableAndSame;
			}

			// If logically the two values are not the same but the target has no value, we have found an empty value
			if (existingMetadata.Value == null)
			{
				// Reached only when the values differ, so this is a holder value of null against a
				// non-null payload value.
				return ValueAvailability.AvailableAndDefault;
			}

			// The values are different so using the config we can decide what to do
			return ValueAvailability.AvailableAndDifferent;
		}

		/// <summary>
		/// Check if two registered metadata have the same value
		/// </summary>
		/// <param name="mv1">First metadata to compare</param>
		/// <param name="mv2">Second metadata to compare</param>
		/// <returns>A value indicating if the field values are the same</returns>
		public static bool AreEqual(MetadataValue mv1, MetadataValue mv2)
		{
			object v1 = mv1.Value;
			object v2 = mv2.Value;

			// Field names must match exactly (case-sensitive) before any value comparison.
			return mv1.FieldName == mv2.FieldName &&
					(object.Equals(v1, v2) || CompareAsStringArrays(v1, v2) || CompareAsNumbersOrBooleans(v1, v2));
		}

		/// <summary>
		/// Compare the values as string arrays
		/// </summary>
		/// <param name="v1">First value to compare</param>
		/// <param name="v2">Second value to compare</param>
		/// <returns>A value indicating if both are string arrays with the same items</returns>
		private static bool CompareAsStringArrays(object v1, object v2)
		{
			var v1AsEnumerable = v1 as string[];
			var v2AsEnumerable = v2 as string[];

			if (v1AsEnumerable != null && v2AsEnumerable != null && v1AsEnumerable.Length == v2AsEnumerable.Length)
			{
				// Order matters: ["a","b"] and ["b","a"] are unequal.
				for (int i = 0; i < v1AsEnumerable.Length; i++) if (v1AsEnumerable[i] != v2AsEnumerable[i]) return false;

				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Compare the values as numbers or boolean
		/// </summary>
		/// <param name="v1">First value to compare</param>
		/// <param name="v2">Second value to compare</param>
		/// <returns>A value indicating if both values are numerically equal</returns>
		private static bool CompareAsNumbersOrBooleans(object v1, object v2)
		{
			// Convert.ToDouble turns null into 0, so an empty value never equals zero or false.
			if (v1 == null || v2 == null) return false;

			try
			{
				// Good enough

				// In consideration to people that may not realize that
				// floating numbers are inherently imprecise lets use
				// precision in comparisons. However, this decision highly
				// dependents in the use case.

				var dv1 = Convert.ToDouble(v1);

				var dv2 = Convert.ToDouble(v2);

				// Values within 1e-06 count as equal, e.g. 0.1+0.2 versus 0.3. Booleans convert to
				// 1 or 0, so true equals 1.
				return Math.Abs(dv1 - dv2) < Precision;
			}
			catch
			{
				// It is not a number
				return false;
			}
		}

		/// <summary>
		/// Gets the value of for use during debugging
		/// </summary>
		/// <returns>Returns the value for debugging</returns>
		public static string GetAsDebugString(MetadataValue mv)
		{
			var value = mv?.Value;

			if (value == null)
			{
				return "null";
			}

			// We stay on the safe side with a bit of redundancy

			var values = new List<string>()
			{
				// The value as string
				"ToString:" + value,

				// The value represented as JSon
				"JSON:" + GetAsJson(value)
			};

			return string.Join("|", values);
		}

		/// <summary>
		/// Gets a string representation of the object as JSON
		/// </summary>
		/// <param name="o">The object</param>
		/// <returns>The string representation of the object as JSON</returns>
		private static string GetAsJson(object o)
		{
			try
			{
				return JsonConvert.SerializeObject(o);
			}
			catch
			{
				// Any serialization error is swallowed so debug output never throws.
				return "[Failed to deserialize]";
			}
		}

		/// <summary>
		/// Creates a new metadata value from a field definition
		/// </summary>
		/// <param name="def">The field definition</param>
		/// <returns>The new field</returns>
		public static MetadataValue Create(MetadataFieldDefinition def)
		{
			// Throws when the definition has no FieldValue; callers must check it first.
			return Create(def.FieldName, def.FieldValue.Value, def.FieldValue.FieldType);
		}

		/// <summary>
		/// Creates a new metadata value
		/// </summary>
		/// <param name="fieldName">The field name</param>
		/// <param name="value">The value for the value</param>
		/// <param name="fieldType">The type of the field</param>
		/// <returns>The new field</returns>
		public static MetadataValue Create(string fieldName, object value, FieldType? fieldType = null)
		{
			var mv = new MetadataValue()
			{
				FieldName = fieldName
			};
			switch (value)
			{
				// Taxonomy values are reduced to term GUIDs so they compare as plain strings or
				// string arrays.
				case TaxonomyFieldValue tv:
					mv.FieldType = FieldType.Taxonomy;
					mv.Value = tv.TermGuid;
					break;

				case IEnumerable<TaxonomyFieldValue> mt:
					mv.FieldType = FieldType.MultiTaxonomy;
					mv.Value = mt.Select(f => f.TermGuid).ToArray();
					break;

				case double dv:
					mv.FieldType = FieldType.Number;
					mv.Value = dv;
					break;

				// A plain string is typed Choice by default, not String.
				case string sv:
					mv.FieldType = FieldType.Choice;
					mv.Value = sv;
					break;

				case string[] csv:
					mv.FieldType = FieldType.MultiChoice;
					mv.Value = csv;
					break;

				case DateTime dtv:
					mv.FieldType = FieldType.Date;
					mv.Value = dtv;
					break;

				// Unmatched values such as int or bool keep the default String type unless a type is
				// passed.
				default:
					mv.Value = value;
					break;
			}

			//We need to make sure that the new Value
			//we are assigning is the desired type,
			//otherwise the values are not being populated
			//correctly in the config results file
			if (fieldType != null)
			{
				// An explicit type overrides the one inferred above but does not convert the
				// value.
				mv.FieldType = fieldType.Value;
			}

			return mv;
		}
	}
}
