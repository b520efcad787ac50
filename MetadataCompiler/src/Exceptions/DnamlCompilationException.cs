/*
 * Exception that carries a stage name and a payload string alongside the message; ToString appends
 * both, cutting the payload to its first 500 characters.
 */
namespace MetadataCompiler.Exceptions;

public sealed class DnamlCompilationException : System.Exception
{
    public string Stage { get; }
    public string Payload { get; }

    public DnamlCompilationException(
        string message,
        string stage,
        string payload,
        System.Exception inner = null)
        : base(message, inner)
    {
        Stage = stage;
        // A null payload is stored as empty, so the slice in ToString always has a length.
        Payload = payload ?? string.Empty;
    }

    public override string ToString()
        => $"{base.ToString()}{System.Environment.NewLine}Stage: {Stage}{System.Environment.NewLine}" +
           $"Payload (first 500 chars): {Payload?[..System.Math.Min(500, Payload.Length)]}";
}
