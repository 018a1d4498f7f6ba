/*
 * Declares immutable records that describe a type, its methods, their parameters and a matched
 * method, plus an exception that wraps a protocol error. The records hold values only, and callers
 * can read the full error from the exception's Error property.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using AutoCountGrpc.Runtime;
using SynapseProtocol = Synapse.Core.Protocol;

namespace Synapse.Core.Runtime;

public sealed record AutoCountTypeSummary(string Name, string Assembly, int MethodCount);
public sealed record AutoCountTypeDescription(bool Found, string TypeName, string Assembly, IReadOnlyList<AutoCountMethodSummary> Methods);
public sealed record AutoCountMethodSummary(string Name, string Signature, bool IsStatic, bool IsAsync, string ReturnType, IReadOnlyList<AutoCountParameterSummary> Parameters);
public sealed record AutoCountParameterSummary(string Name, string Type, bool IsOut, bool IsRef, bool ServerSupplied, bool Optional, string DefaultValue);
public sealed record AutoCountMethodMatch(string? TypeName, string Method, string Signature, bool IsStatic);

public sealed class AutoCountRuntimeException : Exception
{
    /// <summary>
    /// The base Message is taken from the error's Message, so both report the same text.
    /// </summary>
    public AutoCountRuntimeException(SynapseProtocol.ProtocolError error) : base(error.Message)
    {
        Error = error;
    }

    /// <summary>
    /// Works like the constructor above but also keeps the causing exception as InnerException.
    /// </summary>
    public AutoCountRuntimeException(SynapseProtocol.ProtocolError error, Exception inner) : base(error.Message, inner)
    {
        Error = error;
    }

    public SynapseProtocol.ProtocolError Error { get; }
}
