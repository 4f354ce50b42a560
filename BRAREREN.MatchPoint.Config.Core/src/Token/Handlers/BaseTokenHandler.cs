/*
 * Appends one typed value to a token as a delimiter plus the Base64 of its UTF-8 text, and splits
 * the last such segment back off. Subclasses supply the delimiter, parsing, emptiness test and
 * text form; empty values are never appended.
 */
using System.Text;

namespace BRAREREN.MatchPoint.Config.Core.Token.Handlers;

public abstract class BaseTokenHandler<T>
{
    public abstract string TokenDelimiter { get; }

    protected abstract T GetValue(string value);

    protected abstract bool IsEmpty(T value);
    protected abstract string ValueToString(T tokenValue);

    public (string token, T result) SplitToken(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return (token, GetDefaultValue());
        }

        var tokens = token.Split([TokenDelimiter], StringSplitOptions.RemoveEmptyEntries);

        var result = GetDefaultValue();
        // Only the last segment is decoded, and the rest is joined with no separator. A single
        // segment is returned whole with the default value. A segment that isn't valid Base64
        // leaves the default but is still removed from the returned base.
        if (tokens.Length > 1)
        {
            try
            {
                result = GetValue(Encoding.UTF8.GetString(Convert.FromBase64String(tokens.Last())));
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }
        }

        return (string.Join("",
                tokens.Take(tokens.Length > 1
                    ? tokens.Length - 1
                    : tokens.Length)),
            result);
    }

    public string CreateToken(string existingToken, T tokenValue)
    {
        if (IsEmpty(tokenValue))
        {
            return existingToken;
        }

        var tokenValueString = Convert.ToBase64String(Encoding.UTF8.GetBytes(ValueToString(tokenValue)));
        return existingToken + TokenDelimiter + tokenValueString;
    }

    protected virtual T GetDefaultValue() => default;
}
