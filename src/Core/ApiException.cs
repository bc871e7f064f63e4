namespace AllaVio.Core;

/// <summary>A server call that failed: why, and the message shown to the person.</summary>
public class ApiException(ApiProblem problem, string message) : Exception(message)
{
    public ApiProblem Problem { get; } = problem;
}
