using BRAREREN.MatchPoint.Common;
using System;
using System.Linq;

namespace BRAREREN.MatchPoint.Metadata.Core.Jobs
{
	/// <summary>
	/// Stores metadata field as received from Schema.xml
	/// </summary>
	public class MetadataFieldSpec : IMetadataField, IFieldSpec
	{
		#region Public Properties

		/// <summary>
		/// Gets or sets the field name
		/// </summary>
		public string FieldName { get; set; }

		/// <summary>
		/// The id of the field
		/// </summary>
		public string Id => FieldName;

		/// <summary>
		/// Gets the label of the field
		/// </summary>
		public MuiString Label { get; set; }

		/// <summary>
		/// Gets or sets the type of the field
		/// </summary>
		public FieldType? FieldType { get; set; }


		/// <summary>
		/// The type of the field
		/// </summary>
		public FieldType Type => FieldType ?? BRAREREN.MatchPoint.Common.FieldType.String;


		/// <summary>
		/// The full schema for a field
		/// </summary>
		public string SchemaXml { get; set; }

		/// <summary>
		/// An object that can be used to define additional properties for
		/// the field like the properties that apply to complex fields
		/// </summary>
		public System.Object AdditionalProps { get; set; }

		#endregion Public Properties

		#region Constructor

		/// <summary>
		/// Initializes a new instance of the <see cref="MetadataFieldSpec" /> class.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <param name="schemaXml">A string with the field schema</param>
		public MetadataFieldSpec(string fieldName, string schemaXml)
		{
			// FieldType stays null here, so Type reports String until it is set.
			this.FieldName = fieldName;
			this.SchemaXml = schemaXml;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MetadataFieldSpec" /> class.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <param name="fieldType">The type of the field</param>
		public MetadataFieldSpec(string fieldName, FieldType fieldType)
		{
			// SchemaXml stays null when the spec is built from a type alone.
			this.FieldName = fieldName;
			this.FieldType = fieldType;
		}

		#endregion Constructor
	}
}
