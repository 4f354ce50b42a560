/*
 * Collects the messages from one template application and its time in milliseconds.
 */
using System.Collections.Generic;
using OfficeDevPnP.Core.Framework.Provisioning.ObjectHandlers;
using BRAREREN.MatchPoint.Common.Provisioning;

namespace BRAREREN.MatchPoint.Provisioning.Core;

public class ProvisioningResult
{
    public long ExecutionDuration;

    public List<ProvisioningLog> Logs = new List<ProvisioningLog>();
}
