// Stand-in for the VerkoSdk's OperationResult: the answer of a backend operation.
namespace VerkoSdk;

public class OperationResult
{
    public bool IsError { get; set; }
    public string Message { get; set; }
}

public class OperationResult<T> : OperationResult
{
    public T Data { get; set; }
}
