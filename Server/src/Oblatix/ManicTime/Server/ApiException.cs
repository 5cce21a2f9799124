namespace Oblatix.ManicTime.Server;

/// <summary>Answers 400.</summary>
public class ApiException(string message) : Exception(message);
