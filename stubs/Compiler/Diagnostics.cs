// Stand-in for the compiler library's diagnostics: the messages the compiler reports and its
// assertion switch.
using System;

namespace Burst.Compiler.IL
{
    public enum LogMessageType
    {
        Error,
        Warning,
    }

    public enum DiagnosticId
    {
        WRN_ExceptionThrownInNonSafetyCheckGuardedFunction,
        ERR_ManagedTypeNotSupported,
    }

    public sealed record DiagnosticDescriptor(DiagnosticId Id, LogMessageType Type);

    public sealed class DiagnosticMessage
    {
        public DiagnosticMessage(DiagnosticDescriptor descriptor, string text)
        {
            Descriptor = descriptor;
            Text = text;
        }

        public DiagnosticDescriptor Descriptor { get; }

        public string Text { get; }

        public override string ToString() => $"{Descriptor.Type.ToString().ToLowerInvariant()} {Descriptor.Id}: {Text}";
    }

}

namespace Burst.Compiler.IL.Diagnostics
{
    /// <summary>Assertions are checked only once enabled by <see cref="EnableOnReleaseBuild"/> and <see cref="Initialize"/>.</summary>
    public static class Guard
    {
        private static bool _enabled;

        public static bool EnableOnReleaseBuild { get; set; }

        public static void Initialize()
        {
            _enabled = EnableOnReleaseBuild;
        }

        public static void Assert(bool condition)
        {
            if (_enabled && !condition) throw new InvalidOperationException("Guard assertion failed");
        }
    }
}
