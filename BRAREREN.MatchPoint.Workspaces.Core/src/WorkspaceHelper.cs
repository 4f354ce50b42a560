/*
 * Builds and maintains a SharePoint workspace site through the client object model: creating the
 * workspace list, its content type and its fields from a workspace type config, reading item
 * values into payload form, and validating and writing payloads back to the item, the web title
 * and the site groups. Every method works through the ClientContext it is given, queuing requests
 * and sending them with ExecuteQuery. Some methods, such as UpdateUsersInGroup, leave their
 * changes queued for a later call to send. A new workspace is set up by EnsureList, then
 * EnsureFields, then UpdateItemValues on the single workspace item.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;
using BRAREREN.MatchPoint.Common;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using OfficeDevPnP.Core.Extensions;

namespace BRAREREN.MatchPoint.Workspaces.Core
{
	// #### This class and all methods are for internal use in the Worksapce Core project ####
	public static partial class WorkspaceHelper
	{
		/// <summary>
		/// Ensures that a SharePoint content type with given name exists within the consuming site's content type collection.
		/// </summary>
		/// <returns>Returns the ensured content type instance.</returns>
		public static ContentType EnsureContentType(ClientContext ctx, string name)
		{
			// All content types of the web are fetched in one round trip so the lookup by name
			// happens on the client; the match is exact and case-sensitive.
			var cts = ctx.Web.ContentTypes;
			ctx.Load(cts);
			ctx.ExecuteQuery();

			foreach (var existCT in cts)
			{
				if (existCT.Name == name)
					return existCT;
			}

			// Only the name is set, so the server picks the remaining content type settings; the
			// second ExecuteQuery commits the creation before the instance is returned.
			ContentTypeCreationInformation creationInfo = new ContentTypeCreationInformation
			{
				Name = name,
			};
			var result = cts.Add(creationInfo);

			ctx.ExecuteQuery();

			return result;
		}

		public static void EnsureListFields(ConfigField[] configFields, FieldCollection listFields)
		{
			// Ensure all config custom fields exist in the List that are not "DoNotPersist"
			foreach (var configField in configFields.Where(f => !f.DoNotPersist))
			{
				// Reserved ids get special treatment: only Description gets a field (multiline
				// text), and any other reserved id gets no list field here.
				if (Enum.TryParse<ReservedFieldIds>(configField.Id, out ReservedFieldIds reservedFieldId))
				{
					switch (reservedFieldId)
					{
						case ReservedFieldIds.Description:
							FieldHelper.EnsureMultilineText(listFields, configField.Id);
							break;
						default:
							break;
					}
				}
				else
				{
					// Every non-reserved, persisted config field is passed to
					// FieldHelper.EnsureField on the given field collection; nothing is sent here,
					// and EnsureFields executes the queued requests afterwards.
					FieldHelper.EnsureField(listFields, configField);
				}
			}
		}

		public static WorkspaceTypeConfigDTO GetWorkspaceConfigFromItem(ListItem item, TenantScopedWorkspacesDb db)
		{
			// The type key read from the item selects the matching config among all configs of the
			// tenant database; an empty config set and a key with no match both throw.
			var workspaceTypeKey = GetWorkspaceTypeKey(item);

			var configs = WorkspaceDbService.GetWorkspaceConfigsInternal(db);
			if (configs.Length == 0)
				throw new Exception("There are no WorkspaceTypeConfigs assigned to this tenant.");

			var wsConfig = configs.FirstOrDefault(c => c.TypeKey == workspaceTypeKey);
			if (wsConfig == null)
				throw new Exception($"Cannot find workspace type config '{workspaceTypeKey}'.");

			return wsConfig;
		}

		private static string GetWorkspaceTypeKey(ListItem item)
		{
			try
			{
				// Any exception from reading the field is rethrown with its message prefixed, so a
				// caller sees which step failed.
				return item[WorkspaceConstants.WorkspaceTypeKey] as string;
			}
			catch (Exception ex)
			{
				throw new Exception("Cannot detect workspace type: " + ex.Message);
			}
		}

		internal static Dictionary<string, string> ValidatePayloadInFormStatus(WorkspacePayload payload,
			WorkspaceTypeConfigDTO wsConfig, FormStatus formStatus, IGroupHandler groupHandler, Dictionary<string, object> itemValues = null)
		{
			// Result maps field id to message, one entry per field; a duplicate id from the group
			// handler makes AddRange throw.
			Dictionary<string, string> errors = new Dictionary<string, string>();
			foreach (var field in wsConfig.Fields)
			{
				_ = payload.Values.TryGetValue(field.Id, out object value);

				// Mandatory check, traced: a payload value of "x" passes; a value of "" or an
				// empty array fails; a field absent from the payload passes only if itemValues
				// holds a value for it; a field present with a null value fails even when the item
				// has a value.
				if (field.Mandatory == formStatus || field.Mandatory == FormStatus.Both)
				{
					if ((value == null) && !HasItemValue(itemValues?[field.Id]))
					{
						errors.Add(field.Id, "Field is mandatory.");
					}
					else if (((value == null) || HasItemValue(value)) && ((value != null) || !payload.Values.ContainsKey(field.Id)))
						continue;
					else
						errors.Add(field.Id, "Field is mandatory.");
				}
				else if (field.Readonly == formStatus || field.Readonly == FormStatus.Both)
				{
					// A read-only field may still be sent if it is empty or equal to its default
					// value, so a form that echoes the default does not fail.
					if (HasItemValue(value))
					{
						if (!Equals(value, field.DefaultValue))
							errors.Add(field.Id, "Field is readonly.");
					}
				}
			}

			// The group handler adds its own checks for the same form status; with no handler only
			// the field checks apply.
			var groupProvidedErrors = groupHandler?.ValidatePayloadInFormStatus(payload, formStatus);
			if (groupProvidedErrors != null)
				errors.AddRange(groupProvidedErrors);

			return errors;
		}

		internal static bool HasItemValue(object o)
		{
			// For arrays and string lists only the first entry is inspected, so ["", "a"] counts
			// as empty while ["a", ""] counts as filled.
			if (o is Newtonsoft.Json.Linq.JArray jArray)
				return jArray.Count > 0 && jArray.First().ToString().Length > 0;
			else if (IsList(o))
				return ((List<string>)o).Count > 0 && ((List<string>)o).First().Length > 0;

			if (o == null)
				return false;

			return o.ToString().Length > 0;
		}

		public static bool IsList(object o)
		{
			if (o == null)
				return false;

			// True only for instances whose generic definition is List<>, such as List<string>;
			// arrays and other collections fall through to the ToString check in HasItemValue.
			return o is IList &&
				o.GetType().IsGenericType &&
				o.GetType().GetGenericTypeDefinition().IsAssignableFrom(typeof(List<>));
		}

		public static void EnsureUniqueFieldKeys(WorkspaceTypeConfigDTO wsConfig)
		{
			if (wsConfig.Fields == null)
				return;

			// Example: field ids a, b, a give duplicates ["a"] and the message lists a once.
			var duplicates = wsConfig.Fields.GroupBy(f => f.Id, f => f)
				.Where(g => g.Count() > 1)
				.Select(g => g.Key).ToArray();

			if (duplicates.Any())
				throw new Exception($"The same key is defined for different fields ({string.Join(", ", duplicates)})");
		}

		public static ListItem GetWorkspaceItem(ClientContext ctx, List list = null)
		{
			var taxoItem = new TaxonomyItem(ctx, null);
			try
			{
				// A passed list is used as given; otherwise the list is looked up by name, and no
				// list means no item.
				var rootList = list ?? GetWorkspaceList(ctx);
				if (rootList == null)
					return null;

				var items = rootList.GetItems(CamlQuery.CreateAllItemsQuery());
				ctx.Load(items);
				ctx.ExecuteQuery();

				// The workspace list is treated as holding a single item, so the first item of an
				// all-items query is the workspace item.
				return items == null || items.Count == 0 ? null : items[0];
			}
			catch (ServerException)
			{
				// Only a server error such as a missing site or list counts as no item; any
				// other failure is passed on.
				return null;
			}
		}

		public static Dictionary<string, string> UpdateWeb(WorkspacePayload payload, ClientContext ctx, IGroupHandler groupHandler = null)
		{
			var rootWeb = ctx.Web;
			// Title, description, their resources and the supported UI languages must be loaded
			// before EnsureNewWebInfo and UpdateWebTitleAndDescription read them.
			ctx.Load(rootWeb, web => web.Title, web => web.Description, web => web.TitleResource, web => web.SupportedUILanguageIds, 
				web => web.WebTemplate, web => web.Configuration, web => web.DescriptionResource);
			ctx.ExecuteQuery();

			// The returned dictionary holds the values actually written, so the group handler and
			// the caller see the same title and description.
			var webInfo = EnsureNewWebInfo(rootWeb, payload.Values);
			UpdateWebTitleAndDescription(ctx, rootWeb, webInfo);

			if (groupHandler != null)
				groupHandler.UpdateWeb(ctx, webInfo, payload);

			return webInfo;
		}

		private static void UpdateWebTitleAndDescription(ClientContext ctx, Web rootWeb, Dictionary<string, string> webInfo)
		{
			UserResource newTitle = rootWeb.TitleResource;
			UserResource newDescription = rootWeb.DescriptionResource;
			// Setting the value for each supported UI culture keeps the title consistent in every
			// language; for example LCID 1033 becomes culture name en-US.
			foreach (int lcidKey in rootWeb.SupportedUILanguageIds)
			{
				var cultureName = new CultureInfo(lcidKey).ToString();
				newTitle.SetValueForUICulture(cultureName, webInfo["Title"]);
				newDescription.SetValueForUICulture(cultureName, webInfo["Description"]);
			}
			rootWeb.Update();
			ctx.ExecuteQuery();
		}

		private static Dictionary<string, string> EnsureNewWebInfo(Web rootWeb, Dictionary<string, object> values)
		{
			Dictionary<string, string> newWebInfo = new Dictionary<string, string>();
			// A payload value wins over the current web value; each key is always present in the
			// result.
			if (values.TryGetValue("Title", out object title))
				newWebInfo["Title"] = (string)title;
			else
				newWebInfo["Title"] = rootWeb.Title;

			if (values.TryGetValue("Description", out object description))
				newWebInfo["Description"] = (string)description;
			else
				newWebInfo["Description"] = rootWeb.Description;

			return newWebInfo;
		}

		public static void UpdateItemValues(ClientContext ctx, ListItem item, Dictionary<string, object> values, ConfigField[] configFields, bool isOnPrem)
		{
			if (values != null)
			{
				// DoNotPersist fields are dropped from the payload before writing, matching
				// EnsureListFields, which creates no list field for them.
				var fieldIdsToSkip = configFields.Where(f => f.DoNotPersist).Select(f => f.Id).ToArray();
				foreach (var (key, o) in values.Where(v => !fieldIdsToSkip.Contains(v.Key)).Select(v => (v.Key, v.Value)))
				{
					if (Enum.TryParse<ReservedFieldIds>(key, out ReservedFieldIds reservedFieldId))
					{
						switch (reservedFieldId)
						{
							// These keys are not written to the item here; with reserved ids that
							// are not listed, the loop continues without calling item.Update.
							case ReservedFieldIds.GroupOwners:
							case ReservedFieldIds.GroupMembers:
							case ReservedFieldIds.IsPrivate:
								break;
							case ReservedFieldIds.Title:
								var name = (string)o;
								item[key] = name;

								#region update GeneralConfig Friendly Name
								// The taxonomy value is read and assigned back to the item; only
								// on premises is the referenced term renamed to the new title.
								var fn = (TaxonomyFieldValue)item[WorkspaceConstants.WorkspaceFieldName];
								if(isOnPrem)
									TaxonomyHelper.RenameTerm(ctx, Guid.Parse(fn.TermGuid), name);
								item[WorkspaceConstants.WorkspaceFieldName] = fn;
								#endregion update GeneralConfig Friendly Name
								break;
							case ReservedFieldIds.Description:
								var description = (string)o;
								item[key] = description;
								break;
							case ReservedFieldIds.Owners:
								// The payload carries a JSON array of login names, which replaces
								// the membership of the web's associated group.
								UpdateUsersInGroup(ctx, ctx.Web.AssociatedOwnerGroup, (o as Newtonsoft.Json.Linq.JArray).ToObject<List<string>>());
								break;
							case ReservedFieldIds.Members:
								UpdateUsersInGroup(ctx, ctx.Web.AssociatedMemberGroup, (o as Newtonsoft.Json.Linq.JArray).ToObject<List<string>>());
								break;
							case ReservedFieldIds.Visitors:
								UpdateUsersInGroup(ctx, ctx.Web.AssociatedVisitorGroup, (o as Newtonsoft.Json.Linq.JArray).ToObject<List<string>>());
								break;
							default:
								continue;
						}
					}
					else
					{
						// The key must match a config field, otherwise First throws; the config
						// type decides how FieldHelper writes the value.
						var type = configFields.Where(c => c.Id == key).Select(c => c.Type).First();
						FieldHelper.WriteFieldValue(ctx, item, type, key, o);
					}

					item.Update();
				}
			}

			// One retrying round trip sends the item updates together with any group membership
			// changes queued by UpdateUsersInGroup.
			ctx.ExecuteQueryRetry();
		}

		/// <summary>
		/// Extension method: EnsureUser resolves the login and adds the user to the web when
		/// needed, and the user is loaded before it is returned.
		/// </summary>
		public static User EnsureAndLoadUser(this ClientContext ctx, string userLookupValue)
		{
			var user = ctx.Web.EnsureUser(userLookupValue);
			ctx.Load(user);
			ctx.ExecuteQuery();

			return user;
		}

		public static List<string> GetUsersInGroup(ClientContext ctx, Group group)
		{
			var result = new List<string>();
			try
			{
				var userInfoList = group.Users;
				ctx.Load(userInfoList);
				ctx.ExecuteQuery();
				// Users hidden in the UI are left out, matching UpdateUsersInGroup, which never
				// removes them.
				foreach (var user in userInfoList.Where(f => !f.IsHiddenInUI))
				{
					result.Add(user.LoginName);
				}
			}
			catch (Exception)
			{
				//Ignore the error - the group doesn't exist
			}

			return result;
		}

		public static void UpdateUsersInGroup(ClientContext ctx, Group group, List<string> users)
		{
			var userColl = group.Users;
			ctx.Load(userColl);
			ctx.ExecuteQuery();

			//Remove the users first
			for (int i = userColl.Count - 1; i >= 0; i--)
			{
				if ((users.FindIndex(s => s == userColl[i].LoginName) == -1) && !userColl[i].IsHiddenInUI)
				{
					userColl.Remove(userColl[i]);
				}
			}

			//Add all users 
			foreach (var user in users)
			{
				var wsUser = ctx.Web.EnsureUser(user);
				if (!userColl.Contains(wsUser))
					userColl.AddUser(wsUser);
			}
		}
		public static void EnsureList(ClientContext ctx, WorkspaceTypeConfigDTO wsConfig)
		{
			bool listExists = ctx.Web.ListExists(WorkspaceConstants.WorkspaceListName);
			if (listExists)
			{
				// Three cases: an existing item throws, an empty list is kept when UseExistingList
				// is set, and otherwise the list is deleted and created anew.
				if (GetWorkspaceItem(ctx) != null) // <- if root list item exists => this Web was already built with its metadata!
				{
					throw new Exception("The site already has metadata applied.");
				}
				// ELSE: the list already exists, but since there is no root item yet, we can use the existing one without interference:
				else if (wsConfig.CreationOptions.UseExistingList)
				{
					return;
				}
				// OR: if Useexisting list is false, we will delete the existing list and create a new one:
				else 
				{
					// delete:
					var list = ctx.Web.Lists.GetByTitle(WorkspaceConstants.WorkspaceListName);
					list.DeleteObject();
					ctx.ExecuteQuery();
				}
			}
			
			// CREATE
			ListCreationInformation creationInformation = new ListCreationInformation
			{
				Title = WorkspaceConstants.WorkspaceListName,
				TemplateType = (int)ListTemplateType.GenericList
			};
			var newList = ctx.Web.Lists.Add(creationInformation);
			newList.EnableVersioning = true;
			newList.Update();

			RoleDefinitionBindingCollection ownerRDBs = new RoleDefinitionBindingCollection(ctx);
			RoleDefinition ownerRoleDefinition = ctx.Web.RoleDefinitions.GetByType(RoleType.Editor);
			ownerRDBs.Add(ownerRoleDefinition);

			RoleDefinitionBindingCollection viewerRDBs = new RoleDefinitionBindingCollection(ctx);
			RoleDefinition viewerRoleDefinition = ctx.Web.RoleDefinitions.GetByType(RoleType.Reader);
			viewerRDBs.Add(viewerRoleDefinition);

			// Inheritance is broken without copying the web's role assignments, so the list grants
			// only the three bindings added below.
			newList.BreakRoleInheritance(false, true);   //break new list permission inheritance
			newList.RoleAssignments.Add(ctx.Web.AssociatedOwnerGroup, ownerRDBs); //grant spowner edit access
			newList.RoleAssignments.Add(ctx.Web.AssociatedMemberGroup, viewerRDBs);  //grant spmember read access
			newList.RoleAssignments.Add(ctx.Web.AssociatedVisitorGroup, viewerRDBs);  //grant spvisitor read access

			var view = newList.DefaultView;
			// List item ids are positive, so a filter on ID = -1 matches nothing and the default
			// view shows no items.
			view.ViewQuery = "<Where><Eq><FieldRef Name=\"ID\" /><Value Type=\"Number\">-1</Value></Eq></Where>";
			view.Update();
			ctx.ExecuteQuery();

            // Add Workspace CT to newList
            var workspaceContentType = EnsureContentType(ctx, WorkspaceConstants.WorkspaceContentTypeName);

            // Loading the content types before adding the workspace type keeps index 0 on the
            // list's original content type, which is then removed by name.
            ctx.Load(newList.ContentTypes);
            ctx.ExecuteQuery();

			newList.ContentTypes.AddExistingContentType(workspaceContentType);
			newList.RemoveContentTypeByName(newList.ContentTypes[0].Name);
		}

		public static List EnsureFields(ClientContext ctx, WorkspaceTypeConfigDTO wsConfig)
		{
			var retVal = GetWorkspaceList(ctx);
			if (retVal == null)
				return null;

			// Sends the list lookup before the fields are ensured; the second ExecuteQuery sends
			// the field changes.
			ctx.ExecuteQuery();

			EnsureListFields(wsConfig.Fields, retVal.Fields);

			ctx.ExecuteQuery();
			return retVal;
		}

		/// <summary>
		/// Returns the workspace list of the context's web, or null when the web has none.
		/// </summary>
		public static List GetWorkspaceList(ClientContext ctx)
		{
			// The check is made by title, so a list renamed or created under another title is not
			// found.
			return ctx.Web.ListExists(WorkspaceConstants.WorkspaceListName)
				? ctx.Web.Lists.GetByTitle(WorkspaceConstants.WorkspaceListName)
				: null;
		}

		/// <summary>
		/// Reads one value per config field, in the form a payload carries it. Only the values
		/// already loaded on the item are read, because the item may belong to another context;
		/// ctx serves the web's groups and users.
		/// </summary>
		public static Dictionary<string, object> GetWorkspaceItemValues(WorkspaceTypeConfigDTO config, ListItem item, ClientContext ctx, IGroupHandler groupHandler)
		{
			var values = new Dictionary<string, object>();
			foreach (var field in config.Fields)
			{
				object value = null;
				// Fields that are not persisted always yield null, and the dictionary still gets
				// an entry for them.
				if (field.DoNotPersist)
				{
					// not stored, so it has no value
				}
				else if (Enum.TryParse<ReservedFieldIds>(field.Id, out ReservedFieldIds reservedFieldId)
					&& reservedFieldId != ReservedFieldIds.Title && reservedFieldId != ReservedFieldIds.Description)
				{
					switch (reservedFieldId)
					{
						case ReservedFieldIds.Owners:
							value = GetUsersInGroup(ctx, ctx.Web.AssociatedOwnerGroup);
							break;
						case ReservedFieldIds.Members:
							value = GetUsersInGroup(ctx, ctx.Web.AssociatedMemberGroup);
							break;
						case ReservedFieldIds.Visitors:
							value = GetUsersInGroup(ctx, ctx.Web.AssociatedVisitorGroup);
							break;
						case ReservedFieldIds.GroupOwners:
							// The handler's tasks are waited on synchronously; with no handler the
							// value stays null.
							value = groupHandler?.GetOwners(ctx).Result;
							break;
						case ReservedFieldIds.GroupMembers:
							value = groupHandler?.GetMembers(ctx).Result;
							break;
						case ReservedFieldIds.IsPrivate:
							value = groupHandler?.GetIsPrivate(ctx).Result;
							break;
					}
				}
				else if (item.FieldValues.TryGetValue(field.Id, out object itemValue))
				{
					value = ToPayloadValue(ctx, itemValue);
				}
				values[field.Id] = value;
			}
			return values;
		}

		private static object ToPayloadValue(ClientContext ctx, object itemValue)
		{
			// Taxonomy values become term GUID strings and user values become login names, the
			// same form UpdateItemValues and the validators accept.
			switch (itemValue)
			{
				case TaxonomyFieldValue term:
					return term.TermGuid;
				case IEnumerable<TaxonomyFieldValue> terms:
					return terms.Select(t => t.TermGuid).ToList();
				case FieldUserValue user:
					return GetLoginName(ctx, user.LookupId);
				case IEnumerable<FieldUserValue> users:
					// Each user costs one round trip through GetLoginName, so a list of n users
					// makes n requests.
					return users.Select(u => GetLoginName(ctx, u.LookupId)).ToList();
				case IEnumerable<string> strings when !(itemValue is string):
					return strings.ToList();
				default:
					return itemValue;
			}
		}

		private static string GetLoginName(ClientContext ctx, int userId)
		{
			// Only LoginName is loaded, keeping the round trip small.
			var user = ctx.Web.GetUserById(userId);
			ctx.Load(user, u => u.LoginName);
			ctx.ExecuteQuery();
			return user.LoginName;
		}
	}
}
