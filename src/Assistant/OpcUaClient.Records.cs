/*
 * Immutable records for a node-to-robot-signal mapping and for the settings of one connect
 * attempt.
 */
using System;

namespace Assistant;

internal sealed partial class OpcUaClient : IDisposable
{
    public sealed record SignalMapping(
        string NodeId, string Dir, string RobotId, string Signal, bool Invert);

    public sealed record ConnectionSettings(
        string Endpoint, string Security, string User, string? Password, bool Remember);
}
