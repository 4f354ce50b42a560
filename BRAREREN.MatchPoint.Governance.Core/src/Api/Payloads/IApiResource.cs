/*
 * Payload contract with one settable IsEnabled flag.
 */
namespace BRAREREN.MatchPoint.Governance.Core.Api.Payloads
{
    public interface IApiResource
    {
        bool IsEnabled { get; set; }
    }
}
