/*
 * A plain settings object with three settable flags for development mode, on-premises hosting and
 * webhook simulation; IsDevValue is a compile-time false constant beside the settable IsDev.
 */
namespace BRAREREN.MatchPoint.Governance.Core
{
    public class EnvSettings
    {
        //--- IS DEV? --------------------------------------------
        public const bool IsDevValue = false;
        public bool IsDev { get; set; }

        //--- IS ON-PREM? --------------------------------------------
        public bool IsOnPrem { get; set; }

        //--- ALLOW WEBHOOK SIMULATION? --------------------------------------------
        public bool AllowWebHookSimulation { get; set; }
    }
}
