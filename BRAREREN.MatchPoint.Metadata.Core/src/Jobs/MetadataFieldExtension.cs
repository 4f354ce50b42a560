using System;
using System.Collections.Generic;
using System.Linq;
using BRAREREN.MatchPoint.Metadata.Core.Config;

namespace BRAREREN.MatchPoint.Metadata.Core.Jobs
{
	/// <summary>
	/// Extension methods for manipulating fields and values
	/// </summary>
	public static class MetadataFieldExtension
	{
		/// <summary>
		/// Extracts the field names from a field spec list
		/// </summary>
		/// <typeparam name="T">IMetadataField</typeparam>
		/// <param name="fields">The fields</param>
		/// <returns>Array with the field names</returns>
		public static string[] GetFieldNames<T>(this IEnumerable<T> fields) where T : IMetadataField
		{
			// Enumerates the source once; a null sequence throws.
			return fields.Select(f => f.FieldName).ToArray();
		}

		/// <summary>
		/// Returns the values as array of strings
		/// </summary>
		/// <param name="values">The values</param>
		/// <returns>Array with the values as strings</returns>
		public static string[] AsStrings(this IEnumerable<MetadataValue> values)
		{
			// A null sequence yields an empty array instead of throwing.
			return values?.Select(v => v.ToString()).ToArray() ?? Array.Empty<string>();
		}

		/// <summary>
		/// Returns the field definitions of a source or target definition
		/// </summary>
		/// <param name="fieldsDefiner">The source or target definition</param>
		/// <returns>Array with the field definitions</returns>
		public static MetadataFieldDefinition[] GetFieldSpecs(this IFieldsDefiner fieldsDefiner)
		{
			return fieldsDefiner.Fields;
		}
	}
}
