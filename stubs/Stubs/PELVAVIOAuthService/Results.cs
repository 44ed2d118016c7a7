// Stand-in for the maker's PELVAVIOAuthService result types (not served): the members that the
// services' return statements and NorveLin.Errors use.
namespace PELVAVIOAuthService.Results;

public enum ErrorType
{
    Failure,
    NotFound,
    Problem
}

/// <summary>A failure's code, text and kind; Error.None marks success.</summary>
public record Error(string Code, string Description, ErrorType Type)
{
    public static readonly Error None = new(string.Empty, string.Empty, ErrorType.Failure);

    public static Error NotFound(string code, string description) => new(code, description, ErrorType.NotFound);

    public static Error Problem(string code, string description) => new(code, description, ErrorType.Problem);
}

/// <summary>Success, or a failure that carries its Error; an Error converts to a failed Result.</summary>
public class Result
{
    protected Result(bool isSuccess, Error error)
    {
        IsSuccess = isSuccess;
        Error = error;
    }

    public bool IsSuccess { get; }

    public Error Error { get; }

    public static Result Success() => new(true, Error.None);

    public static implicit operator Result(Error error) => new(false, error);
}

/// <summary>A successful Result with its value; a value converts to it.</summary>
public class Result<TValue> : Result
{
    private Result(TValue value) : base(true, Error.None)
    {
        Value = value;
    }

    public TValue Value { get; }

    public static implicit operator Result<TValue>(TValue value) => new(value);
}
