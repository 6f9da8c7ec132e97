/*
 * Lets an enumeration survive exceptions thrown by the source's MoveNext. Each exception goes to
 * the handler and enumeration is tried again, until the error budget runs out.
 */
using System;
using System.Collections.Generic;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel
{
  public static class EnumerableExtensions
  {
    public static IEnumerable<T> OnError<T>(this IEnumerable<T> source, Action<Exception> errorHandler)
    {
      return source.OnError(errorHandler, int.MaxValue);
    }

    public static IEnumerable<T> OnError<T>(this IEnumerable<T> source, Action<Exception> errorHandler, int maxErrorCount)
    {
      using (var enumerator = source.GetEnumerator())
      while (true)
      {
        bool hasNext;
        try
        {
          hasNext = enumerator.MoveNext();
        }
        catch(Exception exception)
        {
          if (errorHandler != null)
          {
            errorHandler(exception);
          }
          // The handler runs before this check, and the count is tested before it is decremented.
          // With a limit of 2 the third error ends the sequence; with a limit of 0 the first error
          // does.
          if (maxErrorCount-- <= 0)
          {
            yield break;
          }
          continue;
        }

        if (!hasNext)
        {
          yield break;
        }

        yield return enumerator.Current;
      }
    }

  }
}
