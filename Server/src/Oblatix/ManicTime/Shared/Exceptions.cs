namespace Oblatix.ManicTime.Shared;

/// <summary>Answers 404.</summary>
public class NotFoundException(string message) : Exception(message);

/// <summary>Answers 400.</summary>
public class OperationValidationException(string message) : Exception(message);
