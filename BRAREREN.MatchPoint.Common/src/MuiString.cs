using System.Collections.Generic;

namespace BRAREREN.MatchPoint.Common
{
    /// <summary>
    /// A multilingual text: the text per language, keyed by locale identifier (LCID), e.g. 1033.
    /// </summary>
    public class MuiString : Dictionary<int, string>
    {
    }
}
