using System;
using System.Runtime.Serialization;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Client;

#region Exceptions
/// <summary>
///     Throws when service is not availale.
/// </summary>
[Serializable]
public sealed class ServiceNotAvailableException(
    string message,
    params object[] args)
    : Exception(string.Format(message, args))
{
}

/// <summary>
///     Service operation exception.
/// </summary>
[Serializable]
public class ServiceOperationException : Exception
{
    /// <summary>
    ///     Initializes new instance of ServiceOperationException.
    /// </summary>
    public ServiceOperationException(string operationName, string serviceName, string reason)
        : base(string.Format("Invocation of the operation '{0}' on '{1}' failed: {2}.", operationName,
            serviceName, reason))
    {
    }

    /// <summary>
    ///     Initializes new instance of ServiceOperationException.
    /// </summary>
    protected ServiceOperationException(SerializationInfo info, StreamingContext context)
        : base(info, context)
    {
    }
}

#endregion
