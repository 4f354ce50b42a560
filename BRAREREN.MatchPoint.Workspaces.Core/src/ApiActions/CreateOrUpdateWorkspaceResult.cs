/*
 * Carries validation messages keyed by string and a workspace URL.
 */
using System.Collections.Generic;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions
{
	
	public class CreateOrUpdateWorkspaceResult
	{
		public Dictionary<string, string> ValidationResults;
		public string WorkspaceUrl;
	}
}
