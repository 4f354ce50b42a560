/*
 * Holds one message captured during template application.
 */
using OfficeDevPnP.Core.Framework.Provisioning.ObjectHandlers;

namespace BRAREREN.MatchPoint.Provisioning.Core;

public class ProvisioningLog
{
    public string message;
    public ProvisioningMessageType messageType;
}
