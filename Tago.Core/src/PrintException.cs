namespace Tago.Core;

/// <summary>A print that could not happen, said plainly enough to tell the shop about.</summary>
public sealed class PrintException(string message) : Exception(message);
