/*
 * Creates and configures SharePoint list fields through the client object model, and writes
 * loosely typed values into list items. The Ensure* methods each build a field schema XML string
 * for one SharePoint type and pass it to EnsureField. EnsureField returns an existing field with
 * the same internal name unless forceAdd is set; otherwise it adds the schema and applies
 * per-language titles from a MuiString. The spec-driven EnsureField overload maps a FieldType to
 * one of these methods, connects taxonomy fields to a term set, then reloads and validates the
 * field. WriteFieldValue converts a value (string, string array or JArray) per FieldType,
 * resolving users and taxonomy field ids as needed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common.Events.FluentApi.Shared;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Newtonsoft.Json.Linq;

namespace BRAREREN.MatchPoint.Common
{
    public static class FieldHelper
    {
        static FieldHelper()
        {
            SPFix.Taxonomy();
        }

        /// <summary>
        /// Sets the field's title for each language in muiString and queues one field update. Null
        /// or empty input leaves the field untouched and queues nothing. The new titles reach the
        /// server only when the caller executes the context's pending query.
        /// </summary>
        public static void SetTitleResource(Field field, MuiString muiString)
        {
            if (muiString == null || muiString.Count == 0)
            {
                return;
            }

            foreach (var muiTitle in muiString)
            {
                // Keys are locale identifiers; GetCultureInfo turns each into a culture name such
                // as "de-DE", and throws for an unknown identifier. Mono lacks 1034 (Spanish,
                // traditional sort), which .NET names "es-ES".
                var localeId = muiTitle.Key == 1034 ? "es-ES" : CultureInfo.GetCultureInfo(muiTitle.Key).Name;
                var title = muiTitle.Value;

                // SetValueForUICulture takes a culture name, not a numeric LCID, which is why each
                // key is converted first.
                field.TitleResource.SetValueForUICulture(localeId, title);
            }

            field.Update();
        }

        /// <summary>
        /// Reads the field's title in every installed language of the parent web and returns the
        /// titles keyed by LCID. It takes two round trips. The first loads the installed languages
        /// and the field's EntityPropertyName, which must be known before one title request per
        /// language can be queued. The second resolves all those queued titles at once.
        /// </summary>
        public static async Task<MuiString> GetTitleResource(List list, Field field)
        {
            var ctx = list.Context;
            var languages = list.ParentWeb.RegionalSettings.InstalledLanguages;
            ctx.Load(field, f => f.EntityPropertyName);
            ctx.Load(languages);
            await ctx.ExecuteQueryAsync();
            // Each GetValueForUICulture call returns only a ClientResult placeholder; its Value is
            // filled in by the following ExecuteQueryAsync.
            var results = languages.ToDictionary(
                l => l.Lcid,
                l => field.TitleResource.GetValueForUICulture(l.LanguageTag)
            );
            await ctx.ExecuteQueryAsync();
            var ret = new MuiString();
            // Drops languages whose title is empty or equal to the field's EntityPropertyName. For
            // example, with 1031 returning the property name and 1033 returning a real label, the
            // result holds only 1033.
            foreach (var result in results.Where(r=>!string.IsNullOrEmpty(r.Value.Value) && r.Value.Value != field.EntityPropertyName))
            {
                ret[result.Key] = result.Value.Value;
            }

            return ret;

        }

        /// <summary>
        /// Maps SharePoint's TypeAsString to the program's FieldType. Types not listed here, such
        /// as Note, Boolean or User, map to Raw, so a field made by EnsureBoolean reads back as
        /// Raw.
        /// </summary>
        public static FieldType GetFieldType(Field field)
        {
            switch (field.TypeAsString)
            {
                case "Number":
                    return FieldType.Number;
                case "DateTime":
                    return FieldType.Date;
                case "Text":
                    return FieldType.String;
                case "TaxonomyFieldType":
                    return FieldType.Taxonomy;
                case "TaxonomyFieldTypeMulti":
                    return FieldType.MultiTaxonomy;
                case "Choice":
                    return FieldType.Choice;
                case "MultiChoice":
                    return FieldType.MultiChoice;
                default: // Fallback to raw
                    return FieldType.Raw;
            }
        }

        /// <summary>
        /// Returns AdditionalProps as T when it already is one. When it is a Json.NET JObject, it
        /// is converted with ToObject&lt;T&gt;. Any other value, including null, gives null.
        /// </summary>
        public static T GetAdditionalProps<T>(IFieldSpec fieldSpec)
            where T : class
        {
            if (!(fieldSpec.AdditionalProps is T specObj))
            {
                if (!(fieldSpec.AdditionalProps is JObject specJObj))
                {
                    return null;
                }

                specObj = specJObj.ToObject<T>();
            }

            return specObj;
        }

        /// <summary>
        /// Single-line text field of SharePoint type Text. Name becomes internal name and static
        /// name, and it is the display name when muiString has no label for the web's language.
        /// </summary>
        public static Field EnsureText(FieldCollection fields, string name, MuiString muiString = null, bool forceAdd = false)
        {
            return EnsureSimpleField(
                fields,
                name,
                "Text",
                muiString,
                forceAdd
            );
        }

        /// <summary>
        /// Multi-line text uses SharePoint type Note, which GetFieldType reports as Raw.
        /// </summary>
        public static Field EnsureMultilineText(FieldCollection fields, string name, MuiString muiString = null, bool forceAdd = false)
        {
            return EnsureSimpleField(
                fields,
                name,
                "Note",
                muiString,
                forceAdd
            );
        }

        /// <summary>
        /// Unlike the text overloads, this one accepts internalName, which replaces name for both
        /// the lookup and the schema; name is then only the display-name fallback. AddFieldOptions
        /// is passed through to AddFieldAsXml.
        /// </summary>
        public static Field EnsureNumber(FieldCollection fields, string name, MuiString muiString = null, bool forceAdd = false, string internalName = null, AddFieldOptions addFieldOptions = AddFieldOptions.AddFieldInternalNameHint)
        {
            return EnsureSimpleField(
                fields,
                name,
                "Number",
                muiString,
                forceAdd,
                false,
                internalName,
                addFieldOptions
            );
        }

        /// <summary>
        /// Declared as an extension method on FieldCollection, as is EnsureDateTime, so it can be
        /// called either way.
        /// </summary>
        public static Field EnsureBoolean(this FieldCollection fields, string name, MuiString muiString = null, bool forceAdd = false, string internalName = null, AddFieldOptions addFieldOptions = AddFieldOptions.AddFieldInternalNameHint)
        {
            return EnsureSimpleField(
                fields,
                name,
                "Boolean",
                muiString,
                forceAdd,
                false,
                internalName,
                addFieldOptions);
        }

        public static Field EnsureUser(FieldCollection fields, string name, MuiString muiString = null, bool forceAdd = false)
        {
            return EnsureSimpleField(
                fields,
                name,
                "User",
                muiString,
                forceAdd
            );
        }

        /// <summary>
        /// Passes multi = true, so the schema carries Mult='TRUE' for a multi-valued user field.
        /// </summary>
        public static Field EnsureMultiUser(FieldCollection fields, string name, MuiString muiString = null, bool forceAdd = false)
        {
            return EnsureSimpleField(
                fields,
                name,
                "UserMulti",
                muiString,
                forceAdd,
                true
            );
        }

        public static Field EnsureDateTime(this FieldCollection fields, string name, MuiString muiString = null, bool forceAdd = false, string internalName = null, AddFieldOptions addFieldOptions = AddFieldOptions.AddFieldInternalNameHint)
        {
            return EnsureSimpleField(
                fields,
                name,
                "DateTime",
                muiString,
                forceAdd,
                false,
                internalName,
                addFieldOptions
            );
        }

        /// <summary>
        /// EnsureChoice and EnsureMultiChoice differ only in the Type attribute they pass to
        /// EnsureBaseChoice.
        /// </summary>
        public static Field EnsureChoice(FieldCollection fields, string name, List<string> choices, MuiString muiString = null, bool forceAdd = false, string internalName = null, AddFieldOptions addFieldOptions = AddFieldOptions.AddFieldInternalNameHint)
        {
            return EnsureBaseChoice(fields, name, choices, "Choice", muiString, forceAdd, internalName, addFieldOptions);
        }

        public static Field EnsureMultiChoice(FieldCollection fields, string name, List<string> choices, MuiString muiString = null, bool forceAdd = false, string internalName = null, AddFieldOptions addFieldOptions = AddFieldOptions.AddFieldInternalNameHint)
        {
            return EnsureBaseChoice(fields, name, choices, "MultiChoice", muiString, forceAdd, internalName, addFieldOptions);
        }

        /// <summary>
        /// Creates only the taxonomy field itself; the term set is connected separately, as
        /// ConnectTaxonomyField does in the spec-driven EnsureField.
        /// </summary>
        public static Field EnsureTaxonomy(FieldCollection fields, string name, MuiString muiString = null, bool forceAdd = false)
        {
            return EnsureSimpleField(fields, name, "TaxonomyFieldType", muiString, forceAdd);
        }

        /// <summary>
        /// Casts the result to TaxonomyField and sets AllowMultipleValues, which ValidateField
        /// requires for MultiTaxonomy. This also runs on an existing field returned by the lookup,
        /// so an existing single-value field with this name is switched to multi-valued.
        /// </summary>
        public static Field EnsureMultiTaxonomy(FieldCollection fields, string name, MuiString muiString = null, bool forceAdd = false)
        {
            TaxonomyField field = fields.Context.CastTo<TaxonomyField>(
                EnsureSimpleField(fields, name, "TaxonomyFieldTypeMulti", muiString, forceAdd)
            );
            field.AllowMultipleValues = true;
            field.Update();
            return field;
        }

        /// <summary>
        /// Builds a Choice or MultiChoice schema in dropdown format. For example, choices ["A", "B
        /// &amp; C"] give &lt;CHOICES&gt;&lt;CHOICE&gt;A&lt;/CHOICE&gt;&lt;CHOICE&gt;B &amp;amp;
        /// C&lt;/CHOICE&gt;&lt;/CHOICES&gt;.
        /// </summary>
        private static Field EnsureBaseChoice(FieldCollection fields, string name, List<string> choices, string choiceType, MuiString muiString = null, bool forceAdd = false, string internalName = null, AddFieldOptions addFieldOptions = AddFieldOptions.AddFieldInternalNameHint)
        {
            // The lookup and the schema both use internalName when it is given, as in
            // EnsureSimpleField, so a second call finds the field instead of adding it again.
            return EnsureField(internalName ?? name, fields, () =>
            {
                // Choice values and the title are XML-escaped, so markup, ampersands or quotes in
                // them stay text. No choices give an empty choice list.
                string choicesXml = "";
                foreach (var choice in choices ?? new List<string>())
                {
                    choicesXml += $"<CHOICE>{SecurityElement.Escape(choice)}</CHOICE>";
                }

                // DisplayName is the muiString label for the web's language, falling back to name.
                // Resolving it costs a round trip whenever muiString is given.
                return $"<Field Type='{choiceType}' Name='{internalName ?? name}' StaticName='{internalName ?? name}' DisplayName='{SecurityElement.Escape(TryGetInWebLanguage(fields.Context as ClientContext, muiString) ?? name)}' " +
                       $"Format='Dropdown'>" +
                       $"<CHOICES>{choicesXml}</CHOICES></Field>";
            }, forceAdd, muiString, addFieldOptions);
        }


        /// <summary>
        /// Builds a self-closing Field schema. For example, type Number, name Amount and no label
        /// give &lt;Field Type='Number' Name='Amount' StaticName='Amount' DisplayName='Amount'
        /// /&gt;. Mult='TRUE' is added only when multi is set.
        /// </summary>
        private static Field EnsureSimpleField(FieldCollection fields, string name, string type, MuiString muiString = null, bool forceAdd = false, bool multi = false, string internalName = null, AddFieldOptions addFieldOptions = AddFieldOptions.AddFieldInternalNameHint)
        {
            return EnsureField(internalName ?? name, fields, () =>
                $"<Field Type='{type}' Name='{internalName ?? name}' StaticName='{internalName ?? name}' DisplayName='{SecurityElement.Escape(TryGetInWebLanguage(fields.Context as ClientContext, muiString) ?? name)}' " +
                   $"{(multi ? "Mult='TRUE'" : "")}/>"
                , forceAdd, muiString, addFieldOptions);
        }


        /// <summary>
        /// Returns the muiString label for the web's language, or null in these cases: muiString or
        /// ctx is null, the language has no label, or anything throws. Exceptions are swallowed so
        /// that callers fall back to name. The ExecuteQuery also sends everything already queued on
        /// the context.
        /// </summary>
        public static string TryGetInWebLanguage(ClientContext ctx, MuiString muiString)
        {
            try
            {
                if (muiString != null && ctx != null)
                {
                    ctx.Load(ctx.Web, w => w.Language);
                    ctx.ExecuteQuery();
                    // Web.Language is converted to int to match the MuiString keys; a value of 0
                    // counts as no language.
                    var webLcid = Convert.ToInt32(ctx.Web.Language);
                    if (webLcid > 0 && muiString.TryGetValue(webLcid, out var label))
                    {
                        return label;
                    }
                }
            }
            catch
            {
            }

            return null;
        }


        /// <summary>
        /// Shared entry point for the Ensure* helpers. GetSchemaXml is invoked only when a new
        /// field is needed, so its display-name round trip is skipped when the field already
        /// exists. With forceAdd the lookup is skipped and a field is always added. The new field
        /// is added to the default view and gets its titles; an existing field's titles are left
        /// untouched.
        /// </summary>
        public static Field EnsureField(string internalName, FieldCollection fields, Func<string> getSchemaXml, bool forceAdd, MuiString muiString, AddFieldOptions addFieldOptions = AddFieldOptions.AddFieldInternalNameHint)
        {
            if (!forceAdd && TryGetAvailableField(internalName, fields, out var existingField))
            {
                return existingField;
            }

            var schemaXml = getSchemaXml.Invoke();
            var field = fields.AddFieldAsXml(schemaXml, true, addFieldOptions);
            SetTitleResource(field, muiString);
            return field;
        }

        /// <summary>
        /// Scans the collection as already loaded in the client object, with no round trip. A field
        /// whose InternalName throws when read is skipped rather than failing the search. The first
        /// exact, case-sensitive match wins.
        /// </summary>
        private static bool TryGetAvailableField(string internalName, FieldCollection fields, out Field field)
        {
            foreach (Field f in fields)
            {
                try
                {
                    if (f.InternalName != internalName)
                    {
                        continue;
                    }

                    field = f;
                    return true;
                }
                catch
                {
                }
            }

            field = null;
            return false;
        }

        /// <summary>
        /// Sets item[fieldName] to a value in the form the field type expects. It only assigns the
        /// value, so the caller still has to call item.Update and execute the query. Person types
        /// resolve each login through Web.EnsureUser, with one round trip per user. Taxonomy types
        /// look up the field id through FieldInfoCache.
        /// </summary>
        public static void WriteFieldValue(ClientContext ctx, ListItem item, FieldType type, string fieldName,
            object fieldValue)
        {
            switch (type)
            {
                case FieldType.Boolean:
                case FieldType.Choice:
                case FieldType.Date:
                case FieldType.Number:
                case FieldType.String:
                case FieldType.Raw:
                    // These types take the value unchanged, so the caller must already supply a
                    // form SharePoint accepts.
                    item[fieldName] = fieldValue;
                    break;
                case FieldType.Person:
                    // A non-string value makes this cast throw InvalidCastException; null clears
                    // the field.
                    var username = (string)fieldValue;
                    if (username != null)
                    {
                        var user = ctx.Web.EnsureUser(username);
                        ctx.Load(user, u => u.Id);
                        ctx.ExecuteQuery();
                        item[fieldName] = user.Id;
                    }
                    else
                    {
                        item[fieldName] = null;
                    }
                    break;
                case FieldType.MultiPerson:
                    var users = new List<FieldUserValue>();
                    // Null entries are skipped. A value that is neither a JArray nor a string[]
                    // yields no users, so an empty array is written.
                    foreach (string username2 in GetAsStringArray(fieldValue))
                    {
                        if (username2 != null)
                        {
                            var user = ctx.Web.EnsureUser(username2);
                            ctx.Load(user, u => u.Id);
                            ctx.ExecuteQuery();
                            users.Add(new FieldUserValue { LookupId = user.Id });
                        }
                    }
                    item[fieldName] = users.ToArray();
                    break;
                case FieldType.MultiChoice:
                    var choiceIds = new List<string>();
                    foreach (string choice in GetAsStringArray(fieldValue))
                    {
                        choiceIds.Add(choice);
                    }
                    item[fieldName] = choiceIds;
                    break;
                case FieldType.Taxonomy:
                    // https://docs.microsoft.com/en-us/previous-versions/office/developer/sharepoint-client/hh185011(v%3doffice.15)
                    var termGuid = string.IsNullOrEmpty((string)fieldValue) ? Guid.Empty : Guid.Parse((string)fieldValue);
                    GetFieldIdAndExecute(item, fieldName, fieldId =>
                    {
                        item.SetTaxonomyFieldValue(fieldId, null, termGuid);
                    });
                    break;
                case FieldType.MultiTaxonomy:
                    // Accepts an IEnumerable<string>, which includes string[] and is checked
                    // first, or a JArray; anything else throws. Each entry becomes a (term id,
                    // null label) pair and null entries become Guid.Empty. For example, [id A,
                    // null] gives [(A, null), (Guid.Empty, null)].
                    var jFieldValue = fieldValue as JArray;
                    var fieldValueEnumerable = fieldValue as IEnumerable<string>;
                    if (jFieldValue == null && fieldValueEnumerable == null)
                    {
                        throw new Exception($"Value of a field with type MultiTaxonomy must be an array (field name: '{fieldName}').");
                    }
                    var termIds = (fieldValueEnumerable != null
                                      ? fieldValueEnumerable.OfType<object>().ToList()
                                          : jFieldValue.ToObject<List<object>>())
                        ?.ConvertAll(v => new KeyValuePair<Guid, string>((string)v == null ? Guid.Empty : Guid.Parse((string)v), null))
                        ?? new List<KeyValuePair<Guid, string>>();
                    GetFieldIdAndExecute(item, fieldName, fieldId =>
                    {
                        item.SetTaxonomyFieldValues(fieldId, termIds);
                    });
                    break;
                case FieldType.WorkspaceRole:
                    // Can't write field value of type WorkspaceRole when setting role assignment
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Runs doWithFieldId with the cached field id. If anything throws, it reloads that field's
        /// cache entry and runs once more, and a failure on the retry propagates. The retry also
        /// follows an exception from doWithFieldId itself, so the action may run twice.
        /// </summary>
        private static void GetFieldIdAndExecute(ListItem item, string fieldName, Action<Guid> doWithFieldId)
        {
            void GetFieldIdAndExecuteInternal(bool forceReload)
            {
                // item.SetTaxonomyFieldValue crashes without field id being passed explicitly.
                // item.ParentList.Fields.GetByInternalNameOrTitle is quite slow, so we cache the field ids
                var fieldId = FieldInfoCache.Get(item, fieldName, forceReload).FieldId;
                doWithFieldId(fieldId);
            }

            try
            {
                GetFieldIdAndExecuteInternal(false);
            }
            catch (Exception)
            {
                // Make a retry after forcing a reload of the field info cache
                GetFieldIdAndExecuteInternal(true);
            }
        }


        /// <summary>
        /// Accepts a JArray or a string[]. Any other value, including null or a List&lt;string&gt;,
        /// yields an empty array.
        /// </summary>
        private static string[] GetAsStringArray(object fieldValue)
        {
            var jFieldValue = fieldValue as JArray;
            return jFieldValue?.ToObject<string[]>() ?? (fieldValue as string[]) ?? Array.Empty<string>();
        }

        /// <summary>
        /// Creates the field described by fieldSpec, using its Id as the name and its Label as the
        /// per-language title, then validates it with a server query. A validation failure is
        /// rethrown with the field's id and type, keeping only the original exception's message.
        /// WorkspaceRole creates nothing but still goes through validation.
        /// </summary>
        public static void EnsureField(FieldCollection fields, IFieldSpec fieldSpec)
        {
            switch (fieldSpec.Type)
            {
                case FieldType.Number:
                    EnsureNumber(fields, fieldSpec.Id, fieldSpec.Label, false);
                    break;
                case FieldType.Boolean:
                    EnsureBoolean(fields, fieldSpec.Id, fieldSpec.Label, false);
                    break;
                case FieldType.String:
                    // Multiline in the string props selects a Note field; missing props give
                    // single-line Text.
                    if (FieldHelper.GetAdditionalProps<AdditionalStringProps>(fieldSpec)?.Multiline ?? false)
                    {
                        EnsureMultilineText(fields, fieldSpec.Id, fieldSpec.Label, false);
                    }
                    else
                    {
                        EnsureText(fields, fieldSpec.Id, fieldSpec.Label, false);
                    }
                    break;
                case FieldType.Choice:
                    AdditionalChoiceProps singleChoiceProps = FieldHelper.GetAdditionalProps<AdditionalChoiceProps>(fieldSpec);
                    // With no choice props the list is null, and the field gets no choices.
                    EnsureChoice(fields, fieldSpec.Id, singleChoiceProps?.Choices.Select(c => c.Value).ToList(), fieldSpec.Label, false);
                    break;
                case FieldType.MultiChoice:
                    AdditionalChoiceProps multiChoiceProps = FieldHelper.GetAdditionalProps<AdditionalChoiceProps>(fieldSpec);
                    EnsureMultiChoice(fields, fieldSpec.Id, multiChoiceProps?.Choices.Select(c => c.Value).ToList(), fieldSpec.Label, false);
                    break;
                case FieldType.Date:
                    EnsureDateTime(fields, fieldSpec.Id, fieldSpec.Label, false);
                    break;
                case FieldType.Person:
                    EnsureUser(fields, fieldSpec.Id, fieldSpec.Label, false);
                    break;
                case FieldType.MultiPerson:
                    EnsureMultiUser(fields, fieldSpec.Id, fieldSpec.Label, false);
                    break;
                case FieldType.Taxonomy:
                    // The term set from the props is connected after creation. ValidateField then
                    // requires a valid term set, so a taxonomy spec without props fails unless the
                    // field already had one.
                    Field taxField = EnsureTaxonomy(fields, fieldSpec.Id, fieldSpec.Label);
                    ConnectTaxonomyField(fieldSpec, taxField);
                    break;
                case FieldType.MultiTaxonomy:
                    Field multiTaxField = EnsureMultiTaxonomy(fields, fieldSpec.Id, fieldSpec.Label);
                    ConnectTaxonomyField(fieldSpec, multiTaxField);
                    break;
                case FieldType.WorkspaceRole:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            try
            {
                ValidateField(fields, fieldSpec);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to validate created field with internal name '{fieldSpec.Id}' and type '{fieldSpec.Type}': {ex.Message}");
            }
        }

        /// <summary>
        /// Parses TermSetId from the taxonomy props and hands the field to
        /// TaxonomyHelper.ConnectTaxonomyField. A missing or malformed id, or any failure there, is
        /// rethrown with the field id and the original as inner exception. Without props, the field
        /// is left as it is.
        /// </summary>
        private static void ConnectTaxonomyField(IFieldSpec field, Field taxField)
        {
            try
            {
                AdditionalTaxonomyProps taxProps = FieldHelper.GetAdditionalProps<AdditionalTaxonomyProps>(field);
                if (taxProps == null)
                {
                    return; // Nothing to configure ...
                }

                Guid termSetId = Guid.Parse(taxProps.TermSetId);

                TaxonomyHelper.ConnectTaxonomyField(taxField, termSetId);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to set taxonomy settings for field {field.Id}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Loads the field by internal name or title in one round trip, which also sends anything
        /// still queued, such as added fields and title updates. Only taxonomy fields are checked:
        /// the term set must be set and valid, and AllowMultipleValues must match the spec's type.
        /// Other field types pass unchecked.
        /// </summary>
        public static void ValidateField(FieldCollection fields, IFieldSpec fieldSpec)
        {
            // Validate whether the termset is valid
            var ctx = fields.Context;
            Field fieldByName = fields.GetByInternalNameOrTitle(fieldSpec.Id);
            ctx.Load(fieldByName);
            ctx.ExecuteQuery();
            // TypedObject exposes the field as its concrete client type, so only a taxonomy field
            // matches here.
            if (fieldByName.TypedObject is TaxonomyField taxonomyField)
            {
                if (taxonomyField.TermSetId == Guid.Empty || !taxonomyField.IsTermSetValid)
                {
                    throw new Exception("Taxonomy field does not have a valid TermSetId.") ;
                }
                else if (taxonomyField.AllowMultipleValues && fieldSpec.Type == FieldType.Taxonomy)
                {
                    throw new Exception("Taxonomy field has AllowMultipleValues when single value is expected.") ;
                }
                else if (!taxonomyField.AllowMultipleValues && fieldSpec.Type == FieldType.MultiTaxonomy)
                {
                    throw new Exception("Taxonomy field does not have AllowMultipleValues even though it is expected.") ;
                }
            }
        }
    }
}
