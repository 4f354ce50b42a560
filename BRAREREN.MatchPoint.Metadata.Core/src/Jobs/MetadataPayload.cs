using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Metadata.Core.Config;

namespace BRAREREN.MatchPoint.Metadata.Core.Jobs
{
	/// <summary>
	/// Payload with metadata and field information
	/// </summary>
	public class MetadataPayload
	{
		/// <summary>
		/// List with the metadata targets
		/// </summary>
		private readonly List<TargetDefinition> targets;

		/// <summary>
		/// Dictionary with the field specifications
		/// </summary>
		private readonly Dictionary<string, MetadataFieldSpec> specs = new Dictionary<string, MetadataFieldSpec>();

		/// <summary>
		/// Dictionary with the metadata fields definitions
		/// </summary>
		private readonly Dictionary<string, MetadataFieldDefinition> definitions = new Dictionary<string, MetadataFieldDefinition>();

		/// <summary>
		/// Dictionary with the metadata values that apply
		/// </summary>
		private readonly Dictionary<string, MetadataValue> values = new Dictionary<string, MetadataValue>();

		/// <summary>
		/// The names of the fields that are available
		/// </summary>
		public string[] FieldNames
		{
			get
			{
				// Union already drops duplicate keys, so a field that has both a value and a
				// definition appears once; Distinct adds nothing.
				return values.Keys.Union(definitions.Keys).Distinct().ToArray();
			}
		}

		/// <summary>
		/// Flag that indicates if the payload has any value defined
		/// </summary>
		public bool HasValues
		{
			get
			{
				// A definition counts only when it carries its own FieldValue; definitions that
				// merely set a write mode do not make the payload non-empty.
				return values.Count > 0 || definitions.Any(d => d.Value.FieldValue != null);
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MetadataPayload" /> class
		/// </summary>
		/// <param name="targets">The available targets</param>
		public MetadataPayload(List<TargetDefinition> targets)
		{
			this.targets = targets;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MetadataPayload" /> class
		/// </summary>
		/// <param name="targets">The available targets</param>
		/// <param name="definitions">The fields definitions</param>
		/// <param name="specs">The fields specifications</param>
		/// <param name="values">The metadata values</param>
		public MetadataPayload(List<TargetDefinition> targets, IEnumerable<MetadataFieldDefinition> definitions, IEnumerable<MetadataFieldSpec> specs, IEnumerable<MetadataValue> values)
		{
			this.targets = targets;
			// ToDictionary throws on a duplicate FieldName, so each input sequence must hold at
			// most one entry per field.
			this.specs = specs.ToDictionary(s => s.FieldName, s => s);
			this.definitions = definitions.ToDictionary(d => d.FieldName, d => d);
			this.values = values.ToDictionary(v => v.FieldName, v => v);
		}

		/// <summary>
		/// Gets the field specifications
		/// </summary>
		/// <returns>Array with the field specifications</returns>
		public MetadataFieldSpec[] GetFieldSpecs()
		{
			var specs = this.specs.Values.ToList();

			var values = this.GetValues();

			foreach (var value in values)
			{
				// Declared specs take precedence; a spec is synthesized only for a value whose
				// field has none, typed from the value itself.
				if (!specs.Any(s => s.FieldName == value.FieldName))
				{
					var spec = new MetadataFieldSpec(value.FieldName, value.FieldType);

					// A definition, when present, supplies label and extra properties for the
					// synthesized spec, which lacks a schema.
					if (definitions.TryGetValue(value.FieldName, out var def))
					{
						spec.AdditionalProps = def.AdditionalProps;
						spec.Label = def.Label;
					}

					specs.Add(spec);
				}
			}

			return specs.ToArray();
		}

		/// <summary>
		/// Gets the values defined in the payload for the actual target
		/// </summary>
		/// <returns>Array with the set values fir the target</returns>
		public MetadataValue[] GetValues()
		{
			// Copies into a new dictionary so the definition values merged below never alter the
			// payload's own values.
			var values = this.values.Values.ToDictionary(v => v.FieldName, v => v);

			var defs = this.definitions.Values.Where(d => d.FieldValue != null);

			foreach (var def in defs)
			{
				var value = MetadataValue.Create(def.FieldName, def.FieldValue.Value, def.FieldValue.FieldType);

				// A definition's fixed value overrides any value read from a target for the same
				// field.
				values[def.FieldName] = value;
			}

			return values.Values.ToArray();
		}

		/// <summary>
		/// Add the definitions from targets
		/// </summary>
		/// <param name="url">The url of the target</param>
		/// <returns>The payload with the new definitions</returns>
		public MetadataPayload AddDefinitionsFromTargets(string containerUrl, string url)
		{
			// RIGHT we should not break the immutability of the existing dictionary and we should do the following
			// 1) Clone the dictionary of definitions into a new dictionary
			// 2) Update the new dictionary with the new values from targets
			// 3) Create a new object and initialize the dictionary
			// 4) Return the new object

			// Get the unique targets where we have to retrieve information
			var posTargets = targets
					.GetTargetHierarchy(url, containerUrl)
					.Reverse()
					.ToArray();

			// Select all the fields
			var fields = posTargets
						.SelectMany(p => p.Fields)
						.ToArray();

			// If nothing selected, we can return this payload
			if (!fields.Any())
			{
				// Returning the same instance is only valid because nothing is modified when no
				// target defines fields.
				return this;
			}

			// Create a new payload with the definitions
			var newPayload = this.Clone();

			// Targets were reversed, so later definitions replace earlier ones in this loop; the
			// last target in the reversed order wins for each field.
			foreach (var def in fields)
			{
				if (def.WriteFieldMode == WriteFieldMode.BreakInheritance)
				{
					// BreakInheritance removes everything inherited so far for the field, so
					// targets processed after this one can still define it again.
					newPayload.BreakInheritanceForField(def);
				}
				else
				{
					newPayload.definitions[def.FieldName] = def;
				}
			}
			return newPayload;
		}

		/// <summary>
		/// Add values from targets
		/// </summary>
		/// <param name="holder">The holder to process</param>
		/// <returns></returns>
		public async Task<MetadataPayload> AddValuesFromTargets(string containerUrl, IMetadataHolder holder)
		{
			// RIGHT we should not break the immutability of the existing dictionary and we should do the following
			// 1) Clone the dictionary of values into a new dictionary
			// 2) Update the new dictionary with the new values from targets
			// 3) Create a new object and initialize the dictionary
			// 4) Return the new object

			// Get the unique targets where we have to retrieve information
			var posTargets = targets
					.GetTargetHierarchy(holder.Url, containerUrl)
					.Reverse()
					.ToArray<TargetDefinition>();

			// With no targets in the hierarchy the holder is not queried at all.
			if (!posTargets.Any())
			{
				return this;
			}

			// Only fields named by some target are read, so the holder values stay limited to
			// configured fields.
			string[] fieldNamesInTargets = posTargets
							.SelectMany(p => p.Fields.Select(f => f.FieldName))
							.Distinct()
							.ToArray();

			// Retrieve the field values
			var metadata = await holder.GetValues(fieldNamesInTargets);

			// A null or empty result leaves the payload unchanged and returns the same instance.
			if (metadata == null || metadata.Length == 0)
			{
				return this;
			}

			// Create a new payload with the defined values for each field
			var newPayload = this.Clone();

			foreach (var value in metadata)
			{
				// A value read from the holder replaces any value already stored for the same
				// field in the clone.
				newPayload.values[value.FieldName] = value;
			}

			return newPayload;
		}

		/// <summary>
		/// Gets the values that must be written to the holder
		/// </summary>
		/// <param name="holderValue">The holder</param>
		/// <returns>The values that must be written to the holder</returns>
		public async Task<MetadataValue[]> GetValuesToWrite(IMetadataHolder holder)
		{
			// Retrieve the field values
			var metadata = await holder.GetValues(this.FieldNames);

			// The holder is read for every known field name, so the comparison below sees its
			// current contents.
			return GetValuesToWrite(metadata);
		}

		/// <summary>
		/// Gets the values that must be written to the holder
		/// </summary>
		/// <param name="holderValue">The actual values of the field in the holder</param>
		/// <returns>The values that must be written to the holder</returns>
		public MetadataValue[] GetValuesToWrite(params MetadataValue[] holderValues)
		{
			var values = this.GetValues();

			var targetValues = new List<MetadataValue>();

			foreach (var value in values)
			{
				var availability = value.GetValueAvailability(holderValues);

				bool canAddValue = false;

				// The indexer throws KeyNotFoundException when a value has no definition; every
				// value must therefore have a matching definition.
				var mode = definitions[value.FieldName].WriteFieldMode;

				switch (mode)
				{
					case WriteFieldMode.Always:
						// Always writes unless the holder already holds an equal value, avoiding
						// redundant writes.
						canAddValue = availability != ValueAvailability.AvailableAndSame;
						break;

					case WriteFieldMode.OnlyIfEmpty:
						// OnlyIfEmpty writes only when the holder lacks the field or holds null,
						// never over a differing non-null value.
						canAddValue = availability == ValueAvailability.Missing || availability == ValueAvailability.AvailableAndDefault;
						break;

					case WriteFieldMode.BreakInheritance:
						// BreakInheritance fields are never written.
						break;

					default:
						// Any other mode behaves like Always.
						canAddValue = availability != ValueAvailability.AvailableAndSame;
						break;
				}

				if (canAddValue)
				{
					targetValues.Add(value);
				}
			}

			return targetValues.ToArray();
		}

		/// <summary>
		/// Clones the payload
		/// </summary>
		/// <returns>The new instance of the payload initialized with the same data</returns>
		private MetadataPayload Clone()
		{
			// The clone gets new dictionaries but shares the targets list and the definition, spec
			// and value objects.
			return new MetadataPayload(this.targets, this.definitions.Values, this.specs.Values, this.values.Values);
		}

		/// <summary>
		/// Breaks the inheritance for inheritable field
		/// </summary>
		/// <param name="definition">The definition</param>
		private void BreakInheritanceForField(MetadataFieldDefinition definition)
		{
			// All three dictionaries are cleared for the field so it no longer appears in
			// FieldNames, GetValues or GetFieldSpecs.
			this.definitions.Remove(definition.FieldName);
			this.values.Remove(definition.FieldName);
			this.specs.Remove(definition.FieldName);
		}
	}
}
